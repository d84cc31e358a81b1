using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Extensions;
using rallavio.Util;
using Sentry;

namespace rallavio {
    public class ChatViewCell : ZALRARELCell {

        private RoundLabel roundlabel;
        private AbsoluteLayout roundlabelLayout;

        public ChatViewCell() {

            double FontSizeName = AppUtil.FontSizeName, FontSizeDetails = AppUtil.FontSizeDetails;
            Color COLOR_TEXT = AppUtil.COLOR_TEXT, COLOR_EXTRA_TEXT = AppUtil.COLOR_EXTRA_TEXT;


            CachedImage usercircle = new CachedImage {
                HeightRequest = AppUtil.USER_ICON_SIZE,
                WidthRequest = AppUtil.USER_ICON_SIZE
            };
            usercircle.VerticalOptions = LayoutOptions.Start;
            usercircle.BitmapOptimizations = true;
            // Avatars stay cached for 30 days, so a changed avatar at the same URL can show the
            // old image until then.
            usercircle.CacheDuration = TimeSpan.FromDays(30);
            // One retry, 5000 ms (5 s) after a failure. After that the error placeholder stays.
            usercircle.RetryCount = 1;
            usercircle.RetryDelay = 5000;
            usercircle.LoadingPlaceholder = "placeholder.png";
            usercircle.ErrorPlaceholder = "no_avatar.png";
            usercircle.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation());
            usercircle.SetBinding(CachedImage.SourceProperty, "avatarUrl");

            Label fullName = new Label {
                FontSize = FontSizeName,
                TextColor = COLOR_TEXT,
            };
            fullName.SetBinding(Label.TextProperty, "fullName");

            Label company = new Label {
                FontSize = FontSizeDetails,
                TextColor = COLOR_EXTRA_TEXT
            };
            company.SetBinding(Label.TextProperty, "company");

            Label position = new Label {
                FontSize = FontSizeDetails,
                TextColor = COLOR_EXTRA_TEXT
            };
            position.SetBinding(Label.TextProperty, "position");

            LabelUtil.createLabel(MessageUtil.getValue("label.chat"),
                                  Microsoft.Maui.Font.SystemFontOfSize(FontSizeName, FontWeight.Regular),
                                  Color.FromRgb(124, 124, 124),
                                  Colors.Transparent);


            roundlabelLayout = new AbsoluteLayout {
                Padding = new Thickness(0, 0, 0, 0)
            };

            roundlabel = new RoundLabel("", Color.FromRgb(223, 96, 16)) {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            roundlabel.PropertyChanged += (sender, e) => {
                if (e.PropertyName == Microsoft.Maui.Controls.Label.TextProperty.PropertyName) {
                    // The unread badge shows only for a non-empty count other than "0". The
                    // "unread" binding below drives this through Text changes.
                    roundlabel.IsVisible = !string.IsNullOrEmpty(roundlabel.Text) && roundlabel.Text != "0";
                }
            };
            roundlabel.SetBinding(Label.TextProperty, "unread");

            roundlabelLayout.Add(new Microsoft.Maui.Controls.Image {
                Opacity = 0.5,
                Source = "next.png",
                HeightRequest = AppUtil.RightImageHeight,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                StyleId = ButtonUtil.NEXT_ICON,
            }, new Point(0, 18));

            // Offset left of the arrow at (0, 18), so the unread badge overlaps the arrow icon.
            roundlabelLayout.Add(roundlabel, new Point(-8, 10));

            StackLayout main = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    usercircle,
                    new StackLayout
                        {
                            Spacing = 4,
                            Children =
                            {
                                fullName,
                                position,
                                company,
                            }
                        }
                }
            };

