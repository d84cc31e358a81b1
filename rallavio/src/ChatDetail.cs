/*
 * Shows a one-to-one chat with another participant, either inside one event or across all events
 * the two share. The constructor only builds the views: a header with avatar and name, an editor
 * with a send button, an appointment button, and a list view. The list view's source is swapped
 * whenever the view model raises MessageItems or MixMessageItems. AfterPush marks the page active,
 * resolves the chat objects, subscribes a push handler and calls LoadMessages. LoadMessages
 * fetches messages through GetChatMessages, which groups them by event, flags them through
 * showChatMessages, and marks chats read while the page is active. AfterPop clears the active flag
 * and unsubscribes. The chatObjects list is shared state, filled by whichever of AfterPush,
 * LoadMessages or IsPushBelongsToChat runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using FFImageLoading.Transformations;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.data.model;
using rallavio.data.service;
using rallavio.Services;
using rallavio.Util;
using rallavio.Views;

namespace rallavio
{

    public class ChatDetail : ZALRARELContentPage
    {
        Editor chatBox;
        EventParticipant eventParticipant;
        Event zalrarelEvent;
        /// <summary>
        /// Holds the chats being shown. With an event it holds at most one chat, for that event and
        /// partner. Without an event it holds every chat returned for the partner. Push matching
        /// reads only its first element.
        /// </summary>
        List<Chat> chatObjects;
        private readonly StackLayout navigationLayout;
        Color primaryColor;
        ActivityIndicator indicator;
        Button appointmentButton;
        /// <summary>
        /// Becomes true once showChatMessages sees a message from someone other than the current
        /// user. It is never reset, and it feeds into the appointment button's visibility.
        /// </summary>
        bool isMessageReceived = false;
        ChatDetailViewModel viewModel;
        Frame chatSubmit;
        Grid buttonLayout;
        /// <summary>
        /// True from AfterPush until AfterPop. The push handler and the read-marking step in
        /// LoadMessages both check it.
        /// </summary>
        bool active;
        /// <summary>
        /// Null means no push subscription exists, so AfterPush may add one.
        /// </summary>
        PushReceivedEventHandler pushHandler;
		/// <summary>
		/// Reacts only to UnreadChatCount rising above zero. This applies to the page's own event
		/// and to any group event attached in GetChatMessages. Zero or a non-Event sender is
		/// ignored.
		/// </summary>
		private void ZalrarelEventPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "UnreadChatCount")
            {
                var changedEvent = sender as Event;
                if (changedEvent != null && changedEvent.UnreadChatCount > 0)
                {
                    // The five-second delay continues off the UI thread, so the reload is
                    // marshalled back to the main thread, where LoadMessages updates views and
                    // shows alerts.
                    _ = Task.Delay(5000).ContinueWith(t =>
                    {
                        Device.BeginInvokeOnMainThread(async () => await LoadMessages());

                    });
                }
            }
		}
		
        /// <summary>
        /// Default own-bubble color. The constructor always replaces it with a tint derived from
        /// the primary color.
        /// </summary>
        Color selfBgColor = Configuration.SELF_CHAT_BACKGROUND_COLOR;

        /// <summary>
        /// Opens the chat with the other side of a stored chat, as the chat list does.
        /// </summary>
        public ChatDetail(Chat chat, Event _event) : this(new EventParticipant
        {
            Image_url = chat.avatarUrl ?? chat.imageUrl,
            user_id = chat.partnerId != AppSessionUtil.getEvnezaService().CurrentUser.Id ? (int)chat.partnerId : chat.creatorId,
            First_name = chat.name,
            Last_name = chat.surname,
            events_connected_ids = chat.events_connected
        }, _event) { }

        /// <summary>
        /// Builds the whole page but loads no data. Loading starts in AfterPush.
        /// </summary>
        public ChatDetail(EventParticipant eventParticipant, Event _event, bool isFromChatList = false)
        {
            HideSoftInputOnTapped = true;
            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.VerticalOptions = LayoutOptions.Center;

            this.eventParticipant = eventParticipant;
            zalrarelEvent = _event;

            if (zalrarelEvent != null)
            {
                // This subscription is removed again in AfterPop.
                zalrarelEvent.PropertyChanged += ZalrarelEventPropertyChanged; ;
            }
            
            primaryColor = _event != null ? _event.PrimaryColor : Configuration.PRIMARY_APP_COLOR;
            // Keeps the event's hue but forces luminosity to 0.9 and saturation to 0.4. This gives
            // a pale tint of the primary color, used as the background of the user's own message
            // bubbles.
            selfBgColor = (_event != null ? _event.PrimaryColor : Configuration.PRIMARY_APP_COLOR).WithLuminosity(.9f).WithSaturation(.4f);

            NavigationPage.SetHasNavigationBar(this, false);
            // The returned navigation bar gets the avatar and the name label appended to it
            // further down.
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor, null, null, null, null, null);
            ViewUtil.ShowIndicator(indicator);

            var headerText = new Label { Text = eventParticipant.Fullname, TextColor = Colors.White, FontSize = AppUtil.FontSize16, VerticalOptions = LayoutOptions.Center };

            var eventIconView = new FFImageLoading.Maui.CachedImage
            {
                HeightRequest = EventTab.MainNavigationBarSize - 6,
                WidthRequest = EventTab.MainNavigationBarSize - 6,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
            };
            eventIconView.Transformations.Add(new CircleTransformation());
            eventIconView.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "Image_url");
            // The Image_url binding resolves against the participant, so the header avatar follows
            // that object's property.
            eventIconView.BindingContext = eventParticipant;

            var imageTapGesture = new TapGestureRecognizer();
            // Only participants with a positive user_id open a profile. If the page below this one
            // is already a ProfileScreen, the tap pops back to it instead of pushing another
            // profile. This keeps profile, chat and profile from stacking repeatedly.
            imageTapGesture.Command = new DebounceCommand(async () =>
            {
                if (eventParticipant.user_id > 0)
                {
                    var navPages = App.Navigation.Navigation.NavigationStack;
                    if (navPages.Count >= 2 && navPages[navPages.Count - 2] is ProfileScreen)
                    {
                        await App.PopAsync(true);
                        return;
                    }
                    await Navigation.PushAsync(new ProfileScreen(eventParticipant, _event, true));
                }
            });
            eventIconView.GestureRecognizers.Add(imageTapGesture);


            navigationLayout.Children.Add(eventIconView);
            navigationLayout.Children.Add(headerText);

            // Starts hidden. Its visibility is recomputed in AfterPush, after every LoadMessages
            // and after a successful send.
            appointmentButton = new ZALRARELButton
            {
                Text = GetLocalizedString("label.send.invitation"),
                BorderColor = primaryColor,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = PlatformHelper.OnPlatform(180, 180, 220),
                HeightRequest = AppUtil.ZALRARELButtonHeight,
                Margin = new Thickness(10, 5, 5, 0),
                IsVisible = false
            };

            appointmentButton.Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new CreateInviteScreen(eventParticipant, zalrarelEvent));
            });
            // Grows with its text between 80 and 180 units in height.
            chatBox = new CustomEditor
            {
                CornerRadius = 5,
                Keyboard = Keyboard.Chat,
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
                FontSize = AppUtil.FontSizeName,
                StyleId = ButtonUtil.CHAT_ENTRY,
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 80,
                MaximumHeightRequest = 180,
                HasBorder = true,
                BorderColor = Colors.Grey,
                Placeholder = GetLocalizedString("label.type.your.message.here")
            };

            // The first argument is the font glyph drawn on the send button. The button uses the
            // event color, or the app color when there is no event.
            chatSubmit = BaseQuestionScreen.CreateButton("\xf1d8", zalrarelEvent?.PrimaryColor ?? Configuration.PRIMARY_APP_COLOR, Colors.White);
            chatSubmit.VerticalOptions = LayoutOptions.Center;
            chatSubmit.HorizontalOptions = LayoutOptions.End;
            var tapGesture = new TapGestureRecognizer();
            // Blank or whitespace-only text only raises an input alert. Otherwise the target event
            // is chosen in order: the page's event, then the latest-starting event in
            // events_connected, then the highest id in events_connected_ids. If none of these
            // exists, nothing is sent and no alert appears. The button stays disabled while
            // sending.
            tapGesture.Command = new DebounceCommand(async () =>
            {
                if (string.IsNullOrWhiteSpace(chatBox.Text))
                {
                    await DisplayAlert(GetLocalizedString("label.input-error"), GetLocalizedString("msg.enter.value"), GetLocalizedString("label.ok"));
                    return;
                }
                // OrderByDescending on start_utc puts the event that starts last first. A null
                // events_connected list yields null and falls through to the id list.
                var latestEvent = zalrarelEvent ?? eventParticipant.events_connected?.OrderByDescending(ev => ev.start_utc).FirstOrDefault();
                if (latestEvent != null)
                {
                    indicator.IsRunning = true;
                    indicator.IsVisible = true;
                    chatSubmit.IsEnabled = false;
                    await sendChatMessage(latestEvent.id, CreatorId);
                    chatSubmit.IsEnabled = true;
                }
                else
                {
                    // Takes the largest id. For example, connected ids 12, 40 and 7 give 40. A
                    // null list leaves latestEventId without a value, so nothing is sent.
                    var latestEventId = eventParticipant.events_connected_ids?.OrderByDescending(ev => ev).FirstOrDefault();

                    if (latestEventId.HasValue)
                    {
                        indicator.IsRunning = true;
                        indicator.IsVisible = true;
                        chatSubmit.IsEnabled = false;
                        await sendChatMessage(latestEventId.Value, CreatorId);
                        chatSubmit.IsEnabled = true;
                    }
                }
            });
            chatSubmit.GestureRecognizers.Add(tapGesture);

            // The editor takes the star column and the send button a fixed 40-unit column beside
            // it.
            buttonLayout = new Grid
            {
                Margin = new Thickness(10, 10, 10, 10),
                ColumnSpacing = 5,
                ColumnDefinitions = { new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition() { Width = new GridLength(40) } },

            };

            buttonLayout.Add(chatBox, 0, 0);
            buttonLayout.Add(chatSubmit, 1, 0);

            viewModel = new ChatDetailViewModel();

            var messageListView = new ListView { SeparatorVisibility = SeparatorVisibility.None, SelectionMode = ListViewSelectionMode.None };
            messageListView.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
            messageListView.VerticalOptions = LayoutOptions.FillAndExpand;
            


			// View model changes drive the list. MessageItems sets a flat source. MixMessageItems
			// sets a grouped source with one header per event. A LoadMessages notification
			// triggers a reload. Setting ItemsSource to null first makes the list rebind even when
			// the same collection instance is raised again.
			viewModel.PropertyChanged += async (sender, e) =>
			{
                if (e.PropertyName == "MessageItems")
                {
                    messageListView.ItemsSource = null;
                    messageListView.ItemsSource = viewModel?.MessageItems;
                }
                if (e.PropertyName == "MixMessageItems")
                {
                    // The group header template is created on the first grouped update and reused
                    // afterwards.
                    if (messageListView.GroupHeaderTemplate == null)
                    {
                        messageListView.GroupHeaderTemplate = new DataTemplate(() =>
                        {
                            var imageCell = new FFImageLoading.Maui.CachedImage
                            {
                                HeightRequest = AppUtil.USER_ICON_SIZE / 2f,
                                WidthRequest = AppUtil.USER_ICON_SIZE / 2f,
                                CacheDuration = TimeSpan.FromDays(30),
                                RetryCount = 1,
                                RetryDelay = 5000,
                                DownsampleToViewSize = true,
                                HorizontalOptions = LayoutOptions.Start,
                                LoadingPlaceholder = "placeholder.png",
                                ErrorPlaceholder = "placeholder.png",
                            };
                            var nameCell = new Label { Text = "test", FontSize = AppUtil.FontSizeName, HorizontalOptions = LayoutOptions.StartAndExpand, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };


                            var headerLayout = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Children = { imageCell, nameCell }
                            };
                            // divider
                            var divider = new BoxView
                            {
                                HeightRequest = 2
                            };

                            
                            // Vertical stack of the icon-and-name row over a 2-unit colored
                            // divider line.
                            var layout = new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Spacing = 1,
                                Margin = (double)AppUtil.LEFT_MARGIN_1,

                                Children = { headerLayout, divider }
                            };

                            // These paths resolve against each group object through its
                            // zalrarelEvent property. The divider and name take the event color,
                            // and the image shows the event icon.
                            divider.SetBinding(BackgroundColorProperty, "zalrarelEvent.PrimaryColor");
                            nameCell.SetBinding(Label.TextColorProperty, "zalrarelEvent.PrimaryColor");
                            imageCell.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "zalrarelEvent.icon_url");
                            
                            // The converter assumes the event name is non-null. A group without a
                            // loaded event has a null zalrarelEvent, so the binding never resolves
                            // and the converter is not invoked.
                            nameCell.SetBinding(Label.TextProperty, "zalrarelEvent.name", converter: new Views.NewScheduleList.CustomConverter<string, string>((arg) => arg.ToUpper()));

                            // The row height is the full icon size, while the icon itself is half
                            // of it.
                            var viewCell = new ViewCell
                            {
                                Height = AppUtil.USER_ICON_SIZE,
                                View = layout
                            };

                            return viewCell;
                        });

                    }

                    // Grouping is switched on before the grouped source is assigned.
                    messageListView.IsGroupingEnabled = true;
                    messageListView.ItemsSource = null;
                    messageListView.ItemsSource = viewModel?.MixMessageItems;
                }
                if (e.PropertyName == "LoadMessages")
                {
                    await LoadMessages();
                }

            };


            // Every row is a MessageCell given the pale own-bubble color computed earlier.
            messageListView.ItemTemplate = new DataTemplate(() =>
            {
                return new MessageCell(selfBgColor);
            });

            messageListView.HasUnevenRows = true;
            BindingContext = viewModel;
            messageListView.IsPullToRefreshEnabled = true;
            // Pull-to-refresh forces a reload through RefreshListView. RefreshListView catches its
            // own exceptions, so IsRefreshing is cleared whether or not the reload succeeded.
            messageListView.RefreshCommand = new Command(async (sender) =>
            {
                await RefreshListView();
                messageListView.IsRefreshing = false;
            });

            // The base page's refresh button reruns the same refresh with the spinner shown. That
            // button becomes visible after a failed refresh.
            RefreshButton.Clicked += (s, e) =>
            {
                messageListView.IsRefreshing = true;
                messageListView.RefreshCommand.Execute(null);
            };


			// Five auto-sized rows stack the appointment button, the input row, the retry label,
			// the refresh button and the indicator above the list. The list takes the remaining
			// star row.
			var stacklayout = new Grid
			{
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
				VerticalOptions = LayoutOptions.FillAndExpand,

				Children = { appointmentButton, buttonLayout, RetriveLabel, RefreshButton, indicator, messageListView },
            };
            Grid.SetRow(appointmentButton,0);
            Grid.SetRow(buttonLayout,1);
            Grid.SetRow(RetriveLabel,2);
            Grid.SetRow(RefreshButton,3);
            Grid.SetRow(indicator,4);
            Grid.SetRow(messageListView,5);
			// The navigation bar sits above everything else. The top padding comes from
			// AppUtil.TopPaddingMainContent.
			Content = new ParentStackLayout
			{
				Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Spacing = 0,
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				Children = { navigationLayout, stacklayout }
			};
        }

        /// <summary>
        /// Marks the page inactive, so later loads stop marking chats as read, and detaches from
        /// the event and from pushes.
        /// </summary>
        public override Task<bool> AfterPop()
        {
            active = false;
            if (zalrarelEvent != null)
            {
                zalrarelEvent.PropertyChanged -= ZalrarelEventPropertyChanged; ;
            }
            // Resetting the field lets the next AfterPush subscribe a fresh handler.
            App.PushReceived -= pushHandler;
            pushHandler = null;
            return Task.FromResult(true);
        }

        /// <summary>
        /// The partner id used for chat lookups and sends. If creatorId is missing or is the
        /// current user, user_id is used; otherwise creatorId. For example, with current user 5:
        /// creatorId 5 and user_id 9 give 9, while creatorId 12 gives 12.
        /// </summary>
        public int CreatorId
        {
            get
            {
                if (!eventParticipant.creatorId.HasValue || eventParticipant.creatorId == AppSessionUtil.getEvnezaService().CurrentUser.Id)
                {
                    return eventParticipant.user_id;
                }
                else
                {
                    return eventParticipant.creatorId.Value;
                }
            }
        }

        public override async Task<bool> AfterPush()
        {
            active = true;
            var app = AppSessionUtil.getEvnezaService();

            // Stores the resolved id into creatorId. Later reads of CreatorId then return the same
            // value through the stored field, unless that value equals the current user.
            eventParticipant.creatorId = CreatorId;

            // First visibility check, using only the always-allow flag. LoadMessages also
            // considers whether a message has been received.
            appointmentButton.IsVisible = Configuration.ALWAYS_ALLOW_MEETING_ON_CHAT && zalrarelEvent != null && !zalrarelEvent.settings.disable_meetings;

            // The caller gets control back, and about 50 ms pass before any network call starts.
            await Task.Yield();
            await Task.Delay(50);

            // Clears earlier captures so that ProcessException below reports only failures from
            // this run.
            CapturedNormalException = null; CapturedWebException = null;

            try
            {
                if (zalrarelEvent != null)
                {
                    // With an event, chatObjects is rebuilt on every push, replacing any list
                    // loaded earlier. Without an event it stays as it is and LoadMessages fills it
                    // when it is still null.
                    chatObjects = new List<Chat>();
                    var chatObject = await app.getChatObject(zalrarelEvent.id, CreatorId);
                    if (chatObject != null)
                    {
                        chatObjects.Add(chatObject);
                    }
                }

                // A handler is added once per push of the page and removed in AfterPop; it ignores
                // pushes while the page is inactive. A push is ignored when it is for a different event. A reload
                // happens only for a new-chat message whose chatId matches the first loaded chat.
                if (pushHandler == null)
                {
                pushHandler = async (info) =>
                {
                    if (!active || (zalrarelEvent != null && info.event_id != zalrarelEvent.id))
                    {
                        return;
                    }

                    if (info.message_type == PushMessageInfo.NEW_CHAT_MESSAGE)
                    {
                        // The chatId from the push payload is compared only with the first loaded
                        // chat. In the all-events mode, pushes for other chats in the list do not
                        // reload.
                        var id = App.TryGetIntValue(info.data, "chatId");
                        if (id == chatObjects?.FirstOrDefault()?.id)
                        {
                            await LoadMessages();
                        }
                    }
                };
                App.PushReceived += pushHandler;
                }

                // LoadMessages handles its own failures with alerts. The catches below therefore
                // mostly see errors from getChatObject above.
                await LoadMessages();

            }
            catch (WebException e)
            {
                // No load will finish to hide the indicator, so it is hidden here. The exception
                // is then captured for ProcessException.
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = ExceptionDispatchInfo.Capture(e);
            }
            catch (Exception ex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }


            // Hands any captured exception to the base page's ProcessException. When nothing was
            // captured, both fields were cleared earlier.
            await ProcessException(
                    noInt: true,
                    noEvent: true
                );

            return true;
        }

        /// <summary>
        /// A push that belongs to this chat is not shown as a banner. Any other push is.
        /// </summary>
        protected override bool ShouldShowPush(PushMessageInfo pushInfo)
        {
            return !IsPushBelongsToChat(pushInfo);
        }

        /// <summary>
        /// Answers synchronously. If chatObjects has not been loaded yet, it fetches the chat or
        /// chats by blocking on Task.Run(...).Result, and keeps the result in the shared list. It
        /// returns true only for a new-chat-message push whose chatId equals the first chat's id.
        /// </summary>
        private bool IsPushBelongsToChat(PushMessageInfo info)
        {
            if (chatObjects == null)
            {
                if (zalrarelEvent != null)
                {
                    // A null result from getChatObject is skipped here, as in LoadMessages.
                    var chat = Task.Run(() => AppSessionUtil.getEvnezaService().getChatObject(zalrarelEvent.id, CreatorId)).Result;
                    chatObjects = new List<Chat>();
                    if (chat != null)
                    {
                        chatObjects.Add(chat);
                    }
                }
                else
                {
                    chatObjects = Task.Run(() => AppSessionUtil.getEvnezaService().GetAllChatObjects(CreatorId)).Result;
                }
            }

            if (info.message_type == PushMessageInfo.NEW_CHAT_MESSAGE)
            {
                // int.Parse throws FormatException when the chatId value is not integer text.
                var cId = int.Parse(info.data["chatId"].ToString());
                return cId == chatObjects?.FirstOrDefault()?.id;
            }

            return false;
        }

        /// <summary>
        /// A pending push is shown only when it is for another chat; otherwise the banner is
        /// hidden. The keyboard handler is attached on each appearance when the service is
        /// registered.
        /// </summary>
        public override Task<bool> AfterAppearing()
        {
            var pushInfo = App.LastPush();
            if (pushInfo != null && !IsPushBelongsToChat(pushInfo))
            {
                ShowPush(pushInfo);
            }
            else
            {
                HidePush();
            }

            var service = DependencyService.Get<IKeyboardNotificationService>();
            if (service != null)
            {
                service.KeyboardShowing += KeyboardShowing;
            }

            return Task.FromResult(true);
        }

        private void KeyboardShowing(object sender, KeyboardHeightEventArgs e)
        {
            if (buttonLayout == null)
            {
                return;
            }
        }


        /// <summary>
        /// Loads chatObjects lazily: one chat for the event, or all chats with the partner when
        /// there is no event. It then fetches and renders messages, recomputes the appointment
        /// button and marks each chat read if the page is still active. Network errors show a
        /// network alert. Other errors show a generic alert and are logged. It returns true in
        /// every case.
        /// </summary>
        private async Task<bool> LoadMessages()
        {

            var evneZa = AppSessionUtil.getEvnezaService();

            try
            {
                if (chatObjects == null)
                {
                    if (zalrarelEvent != null)
                    {
                        chatObjects = new List<Chat>();
                        var chatObject = await evneZa.getChatObject(zalrarelEvent.id, CreatorId);
                        if (chatObject != null)
                        {
                            chatObjects.Add(chatObject);
                        }
                    }
                    else
                    {
                        chatObjects = await evneZa.GetAllChatObjects(CreatorId);
                    }
                }

                // The same chatObjects list is later reused by RefreshListView for forced reloads.
                var chatMessageList = await GetChatMessages(chatObjects);
                showChatMessages(chatMessageList);

                // Reset appoint button
                appointmentButton.IsVisible = (isMessageReceived || Configuration.ALWAYS_ALLOW_MEETING_ON_CHAT) && zalrarelEvent != null && !zalrarelEvent.settings.disable_meetings;

                // A reload that arrives after AfterPop still refreshes the list but leaves the
                // chats unread.
                if (active)
                {
                    foreach (var chatObj in chatObjects)
                    {
                        await MarkChatAsRead(chatObj);
                    }
                }
            }
            catch (WebException)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;

                await this.DisplayAlert(GetLocalizedString("label.error"), GetLocalizedString("message.networkerror"), GetLocalizedString("label.ok"));
            }
            catch (Exception ex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                await this.DisplayAlert(GetLocalizedString("label.error"), GetLocalizedString("message.unknownerror"), GetLocalizedString("label.ok"));

                var diagData = new Dictionary<string, string>
                {
                    { "where", this.GetType().Name }
                };
                App.ErrorTracker.LogException(ex, true, diagData);
            }
            return true;
        }

        /// <summary>
        /// Fetches each chat's messages, passing force through. Pull-to-refresh passes true. Each
        /// message is tagged with an event id: the page's event when there is one, otherwise its
        /// chat's event. The messages are then sorted newest first and split into groups of
        /// consecutive messages that share an event. Events are looked up at most once per call
        /// while found.
        /// </summary>
        protected async Task<List<EventWithChatMessages>> GetChatMessages(List<Chat> chatObjects, bool force = false)
        {
            var chatMessageList = new List<EventWithChatMessages>();

            var service = AppSessionUtil.getEvnezaService();

            var messages = new List<ChatMessage>();
            foreach (var chatObject in chatObjects)
            {
                var chatMessages = await service.getChatMessage(chatObject.id, force);

                if (chatMessages.messages.Count > 0)
                {
                    // With a page event, every message gets the same id, so the result forms a
                    // single group. showChatMessages relies on this when it takes only the first
                    // group.
                    if (zalrarelEvent != null)
                    {
                        foreach (var msg in chatMessages.messages)
                        {
                            msg.eventId = zalrarelEvent.id;
                        }
                    }
                    else
                    {
                        foreach (var msg in chatMessages.messages)
                        {
                            msg.eventId = chatObject.eventId;
                        }
                    }
                    messages.AddRange(chatMessages.messages);
                }
            }
            
            Dictionary<int, Event> tmpCache = new Dictionary<int, Event>();

            // A group ends whenever the event changes, so one event can head several groups. For
            // example, newest-to-oldest events A, A, B, A give the groups [A, A], [B], [A].
            foreach (var message in messages.OrderByDescending(m => m.postedOn))
            {
                // On an empty list LastOrDefault returns null, the comparison fails and the first
                // group is created.
                if (chatMessageList.LastOrDefault()?.zalrarelEventId == message.eventId)
                {
                    chatMessageList.LastOrDefault().Add(message);    
                }
                else
                {
                    Event dbEvent = null;
                    // Only events that were actually found are cached. An id with no stored event
                    // is queried again each time it starts a new group.
                    if (tmpCache?.ContainsKey(message.eventId) ?? false)
                    {
                        dbEvent = tmpCache[message.eventId];
                    }
                    if (dbEvent == null)
					{
						// A failed lookup is ignored, and the group is created with a null event.
						// The header bindings then stay unresolved.
						try
						{
							//get block from database
							List<EventModel> _eventModelList = await EventService.Instance.GetEvent(message.eventId);
							if (_eventModelList?.Count > 0)
							{
								dbEvent = new Event(_eventModelList?.FirstOrDefault());
								tmpCache.Add(message.eventId, dbEvent);
							}
						}
						catch (Exception)
						{

						}
					}

                    if (dbEvent != null)
                    {
                        // Removing before adding leaves one subscription on a cached Event
                        // instance, even when it heads several groups.
                        dbEvent.PropertyChanged -= ZalrarelEventPropertyChanged; ;
                        dbEvent.PropertyChanged += ZalrarelEventPropertyChanged; ;
                    }
                    // The group is created from the message that starts it, tagged with that
                    // message's event id and the looked-up event.
                    chatMessageList.Add(new EventWithChatMessages(message)
                    {
                        zalrarelEventId = message.eventId,
                        zalrarelEvent = dbEvent,
                    });
                    // Cleared so the next group looks up its own event.
                    dbEvent = null;
                   
                }
            }

            return chatMessageList;
        }

        /// <summary>
        /// Updates the app's local read state first, then the server. Then it zeroes the unread
        /// count of the matching chat in the page event's chat list. Without a page event it stops
        /// after the server call.
        /// </summary>
        private async Task MarkChatAsRead(Chat chatObject)
        {
            App.MarkChatRead(chatObject.eventId, chatObject.id);

            // ConfigureAwait(false) lets the rest of this method continue on a thread-pool thread
            // instead of the UI thread.
            await AppSessionUtil.getEvnezaService().markChatAsRead(chatObject.id).ConfigureAwait(false);
            if (zalrarelEvent == null)
            {
                return;
            }

            foreach (Chat obj in zalrarelEvent.Chats)
            {
                if (obj.id == chatObject.id)
                {
                    obj.unread = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// Posts the trimmed editor text to the given event and partner. On success the returned
        /// message is flagged as the user's own and inserted into the view model, and the editor is
        /// cleared. Failures are sorted into codes: 1 for LimitsException, 2 for WebException and 3
        /// for anything else. Each code maps to its own alert below. Only code 3 is also logged.
        /// </summary>
        private async Task<bool> sendChatMessage(int eventId, int partnerId)
        {
            if (!string.IsNullOrWhiteSpace(chatBox.Text))
            {
                // The caught exception is held as object and cast back for logging in case 3. Code
                // 0 means success, and no alert is shown.
                object ex = null;
                int errorCode = 0;
                try
                {
                    // The server's returned message is what gets displayed, not the local editor
                    // text.
                    ChatMessage chatMessage = await AppSessionUtil.getEvnezaService().sendChatMessage(eventId, partnerId, chatBox.Text.Trim());
                    chatMessage.isLeft = false;
                    chatMessage.isRight = true;
                    chatMessage.eventId = eventId;
                    
                    viewModel.InsertMessageItem(chatMessage);
                    chatBox.Text = string.Empty;
                    appointmentButton.IsVisible = (Configuration.ALWAYS_ALLOW_MEETING_ON_CHAT || isMessageReceived) && zalrarelEvent != null && !zalrarelEvent.settings.disable_meetings;
                }

                catch (LimitsException le)
                {
                    ex = le;
                    errorCode = 1;
                }
                catch (WebException e)
                {
                    ex = e;
                    errorCode = 2;
                }
                catch (Exception e)
                {
                    ex = e;
                    errorCode = 3;
                }
            
                switch (errorCode)
                {
                    case 1:
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                        await DisplayAlert(GetLocalizedString("label.error"), GetLocalizedString("error.too_many_unanswered_chats"), GetLocalizedString("label.ok"));
                        break;
                    case 2:
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                        await this.DisplayAlert(GetLocalizedString("label.error"), GetLocalizedString("message.networkerror"), GetLocalizedString("label.ok"));
                        break;
                    case 3:
                        var exc = ex as Exception;
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                        await this.DisplayAlert(GetLocalizedString("label.error"), GetLocalizedString("message.unknownerror"), GetLocalizedString("label.ok"));
                        var diagData = new Dictionary<string, string>
                        {
                            { "where", this.GetType().Name }
                        };
                        App.ErrorTracker.LogException(exc, true, diagData);

                        break;
                }
            }

            // Runs on every path, including blank text, success and each failure. The indicator is
            // hidden and the send button re-enabled even though the tap handler also re-enables
            // it.
            indicator.IsRunning = false;
            indicator.IsVisible = false;
            chatSubmit.IsEnabled = true;
            return true;
        }

        // Messages result
        private void showChatMessages(List<EventWithChatMessages> chatMessageList)
        {
            if (chatMessageList == null || chatMessageList.Count == 0)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                return;
            }

            SessionUser currentUser = AppSessionUtil.getEvnezaService().CurrentUser;

            foreach (var messsageList in chatMessageList)
            {
                foreach (var msg in messsageList)
                {
                    if (msg.userId == currentUser.Id)
                    {
                        // Own message
                        msg.isLeft = false;
                        msg.isRight = true;
                    }
                    else
                    {
                        // Incoming  message
                        msg.isLeft = true;
                        msg.isRight = false;
                        // One incoming message is enough to allow the appointment button on later
                        // visibility checks.
                        isMessageReceived = true;
                    }
                }
            }

            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                // With a page event all messages form one group, so the first group's messages are
                // passed as a flat list. Without an event the whole grouped list is passed.
                if (zalrarelEvent != null)
                {
                    viewModel.InsertMessageList(chatMessageList.First().ToList());
                }
                else
                {
                    viewModel.InsertMessageList(chatMessageList);   
                }
            }
        }

        /// <summary>
        /// Reloads messages with force set, using the chat list already loaded. On success the
        /// retry controls are hidden. On any failure they are shown, and non-network errors are
        /// also logged.
        /// </summary>
        private async Task RefreshListView()
        {
            try
            {
                var service = AppSessionUtil.getEvnezaService();
                ;
                var chatMessageList = await GetChatMessages(chatObjects, true);
                showChatMessages(chatMessageList);
                HideRefreshTab(false);
            }
            catch (WebException)
            {
                HideRefreshTab(true);
            }
            catch (Exception ex)
            {
                HideRefreshTab(true);
                App.ErrorTracker?.LogException(ex, true, new Dictionary<string, string>
                {
                    { "where", this.GetType().Name }
                });
            }
        }

        /// <summary>
        /// Passing true makes the retry label and button visible; false hides them.
        /// </summary>
        private void HideRefreshTab(bool bHide)
        {
            RetriveLabel.IsVisible = bHide;
            RefreshButton.IsVisible = bHide;
        }

        /// <summary>
        /// Uses the event's localized strings when there is an event, otherwise the app-wide
        /// message table.
        /// </summary>
        private string GetLocalizedString(string key)
        {
            if (zalrarelEvent != null)
            {
                return zalrarelEvent.GetLocalizedString(key);
            }
            return MessageUtil.getValue(key);
        }


        /// <summary>
        /// One list row with two bubble layouts. The user's own bubble sits on the right in the
        /// pale color, with its timestamp after it. The partner's bubble sits on the left, white
        /// with a grey border, with its timestamp after it. Each has a 50-unit margin on the
        /// opposite side.
        /// </summary>
        private class MessageCell : ViewCell
        {
            /// <summary>
            /// Called once per bubble, because a view can have only one parent, so each bubble
            /// needs its own label bound to message.
            /// </summary>
            public StackLayout makeChatLayout()
            {
                var messageLabel = new Label { TextColor = AppUtil.COLOR_TEXT, FontSize = AppUtil.FontSizeName, MinimumWidthRequest = 100 };
                messageLabel.SetBinding(Label.TextProperty, new Binding("message"));

                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 3,
                    Children = { messageLabel }
                };

                return layout;
            }

            public MessageCell(Color selfBgColor)
            {
                var layout = makeChatLayout();
                var positionLabel = new Label { TextColor = AppUtil.COLOR_EXTRA_TEXT, FontSize = AppUtil.FontSizeDetails, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
                // Shows the local posting time as an abbreviated weekday, day-month-year and
                // 24-hour hours and minutes.
                positionLabel.SetBinding(Label.TextProperty, new Binding("postedOn_local", stringFormat: "{0:ddd dd-MM-yyyy HH:mm}"));

                var positionLabelRight = new Label { TextColor = AppUtil.COLOR_EXTRA_TEXT, FontSize = AppUtil.FontSizeDetails, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start };
                positionLabelRight.SetBinding(Label.TextProperty, new Binding("postedOn_local", stringFormat: "{0:ddd dd-MM-yyyy HH:mm}"));

                Frame ownFrame = new Frame
                {
                    Content = layout,
                    HorizontalOptions = LayoutOptions.End,
                    BackgroundColor = selfBgColor,
                    MinimumWidthRequest = 80,
                    HasShadow = false,
                    BorderColor = selfBgColor,
                    Margin = new Thickness(50, 0, 0, 0),
                    Padding = new Thickness(12, 8, 12, 8)
                };

                var ownMessageStacklayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 3,
                    Children = { ownFrame, positionLabelRight }
                };


                ownMessageStacklayout.HorizontalOptions = LayoutOptions.End;
                // Shown only when the message is flagged as the user's own.
                ownMessageStacklayout.SetBinding(IsVisibleProperty, new Binding("isRight"));

                var layout2 = makeChatLayout();

                Frame frame = new Frame
                {
                    Content = layout2,
                    HorizontalOptions = LayoutOptions.Start,
                    BackgroundColor = Colors.White,
                    MinimumWidthRequest = 80,
                    HasShadow = false,
                    BorderColor = Color.FromRgb(200, 200, 200),
                    Margin = new Thickness(0, 0, 50, 0),
                    Padding = new Thickness(12, 8, 12, 8)
                };

                var image = new Image
                {
                    HeightRequest = 20,
                    WidthRequest = 10,
                    VerticalOptions = LayoutOptions.Start,
                    Source = ImageSource.FromFile("grey_arrow.png")
                };

                var partnerMessageStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 3,
                    HorizontalOptions = LayoutOptions.Start,
                    Children = { frame,  positionLabel}
                };

                // Shown only when the message is flagged as incoming.
                partnerMessageStackLayout.SetBinding(IsVisibleProperty, new Binding("isLeft"));

                // Side and vertical padding around each row, with a 1-unit spacer at the top.
                var stackLayout = new StackLayout { Padding = new Thickness(15, 5, 15, 5) };
                stackLayout.Children.Add(new BoxView { HeightRequest = 1 });

                // The isLeft and isRight bindings set above decide, once a row receives its
                // message, which of the two layouts is visible.
                if (partnerMessageStackLayout.IsVisible)
                {
                    stackLayout.Children.Add(partnerMessageStackLayout);
                }

                if (ownMessageStacklayout.IsVisible)
                {
                    stackLayout.Children.Add(ownMessageStacklayout);
                }

                View = stackLayout;
            }
            
        }
    }
}
