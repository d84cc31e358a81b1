/*
 * Builds and runs a page for proposing a meeting to one or more event participants: choose a day,
 * a time slot and a meeting point, optionally add a note, then send the request. Each constructor
 * fills a CreateInviteViewModel with the event and its invitees. AfterPush loads slot data for
 * ScheduleContextId and then builds the whole view tree in getPageContent, so that property has to
 * be set before the page is pushed. Most controls bind their visibility to the view model's
 * SelectedSlot, which switches the page between the slot grid and the details of the chosen slot.
 * The confirm command reads the picker, the checkboxes and the note, then calls
 * AddEventMeetingAsync and handles its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.Views;

namespace rallavio
{
    public partial class CreateInviteScreen : ZALRARELContentPage
    {
        /// <summary>
        /// The event whose colours, localized strings and timezone settings drive every control
        /// built below.
        /// </summary>
        Event zalrarelEvent;
        Layout navigationLayout;
        /// <summary>
        /// Optional question passed along unchanged to AddEventMeetingAsync when the request is
        /// sent.
        /// </summary>
        AskedQuestion askedQuestion;
        ActivityIndicator indicator;
        StackLayout invitedPersonLayout;
        TabBar<DateTime> daysTabBar;
        List<TabBarButton> _dayButtons;
        Button confirmButton;
        View meetingpointsLayout;
        CreateInviteViewModel viewModel;
        /// <summary>
        /// Set only by the rescheduling constructor; when non-null it is sent with the new request,
        /// and a successful send also removes a MeetingDetailScreen from the stack.
        /// </summary>
        Meeting oldMeeting;
        /// <summary>
        /// One checkbox per invitee, in the same order as viewModel.Invited; the confirm command
        /// reads them to work out who is actually invited.
        /// </summary>
        List<CheckBox> checkboxes;
        Color primaryColor;
        Picker meetingPicker;
        View inLayout;

        public CreateInviteScreen(Meeting oldMeeting, Event _event)
        {
            // Rescheduling case: the invitees are those the old meeting suggests, rather than a
            // list given by the caller.
            List<EventParticipant> selectedParticipants = oldMeeting.SuggestParticipants();
            zalrarelEvent = _event;
            this.oldMeeting = oldMeeting;
            // The same object serves as BindingContext and as the viewModel field, so bindings and
            // direct calls see the same state.
            this.BindingContext = viewModel = new CreateInviteViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this)) { Event = _event, Invited = selectedParticipants };
            _init();
        }

        public CreateInviteScreen(EventParticipant eventParticipant, Event _event, AskedQuestion askedQuestion = null)
        {
            List<EventParticipant> selectedParticipants = new List<EventParticipant>();
            selectedParticipants.Add(eventParticipant);
            zalrarelEvent = _event;
            this.askedQuestion = askedQuestion;
            this.BindingContext = viewModel = new CreateInviteViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this)) { Event = _event, Invited = selectedParticipants };
            _init();
        }

        public CreateInviteScreen(List<EventParticipant> eventParticipants, Event _event, AskedQuestion askedQuestion)
        {
            zalrarelEvent = _event;
            this.askedQuestion = askedQuestion;
            this.BindingContext = viewModel = new CreateInviteViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this)) { Event = _event, Invited = eventParticipants };
            _init();
        }



        /// <summary>
        /// Being used by meetingrequest for filtering slots in the right day.
        /// </summary>
        public int ScheduleContextId { get; set; }


        /// <summary>
        /// Maps a meeting point's display name to its id so the picker's selected text can be
        /// turned back into an id. If two points share a name, the first id is kept because of the
        /// ContainsKey check.
        /// </summary>
        Dictionary<string, int> meetingScreenModalMap = new Dictionary<string, int>();

       
        ScrollView scrollView;
        ContentView footer;
        /**
         * Needs a sheduleContextId to load meeting-solts...
         */
        public override async Task<bool> AfterPush()
        {
            bool result = false;
            try
            {
                // Loading has to finish before getPageContent runs, because that method reads
                // Invited, DayButtonModels and MeetingPoints from the view model.
                await (BindingContext as CreateInviteViewModel)?.LoadData(ScheduleContextId);
                getPageContent();
                // Set only when both loading and building succeed; otherwise the exception is
                // stored and left to ProcessException below.
                result = true;
            }
            catch (WebException wex)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception ex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            // Runs on both paths; with no captured exception it has nothing to report.
            await ProcessException(true, true);
            return result;
        }


        protected override async void OnAppearing()
        {
            // Starts the reload without awaiting it, so base.OnAppearing runs while the data is
            // still loading.
            LoadData();
            base.OnAppearing();
        }

        View noSlotsError;
        Editor noteEntry;
        protected async void LoadData()
        {
            indicator.IsRunning = true;
            indicator.IsVisible = true;
            // The indicator is added under the invitee list only once, since the Contains check
            // keeps it from being added twice.
            if (invitedPersonLayout != null && !invitedPersonLayout.Children.Contains(indicator))
                invitedPersonLayout.Children.Add(indicator);

          
            try
            {
                await (BindingContext as CreateInviteViewModel).LoadData(ScheduleContextId);
            }
            catch (WebException wex)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // The finally block hides the indicator on success and on failure alike.
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            }
        }

        private void getPageContent()
        {
            checkboxes = new List<CheckBox>();
            invitedPersonLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 1.0 };
            foreach (var invitee in viewModel.Invited)
            {
                CheckBox chbx_inviteePerson = new CheckBox() { Color = zalrarelEvent.PrimaryColor };
                chbx_inviteePerson.Value = invitee;
                checkboxes.Add(chbx_inviteePerson);
                View chbx_person = chbx_inviteePerson.getCheckBox(true);
                chbx_person.VerticalOptions = LayoutOptions.Center;

                // With exactly one invitee the handler answers true whatever value is requested,
                // so that person stays selected; with more invitees the requested value is passed
                // through.
                chbx_inviteePerson.OnChange = async (newValue) =>
                {
                    if (viewModel.Invited.Count == 1) return true;
                    return newValue;
                };
                chbx_person.HeightRequest = 43;
                chbx_person.WidthRequest = 43;

                CachedImage imageIcon = new CachedImage()
                {
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 1,
                    RetryDelay = 5000,
                    DownsampleToViewSize = true,
                    LoadingPlaceholder = "placeholder.png",
                    ErrorPlaceholder = "no_avatar.png",
                    HeightRequest = AppUtil.USER_ICON_SIZE,
                    VerticalOptions = LayoutOptions.Start,
                    Source = invitee.Image_url,
                    Transformations = {
                        new FFImageLoading.Transformations.CircleTransformation()
                    }
                };



                Label name = new Label
                {
                    FontSize = AppUtil.FontSizeName,
                    FontAttributes = FontAttributes.Bold,
                    Text = invitee.Fullname,
                    TextColor = AppUtil.COLOR_TEXT
                };
                // Joins position and company with ", " only when both are non-empty: "Lead" and
                // "Design Studio" give "Lead, Design Studio", while an empty position gives just
                // "Design Studio".
                Label details = new Label
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    FontSize = AppUtil.FontSizeDetails,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT,
                    Text = string.Format("{0}{1}{2}", invitee.Position, (!string.IsNullOrEmpty(invitee.Position) && !string.IsNullOrEmpty(invitee.Company)) ? ", " : "", invitee.Company)
                };


                invitedPersonLayout.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10, Padding = new Microsoft.Maui.Thickness(5), HorizontalOptions = LayoutOptions.FillAndExpand, Children = { imageIcon, new StackLayout { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 3, Padding = new Microsoft.Maui.Thickness(3), Children = { name, details } }, chbx_person } });

            }

            noSlotsError = ViewUtil.TipLayout(zalrarelEvent.GetLocalizedString("label.no-appointment-times"), primaryColor);
            noSlotsError.SetBinding(IsVisibleProperty, "NoSlotsError");

            StackLayout stack_dayButtons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 1, HeightRequest = AppUtil.TAB_BAR_HEIGHT, };
            _dayButtons = new List<TabBarButton>();
            // One tab button per day model; each one binds its own Command, so tapping a day is
            // handled by the view model rather than by this page.
            foreach (var DayButtonModel in viewModel.DayButtonModels)
            {
                TabBarButton btn = new TabBarButton(zalrarelEvent.SecondaryColor, zalrarelEvent.language);
                btn.BindingContext = DayButtonModel;
                btn.SetBinding(TabBarButton.CommandProperty, "Command");
                stack_dayButtons.Children.Add(btn);
                _dayButtons.Add(btn);
            }


            daysTabBar = new TabBar<DateTime>
            {
                Content = stack_dayButtons,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = AppUtil.TAB_BAR_HEIGHT,
            };


            meetingPicker = new Picker
            {
                TextColor = AppUtil.COLOR_TEXT,
                TitleColor = AppUtil.COLOR_EXTRA_TEXT,
                BackgroundColor = Colors.White
            };
            meetingPicker.Title = zalrarelEvent.GetLocalizedString("label.select-location");

            // Fills the name-to-id map from every meeting point; the picker items themselves are
            // filled later in SelectSlot, per slot.
            foreach (var point in viewModel.MeetingPoints.Result)
            {
                if (!meetingScreenModalMap.ContainsKey(point.name))
                {
                    meetingScreenModalMap.Add(point.name, point.id);
                }
            }


            inLayout = new ContentView() { Content = meetingPicker };

            var boxOrganiser = new StackLayout
            {
                Padding = new Microsoft.Maui.Thickness(13),
                BackgroundColor = Colors.White
            };
            // The time summary box appears only once a day is selected.
            boxOrganiser.SetBinding(IsVisibleProperty, "SelectedDay", converter: new Converters.NotNullConverter());

            var lblOrganiser = new Label
            {
                FontSize = AppUtil.FontSize14,
                TextColor = AppUtil.COLOR_TEXT,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // With no slot, the label prompts for a time; otherwise it shows the slot range,
            // either converted from UTC to device-local time or as the event's own times,
            // depending on show_in_user_timezone.
            lblOrganiser.SetBinding(Label.TextProperty, "SelectedSlot", converter: new Converters.TypeValueConverter<MeetingSlot, string>(s =>
            {
                if (s == null) return zalrarelEvent.GetLocalizedString("label.select-time") + ":";
                return zalrarelEvent.show_in_user_timezone
                    ? $"{s.start_utc.ToLocalTime():HH:mm} - {s.end_utc.ToLocalTime():HH:mm}"
                    : $"{s.Start:HH:mm} - {s.End:HH:mm}";
            }));


            boxOrganiser.Children.Add(lblOrganiser);

            // This second line is added only when slot times are shown in event time and the
            // user's UTC offset differs from the event's; it shows the same slot converted to the
            // user's local time.
            if (!zalrarelEvent.show_in_user_timezone && !zalrarelEvent.IsUserOnSameOffset())
            {
                Label userTimeLabel = new Label
                {
                    FontSize = AppUtil.FontSize14,
                    TextColor = Colors.White,
                    BackgroundColor = Color.FromArgb("#2f4f4f"),
                    Padding = new Microsoft.Maui.Thickness(0, 3),
                    Margin = new Microsoft.Maui.Thickness(-13, 0),
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                var converter = new Converters.UtcDateTimeOffsetToLocalDateTimeOffsetConverter();
                // Doubled braces escape to {0:HH:mm} and {1:HH:mm}, which the MultiBinding fills
                // with the converted start and end.
                var format = $"{zalrarelEvent.GetLocalizedString("label.in-your-timezone")}: {{0:HH:mm}} - {{1:HH:mm}}";
                var multiBinding = new MultiBinding
                {
                    Bindings = new System.Collections.ObjectModel.Collection<BindingBase>
                    {
                        new Binding
                        {
                            Path = "SelectedSlot.start_utc",
                            Converter = converter
                        },
                        new Binding
                        {
                            Path = "SelectedSlot.end_utc",
                            Converter = converter
                        }
                    },
                    StringFormat = format
                };
                userTimeLabel.SetBinding(Label.TextProperty, multiBinding);
                userTimeLabel.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.NotNullConverter());
                boxOrganiser.Children.Add(userTimeLabel);
            }

            var closeOrganiserTap = new TapGestureRecognizer();
            // Tapping the summary box clears the slot, which hides the slot details and brings the
            // slot grid back.
            closeOrganiserTap.Command = new Command((obj) =>
            {
                viewModel.SelectedSlot = null;
            });
            boxOrganiser.GestureRecognizers.Add(closeOrganiserTap);

            noteEntry = new CustomEditor
            {
                HeightRequest = 72,
                TextColor = Colors.Black,
                BackgroundColor = Colors.White,
                BorderColor = Colors.LightGray,
            };
            noteEntry.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.NotNullConverter());



            var meetingSlotGrid = new MeetingSlotGrid() { show_in_user_timezone = zalrarelEvent.show_in_user_timezone };
            meetingSlotGrid.SetBinding(BindingContextProperty, "SlotGrid");
            // The grid and the slot details are mutually exclusive: the grid uses IsNullConverter,
            // the detail controls use NotNullConverter on the same property.
            meetingSlotGrid.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.IsNullConverter());

            meetingpointsLayout = new UnderLineLabel(zalrarelEvent.GetLocalizedString("label.view-meetingpoints"), AppUtil.FontSize14, AppUtil.COLOR_EXTRA_TEXT)
            {
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 33
            };
            Label textObj = new Label
            {
                TextColor = AppUtil.COLOR_TEXT,
                FontSize = AppUtil.FontSize14,
                Text = ""
            };
            textObj.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.NotNullConverter());
            // Shows the slot's own note description, falling back to the localized default text
            // through DefaultValueConverter.
            textObj.SetBinding(Label.TextProperty, "SelectedSlot.note_description", converter: new Converters.DefaultValueConverter<string>(zalrarelEvent.GetLocalizedString("meeting-note-description")));
          
            meetingpointsLayout.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.NotNullConverter());
            inLayout.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new Converters.NotNullConverter());


            var selectedSlotLayout = new StackLayout() { Padding = new Microsoft.Maui.Thickness(15, 15, 15, 13), Spacing = 10, Children = { inLayout, meetingpointsLayout, textObj, noteEntry } };

            confirmButton = new Views.Components.ActionButton(zalrarelEvent)
            {
                Text = zalrarelEvent.GetLocalizedString("label.confirm"),
            };
            // The confirm button sits in the footer rather than inside the scroll view.
            footer.Content = confirmButton;

            confirmButton.Command = new DebounceCommand(async () =>
            {
                // Clearing both captured exceptions first means ProcessException at the end of
                // this command reacts only to a failure from this attempt.
                CapturedNormalException = null;
                CapturedWebException = null;
                try
                {
                    if (!viewModel.CanSubmit)
                    {
                        await DisplayAlert(zalrarelEvent.GetLocalizedString("msg.select.value"), string.Empty, zalrarelEvent.GetLocalizedString("label.ok"));
                        return;
                    }

                    MeetingSlot selectedSlot = viewModel.SelectedSlot;

                    // A slot can require a note; whitespace-only text counts as empty here.
                    if (selectedSlot.note_required && string.IsNullOrWhiteSpace(noteEntry.Text))
                    {
                        await DisplayAlert(zalrarelEvent.GetLocalizedString("error.meeting-note-description-required"), string.Empty, zalrarelEvent.GetLocalizedString("label.ok"));
                        return;
                    }

                    // The picker's selected text is turned back into an id via the map. With items
                    // "select location", "Hall A" and "Hall B" and index 2 chosen, "Hall B" gives
                    // its mapped id; the placeholder text is not a map key, so choosing it leaves
                    // meetingPoint at 0.
                    string selectedMeetingPoint = meetingPicker.SelectedIndex >= 0 ? meetingPicker.Items[meetingPicker.SelectedIndex] : String.Empty;
                    int meetingPoint = 0;
                    if (meetingScreenModalMap.ContainsKey(selectedMeetingPoint))
                    {
                        meetingPoint = meetingScreenModalMap[selectedMeetingPoint];
                    }

                    // Only an id above zero counts as a chosen meeting point; otherwise the
                    // request is not sent and the select-value alert is shown instead.
                    bool forceSendMeetingPoint = meetingPoint > 0;

                    List<EventParticipant> selectedInvitedList = new List<EventParticipant>();
                    // Only checked invitees are sent; each checkbox's Value holds the
                    // EventParticipant it was built for.
                    foreach (CheckBox chebox in checkboxes)
                    {
                        if (chebox.getStatus())
                        {
                            selectedInvitedList.Add((EventParticipant)chebox.Value);
                        }
                    }

                    string ok_label = zalrarelEvent.GetLocalizedString("label.ok");
                    if (selectedInvitedList.Count > 0 && viewModel.CanSubmit && forceSendMeetingPoint)
                    {
                        ViewUtil.ShowIndicator(indicator);
                        if (invitedPersonLayout != null && !invitedPersonLayout.Children.Contains(indicator))
                            invitedPersonLayout.Children.Add(indicator);
                        EvnezaService networkService = AppSessionUtil.getEvnezaService();
                        APIResponse<NewMeetingResponse> response = await networkService.AddEventMeetingAsync(zalrarelEvent, selectedSlot.Start, selectedSlot.End, meetingPoint, selectedInvitedList, askedQuestion, selectedSlot.Name, noteEntry.Text, oldMeeting);
                        ViewUtil.HideIndicator(indicator);
                        // A null Answered counts as no answer and leads to the network error
                        // message.
                        if (response.Answered.GetValueOrDefault())
                        {
                            if (response.Success)
                            {
                                await DisplayAlert(zalrarelEvent.GetLocalizedString("msg.request.sent"), string.Empty, ok_label);
                                if (oldMeeting != null)
                                {
                                    // When rescheduling, the page just below this one is removed
                                    // if it is a MeetingDetailScreen, so the pop below goes past
                                    // the old meeting's details. This indexing assumes at least
                                    // two pages are on the stack.
                                    var stack = App.Navigation.Navigation.NavigationStack;
                                    var prevPage = stack[stack.Count - 2];
                                    if (prevPage is MeetingDetailScreen)
                                    {
                                        App.Navigation.Navigation.RemovePage(prevPage);
                                        prevPage.BindingContext = null;
                                    }
                                }
                                // Marks the meetings list for refreshing before this page is
                                // popped.
                                MeetingsScreen.Dirty = true;
                                await App.PopAsync(true);
                            }
                            else if (response.Conflict)
                            {
                                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("error.meeting-409"), ok_label);
                                // On a conflict the chosen slot is dropped and slot data is
                                // reloaded, so the user picks again from fresh availability.
                                viewModel.SelectedSlot = null;
                                LoadData();
                            }
                            else
                            {
                                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"), ok_label);
                            }
                        }
                        else
                        {
                            await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.networkerror"), ok_label);
                        }
                    }
                    else
                    {
                        await DisplayAlert(zalrarelEvent.GetLocalizedString("msg.select.value"), string.Empty, ok_label);
                    }

                }
                catch (WebException wex)
                {
                    // The indicator is hidden here as well, since an exception skips the
                    // HideIndicator call after the request.
                    ViewUtil.HideIndicator(indicator);
                    CapturedWebException = ExceptionDispatchInfo.Capture(wex);
                }
                catch (Exception ex)
                {
                    ViewUtil.HideIndicator(indicator);
                    CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                }
                await ProcessException(false, true);
            });

            TapGestureRecognizer onMeetingpointsTap = new TapGestureRecognizer();
            onMeetingpointsTap.Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new MeetingPointsScreen(zalrarelEvent));
            });
            meetingpointsLayout.GestureRecognizers.Add(onMeetingpointsTap);

            StackLayout sl_meetingSlccontainer = new StackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Padding = new Microsoft.Maui.Thickness(0, 5),
                Spacing = 0,
                Children =
                {
                    invitedPersonLayout,
                    new ContentView { HeightRequest = 5},
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } }, Children = { daysTabBar } },
                    boxOrganiser,
                    meetingSlotGrid,
                    selectedSlotLayout,
                    noSlotsError,
                },
            };

            scrollView.Content = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, Children = { sl_meetingSlccontainer } };
            // Every change to SelectedSlot rebuilds the picker's items to match the new slot.
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SelectedSlot") SelectSlot();
            };
        }

        /// <summary>
        /// Fills the picker with the meeting points the selected slot allows; a null Location_ids
        /// allows every point. Several matches get a placeholder at index 0 so no real point is
        /// chosen by default: three allowed points give four items and no selection. A single match
        /// is selected right away.
        /// </summary>
        void SelectSlot()
        {
            MeetingSlot slot = viewModel.SelectedSlot;
            meetingPicker.Items.Clear();
            // A cleared slot leaves the picker empty and hidden.
            if (slot != null)
            {
                foreach (var point in viewModel.MeetingPoints.Result)
                {
                    if (slot.Location_ids == null || slot.Location_ids.Contains(point.id))
                    {
                        meetingPicker.Items.Add(point.name);
                    }

                }
                if (meetingPicker.Items.Count > 1)
                {
                    meetingPicker.Items.Insert(0, zalrarelEvent.GetLocalizedString("label.select-location"));
                }
                if (meetingPicker.Items.Count == 1)
                {
                    meetingPicker.SelectedIndex = 0;
                }

                if (meetingPicker.Items.Count> 0)
                {
                    inLayout.IsVisible = true;
                }

            }
            else
            {
                inLayout.IsVisible = false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // While a slot is selected, Back clears it and returns to the slot grid instead of
            // leaving the page; returning true consumes the press.
            if (viewModel.SelectedSlot != null)
            {
                viewModel.SelectedSlot = null;
                return true;
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Lays out a fixed 50-unit label in an auto-width column, with the given view filling the
        /// remaining star-width column beside it.
        /// </summary>
        public Layout getHorizontalLayout(Label lbl, View rightView)
        {
            lbl.VerticalOptions = LayoutOptions.Center;
            lbl.HorizontalOptions = LayoutOptions.Start;
            lbl.WidthRequest = 50;
            lbl.MinimumWidthRequest = 50;
            double lbl_height = PlatformHelper.OnPlatform<double>(
                android: 31.5,
                ios: 30f,
                uwp: 100f
            );

            rightView.HorizontalOptions = LayoutOptions.FillAndExpand;
            rightView.VerticalOptions = LayoutOptions.Center;
            var layout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Grid.Add takes the column first, then the row, so the label goes in column 0 and the
            // other view in column 1 of the single row.
            layout.Add(lbl, 0, 0);
            layout.Add(rightView, 1, 0);
            return layout;
        }
    }
}