            StackLayout layout = new StackLayout {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT / 2, AppUtil.RIGHT_MARGIN_1, AppUtil.SPACE_UNIT / 2),
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Children =
                {
                    main,
                    roundlabelLayout
                }
            };

            View = layout;
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            Chat chat = (Chat)BindingContext;
            // The badge area is hidden when there is no chat, and when the current user is both
            // the partner and the creator. It is shown if the user is missing from either side.
            roundlabelLayout.IsVisible = chat != null ? (chat.partnerId != AppSessionUtil.getEvnezaService().CurrentUser.Id || chat.creatorId != AppSessionUtil.getEvnezaService().CurrentUser.Id) : false;

        }

        private void fit(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == Microsoft.Maui.Controls.Label.TextProperty.PropertyName) {
                roundlabel.IsVisible = !string.IsNullOrEmpty(roundlabel.Text) && roundlabel.Text != "0";
            }
        }
    }


    public class ChatList : Microsoft.Maui.Controls.ListView {

        /// <summary>
        /// Sets up the list and returns this. It is called again after every load to rebind
        /// ItemsSource and the templates.
        /// </summary>
        public ChatList getSessionChatList(ICollection<Chat> chatList) {

            SeparatorColor = Configuration.PAGE_BACKGROUND_COLOR;
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;
            ItemsSource = chatList;
            HasUnevenRows = true;
            // Each row gets a new ChatViewCell that binds to Chat properties by name.
            ItemTemplate = new DataTemplate(() => new ChatViewCell());
            // The header template binds to ListHeaderViewModel fields, because getPageContent sets
            // Header to that model.
            HeaderTemplate = new DataTemplate(() => new EmptyScreenLayout());

            return this;
        }
    }


    public class ChatListScreen : ZALRARELContentPage {

        Event zalrarelEvent;

        readonly Microsoft.Maui.Controls.Layout navigationLayout;
        private ChatList chatListView;
        private ActivityIndicator indicator;
        private readonly Color primaryColor, secondaryColor;
        private ObservableCollection<Chat> chatList;
        private readonly StackLayout _contentStl;
        private readonly PushReceivedEventHandler pushHandler;

        public ChatListScreen(Event _event) {

            zalrarelEvent = _event;
            Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(this, false);
            if (_event == null) {
                primaryColor = Configuration.PRIMARY_APP_COLOR;
                secondaryColor = Configuration.SECONDARY_APP_COLOR;
                navigationLayout = NavigationUtil.HighLevelNavigationBar(Navigation, "chat", false);
            } else {
                primaryColor = zalrarelEvent.PrimaryColor;
                secondaryColor = zalrarelEvent.SecondaryColor;
                navigationLayout = NavigationUtil.MainNavigationBar(Navigation, _event, "chat", false);
            }

            indicator = new ActivityIndicator();
            // The indicator stays visible until the first LoadChats finishes or fails.
            ViewUtil.ShowIndicator(indicator);

            // Page Title
            View headerView = ViewUtil.getDoubleLabelHeader(GetLocalizedString("label.chat.title"), _event?.name, primaryColor, primaryColor);
            headerView.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
            headerView.Margin = new Thickness(0, 0, 0, 2);

            // With no event, the list starts as an empty ResponseCollection. With an event, it is
            // bound directly to that event's Chats.
            chatList = _event == null ? new ResponseCollection<Chat>() : _event.Chats;
            chatListView = new ChatList();
            chatListView.VerticalOptions = LayoutOptions.FillAndExpand;
            chatListView.getSessionChatList(chatList);

            chatListView.IsPullToRefreshEnabled = true;
            chatListView.RefreshCommand = new Command(async () => {
                await RefreshListView();
                // LoadChats catches its own exceptions, so the spinner is always cleared here,
                // even when loading fails.
                chatListView.IsRefreshing = false;
            });
            chatListView.RowHeight = 70;

            chatListView.ItemSelected += async (sender, e) => {
                var _service = AppSessionUtil.getEvnezaService();
                // Setting SelectedItem to null below fires ItemSelected again with a null item.
                // The type pattern skips that second call.
                if (e.SelectedItem is Chat _item && _item != null) {
                    EventParticipant eventParticipant = new EventParticipant {
                        Image_url = _item.avatarUrl ?? _item.imageUrl,
                    };
                    // The contact to open is the partner, unless the partner is the current user,
                    // in which case it is the creator. partnerId is nullable and is cast directly
                    // here.
                    if (_item.partnerId != _service.CurrentUser.Id) {
                        eventParticipant.user_id = (int)_item.partnerId;
                    } else {
                        eventParticipant.user_id = _item.creatorId;
                    }
                    eventParticipant.First_name = _item.name;
                    eventParticipant.Last_name = _item.surname;
                    eventParticipant.events_connected_ids = _item.events_connected;

                    await App.PushAsync(new ChatDetail(eventParticipant, _event), true);
                    ((ListView)sender).SelectedItem = null;
                }
            };

            RefreshButton.Clicked += (sender, e) => {
                // Sets IsRefreshing first so a button refresh shows the same spinner as
                // pull-to-refresh. The command clears it when done.
                chatListView.IsRefreshing = true;
                chatListView.RefreshCommand.Execute(null);
            };

            StackLayout contentStl = new StackLayout {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = 0,
                Children = {
                RetriveLabel, RefreshButton, chatListView
                }
            };
            _contentStl = contentStl;

            ParentStackLayout stackLayout = new ParentStackLayout {
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Spacing = 0,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 10),
                Children = {
                    navigationLayout,
                    headerView,
                    _contentStl
                }
            };

            // session event
            if (zalrarelEvent != null) {
                // The start-networking button is only added when the page is built, and only for
                // an event with no chats. Later loads do not add or remove it.
                if (chatList?.Count == 0) {
                    stackLayout.Children.Add(CreateStartNetworkingButton());
                }
            }

            Content = stackLayout;

            // Register to push notifications, until the page is popped.
            App.PushReceived += pushHandler = new PushReceivedEventHandler(async (PushMessageInfo info) => {
                // different event - we do nothing.
                if (_event != null && info.event_id != _event.id) {
                    return;
                }
                if (info.message_type == PushMessageInfo.NEW_CHAT_MESSAGE) {
                    await LoadChats();
                }
            });
        }

        private string GetLocalizedString(string key) {
            if (zalrarelEvent != null) {
                return zalrarelEvent.GetLocalizedString(key);
            }

            return MessageUtil.getValue(key);
        }

        private async Task RefreshListView() {
            await LoadChats(true);
        }

        #region interface
        public override async Task<bool> AfterPush() {
            await LoadChats();
            return true;
        }

        public override Task<bool> AfterPop() {
            App.PushReceived -= pushHandler;
            return base.AfterPop();
        }
        #endregion

        // request to get all chat with the current user
        public async Task LoadChats(bool forceRest = false) {
            try {
                var _service = AppSessionUtil.getEvnezaService();
                // session
                if (zalrarelEvent != null) {
                    // forceRest is only passed to the per-event request. The all-events request
                    // ignores it.
                    getPageContent((await _service.GetAllChatSession(zalrarelEvent.id, forceRest)).Result);
                } else {
                    List<Chat> result = await _service.GetAllYourChatObjects();
                    // Groups chats by the other participant. The key is partnerId when the current
                    // user created the chat, otherwise creatorId. This yields one list row per
                    // contact across all events.
                    Dictionary<int?, List<Chat>> chatGroups = new Dictionary<int?, List<Chat>>();
                    foreach (var item in result) {
                        if (item.creatorId == _service.CurrentUser.Id && !chatGroups.ContainsKey(item.partnerId))
                            chatGroups.Add(item.partnerId, new List<Chat> { item });
                        else if (item.creatorId == _service.CurrentUser.Id && chatGroups.ContainsKey(item.partnerId))
                            chatGroups[item.partnerId].Add(item);
                        else {
                            // This branch covers chats where the current user is not the creator.
                            // A new group is started only if the user is the partner and the
                            // creator has no group yet. Every other chat here is added to the
                            // creator's existing group.
                            if (item.partnerId == _service.CurrentUser.Id && !chatGroups.ContainsKey(item.creatorId))
                                chatGroups.Add(item.creatorId, new List<Chat> { item });
                            else chatGroups[item.creatorId].Add(item);
                        }
                    }

                    List<Chat> chatGroupResult = new List<Chat> { };
                    foreach (var kv in chatGroups) {
                        // The first chat of each group represents the contact. events_connected
                        // gathers the eventId of every chat in the group, duplicates included. For
                        // example, chats in events 4, 4 and 7 give [4, 4, 7].
                        Chat chatObj = kv.Value.First();
                        chatObj.events_connected = new List<int>();
                        foreach (Chat innerItem in kv.Value) {
                            chatObj.events_connected.Add(innerItem.eventId);
                        }

                        chatGroupResult.Add(chatObj);
                    }

                    getPageContent(chatGroupResult);
                }
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            } catch (System.Net.WebException exc) {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exc);
            } catch (Exception exc) {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exc);
            }
            // Runs after both success and failure. Any exception caught above is stored in a
            // Captured field first, so handling is left to ProcessException.
            await ProcessException(false, false);
        }

        private void getPageContent(List<Chat> sessionChatResult) {
            if (sessionChatResult is null) return;

            if (chatList is null) {
                chatList = new ObservableCollection<Chat>();
            }
            var zalrarelService = AppSessionUtil.getEvnezaService();
            // The same collection is cleared and refilled rather than replaced, so the bound list
            // updates. For an event this collection is the event's own Chats, so the event's data
            // changes too.
            chatList.Clear();

            var chats = sessionChatResult;
            // Sorts in place, newest last message first. A null chat or null date compares as
            // equal to anything, so those rows keep no defined position. chats refers to the same
            // list, so the loop below sees the sorted order.
            sessionChatResult.Sort((x, y) => {
                if (x?.lastMessageDate is null) return 0;
                if (y?.lastMessageDate is null) return 0;
                return DateTime.Compare(y.lastMessageDate.Value, x.lastMessageDate.Value);
            });
            
            foreach (var item in chats) {
                chatList.Add(item);
            }

            chatListView.getSessionChatList(chatList);
            // The empty-state bubble appears only on an event screen with no chats. Setting the
            // header to null hides it in every other case.
            chatListView.Header = chatList.Count == 0 && zalrarelEvent != null ? new ListHeaderViewModel {
                is_empty = true,
                empty_image = "eventchat.png",
                empty_title = GetLocalizedString("label.chat.title"),
                empty_color = secondaryColor.Light(),
                arrowUp = true,
                empty_tip = GetLocalizedString("label.tip.no-chat"),
            } : null;
        }

        private View CreateStartNetworkingButton() {
            ZALRARELButton networkingButton = new ZALRARELButton {
                CornerRadius = 5,
                Text = GetLocalizedString("label.start-networking"),
                BackgroundColor = primaryColor,
                BorderColor = primaryColor,
                TextColor = Colors.White,
                StyleId = ButtonUtil.APPOINTMENT_BUTTON
            };
            networkingButton.Clicked += async (sender, e) => {
                await App.PushAsync(new Views.StartNetworkingScreen(zalrarelEvent));
            };
            StackLayout buttonGroup = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(5, 2)
            };
            buttonGroup.Children.Add(networkingButton);
            return buttonGroup;
        }
    }

    public class EmptyScreenLayout : Grid {
        private Views.Components.ExplainBubble _bubble;

        public EmptyScreenLayout() {
            Padding = (Thickness)AppUtil.SPACE_UNIT;
            this._bubble = new Views.Components.ExplainBubble {
                MinimumHeightRequest = 320,
                MinimumWidthRequest = 320
            };
            Children.Add(_bubble);
            _bubble.SetBinding(Views.Components.ExplainBubble.CircleTitleProperty, "empty_title");
            _bubble.SetBinding(Views.Components.ExplainBubble.CircleTextProperty, "empty_tip");
            _bubble.SetBinding(Views.Components.ExplainBubble.CircleIconProperty, "empty_image");
            _bubble.SetBinding(Views.Components.ExplainBubble.CircleColorProperty, "empty_color");
            _bubble.SetBinding(Views.Components.ExplainBubble.ButtonProperty, "empty_button");
            // The whole header hides when is_empty is false or the header model is null.
            this.SetBinding(IsVisibleProperty, "is_empty");
        }

        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);
            // Sizes the bubble once: only after a real size arrives and while both requests are
            // still unset (<= 0). Later layout passes leave it unchanged.
            if (width > 0 && height > 0 && 
                this._bubble.HeightRequest <= 0 &&
                this._bubble.WidthRequest <= 0) {
                this._bubble.WidthRequest = width;
                this._bubble.HeightRequest = this.ParentHeight(this.Parent);
            }
        }

        /// <summary>
        /// Walks up the parents to the nearest ListView and uses its height minus 40. If there is
        /// no ListView ancestor, it uses the layout's own Height.
        /// </summary>
        protected double ParentHeight(Element parent) {
            if (parent is ListView packageListview) {
                return packageListview.Height - 40;
            } else if (parent?.Parent != null) {
                return this.ParentHeight(parent.Parent);
            }
            return this.Height;
        }
    }

    public class FooterView : ContentView {
        public FooterView() {
            this.Padding = new Thickness(10, 0, 10, 10);
            this.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
            this.VerticalOptions = LayoutOptions.End;
        }
    }
}
