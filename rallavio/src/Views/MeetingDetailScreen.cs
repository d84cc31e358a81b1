/*
 * Shows one meeting of an event, lets the current user confirm it here, and offers buttons that
 * open the reject and reschedule screens. The constructor builds a header bar, a scrolling body
 * from CreateInfo and a footer with reschedule and cancel buttons, and it binds the page to the
 * meeting so the time label and the virtual room button follow its properties. CreateInfo fills
 * grid rows in order: details, a status bar with response buttons, an optional cancel reason, the
 * virtual room button, the organizer, the invited people and the meeting point. UpdateStatus needs
 * the status label and all five action buttons to exist; it hides every button, then shows the
 * ones that the meeting's state, its flags and the current user allow, and it colours the status
 * bar. Any PropertyChanged raised by the meeting reruns UpdateStatus and rebuilds the invited
 * rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using FFImageLoading.Maui;
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.Views.Components;

namespace rallavio.Views;

public class MeetingDetailScreen : ZALRARELContentPage
{
    /// <summary>
    /// Text colour for the cancel reason under the status bar and for each invited person's decline
    /// reason. The cancel and reject buttons repeat the same hex value inline rather than reading
    /// this field.
    /// </summary>
    private Color CANCELLED_COLOR = Color.FromArgb("dd6b56");
    /// <summary>
    /// The meeting on show. It is also the page BindingContext, so bindings with bare paths such as
    /// start_utc or virtualroom_url read from it. Its PropertyChanged event drives UpdateStatus and
    /// RefreshInvitedList.
    /// </summary>
    private Meeting _meeting;
    private Event zalrarelEvent;
    /// <summary>
    /// statusLabel, statusView and indicator are assigned in CreateStatusView, not directly in the
    /// constructor. UpdateStatus and the confirm command read them, so CreateInfo must run before
    /// either of those.
    /// </summary>
    private Label statusLabel;
    private Layout statusView;
    /// <summary>
    /// confirmButton, rejectButton and rescheduleButton sit in the status grid built by
    /// CreateStatusView. cancelButton and rescheduleFooterButton sit in the footer built by the
    /// constructor. UpdateStatus toggles the visibility of all five.
    /// </summary>
    private ZALRARELButton confirmButton, cancelButton, rejectButton, rescheduleButton, rescheduleFooterButton;
    private BoxView fillSpace;
    private ActivityIndicator indicator;

    public MeetingDetailScreen(Event zalrarelEvent, Meeting meeting)
    {
        _meeting = meeting;
        this.zalrarelEvent = zalrarelEvent;

        // Set before the child views are built, so they inherit _meeting as their binding source.
        BindingContext = _meeting;

        NavigationPage.SetHasNavigationBar(this, false);

        // The title is chosen once. A confirmed meeting gets "label.meeting" and any other state
        // gets "label.meeting-request". It is not recomputed when the state changes later.
        var navigation = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, title: zalrarelEvent.GetLocalizedString(_meeting.state == ParticipantMeetingState.CONFIRMED ? "label.meeting" : "label.meeting-request"));

        // CreateInfo runs inside this initializer, before the footer buttons below exist. It
        // creates the status label, the indicator and the confirm, reject and reschedule buttons
        // that UpdateStatus will need at the end of the constructor.
        var scroll = new ScrollView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Content = CreateInfo(),
            Padding = new Thickness(0, 0, 0, 10),
        };

        // The footer cancel button opens the same MeetingRejectScreen as the reject button in the
        // status grid. This screen does not cancel the meeting itself.
        cancelButton = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("label.cancel").ToUpper(),
            BackgroundColor = Colors.White,
            BorderColor = Color.FromArgb("dd6b56"),
            TextColor = Color.FromArgb("dd6b56"),
            HeightRequest = 40,
            CornerRadius = 8,
            BorderWidth = 1,

            Margin = new Thickness(5, 10),
             Command = new DebounceCommand(async () => { await App.Navigation.PushAsync(new MeetingRejectScreen(zalrarelEvent, _meeting)); })
        };


        // Opens CreateInviteScreen with the existing meeting, the same target as rescheduleButton
        // in the status grid. Its visibility follows can_propose_reschedule in UpdateStatus.
        rescheduleFooterButton = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("label.reschedule").ToUpper(),
            BackgroundColor = Colors.White,
            BorderColor = Color.FromArgb("dd8822"),
            TextColor = Color.FromArgb("dd8822"),
            HeightRequest = 40,
            CornerRadius = 8,
            BorderWidth = 1,

            Margin = new Thickness(5, 10),
            Command = new DebounceCommand(async () => { await App.Navigation.PushAsync(new CreateInviteScreen(_meeting, zalrarelEvent)); })
        };

        // Grow factors of 3 and 2 split the spare footer width 3:2 between reschedule and cancel
        // when both are shown.
        FlexLayout.SetGrow(rescheduleFooterButton, 3);
        FlexLayout.SetGrow(cancelButton, 2);

        // The page is built from three stacked parts with no spacing: the navigation bar, the
        // scrolling body and the flex footer. It is pushed down by AppUtil.TopPaddingMainContent.
        Content = new ParentStackLayout
        {
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            Children = { navigation, scroll, new FlexLayout{
                     AlignItems = FlexAlignItems.Start,
                    JustifyContent = FlexJustify.SpaceEvenly,
                     AlignContent = FlexAlignContent.Stretch,
                    Children = { rescheduleFooterButton, cancelButton}
                }
            }
        }; ;

        // Removing the handler before adding it means this page attaches it at most once. Removing
        // a handler that was never attached has no effect.
        _meeting.PropertyChanged -= UpdateStatusHandler;
        _meeting.PropertyChanged += UpdateStatusHandler;

        // Sets the first status text, bar colour and button visibility. Until this call, every
        // button still has its default visibility.
        UpdateStatus();
    }

    /// <summary>
    /// Compares the app root's current user with the meeting initiator. CreateProfileView and
    /// CreateInvitedView read the user from the evneza service instead.
    /// </summary>
    private bool IsUserInitiator
    {
        get
        {
            return RootModel.Root.CurrentUser.Id == _meeting.initiator_id;
        }
    }

    /// <summary>
    /// Builds the scrolling body as a one-column grid. Each section goes into the next row through
    /// row++, so sections that are left out leave no empty rows between the others.
    /// </summary>
    View CreateInfo()
    {
        var container = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            ColumnSpacing = 0,
            RowSpacing = 0
        };
        // One star-width column spans the full width. Ten Auto rows are declared up front for the
        // sections added below.
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        int row = 0;

        container.Add(CreateInfoView(), 0, row++);
        container.Add(CreateStatusView(), 0, row++);

        // The reason row appears only when the meeting is cancelled and Cancel_Reason has
        // non-whitespace text. Either condition failing skips the row without using up a row
        // index.
        if (_meeting.cancelled && !String.IsNullOrWhiteSpace(_meeting.Cancel_Reason))
        {
            container.Add(new ContentView
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_2, 5),
                Content = new Label
                {
                    Text = _meeting.Cancel_Reason,
                    FontSize = AppUtil.FontSizeName,
                    TextColor = CANCELLED_COLOR
                }
            }, 0, row++);
        }

        // The button is always added to the grid. Its IsVisible is bound to virtualroom_url
        // through NotEmptyConverter, and the binding resolves against the inherited _meeting
        // context.
        var virtualRoomButton = new VirtualRoomButton(zalrarelEvent, zalrarelEvent.PrimaryColor);
        virtualRoomButton.SetBinding(VisualElement.IsVisibleProperty, "virtualroom_url", converter: new NotEmptyConverter());
        virtualRoomButton.Margin = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_2, 5);

        container.Add(virtualRoomButton, 0, row++);

        // The organizer section needs a positive initiator_id. CreateOrganizerView returns null
        // when the initiator is the session user, so the organizer does not see themself, and both
        // the title and the profile row are skipped.
        if (_meeting.initiator_id > 0)
        {
            View organizer = CreateOrganizerView();
            if (organizer != null)
            {
                // The white title background matches the white background given to the organizer
                // profile on the next lines.
                View organizedTitle = CreateTitle(zalrarelEvent.GetLocalizedString("meeting.organizer"), Colors.White);
                organizer.BackgroundColor = Colors.White;
                container.Add(organizedTitle, 0, row++);
                container.Add(organizer, 0, row++);
            }
        }

        // Both views are built before deciding whether to show them. CreateInvitedView also
        // assigns _invitedStack, which RefreshInvitedList needs, so it has to run even when the
        // section stays hidden.
        var invitedTitle = CreateTitle(zalrarelEvent.GetLocalizedString("meeting.invited"));
        var invitedInfo = CreateInvitedView();

        var meetingPointTitle = CreateTitle(zalrarelEvent.GetLocalizedString("label.Meeting.point"));
        var meetingPointInfo = CreateMeetingPointView();

        // Example: if the only invited entry is the session user, the stack stays empty, and both
        // the heading and the list are left out.
        if (invitedInfo.Children.Count > 0)
        {
            container.Add(invitedTitle, 0, row++);
            container.Add(invitedInfo, 0, row++);
        }

        // A rejected meeting hides the meeting point, in the same way CreateInfoView hides the
        // location line for that state.
        if (_meeting.state != ParticipantMeetingState.REJECTED)
        {
            container.Add(meetingPointTitle, 0, row++);
            container.Add(meetingPointInfo, 0, row++);
        }

        // An empty ContentView fills the last row after whichever sections were added.
        container.Add(new ContentView(), 0, row++);

        return container;
    }



    /// <summary>
    /// Builds the header block on the page background. It shows the meeting name if it has one, the
    /// time range, the location unless the meeting is rejected, and a details card when details
    /// exist.
    /// </summary>
    View CreateInfoView()
    {

        Grid meetingInfo = new Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_2, AppUtil.SPACE_UNIT),
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            HorizontalOptions = LayoutOptions.FillAndExpand,
        }; ;
        meetingInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meetingInfo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        meetingInfo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        // Name and time share the header size and use the event's primary colour darkened by 0.2.
        var name = new Label { FontAttributes = FontAttributes.Bold, Text = _meeting.name, FontSize = AppUtil.HEADER_FONT_SIZE, TextColor = zalrarelEvent.PrimaryColor.Dark(0.2) };
        var nameTime = new Label { FontSize = AppUtil.HEADER_FONT_SIZE, FontAttributes = FontAttributes.Bold, TextColor = zalrarelEvent.PrimaryColor.Dark(0.2) };

        // One converter instance is shared by every UTC binding in the three branches below.
        UtcDateTimeOffsetToLocalDateTimeOffsetConverter converter = new UtcDateTimeOffsetToLocalDateTimeOffsetConverter();

        // One of three time formats is chosen. The event's show_in_user_timezone setting uses the
        // converted UTC values. Otherwise, a false IsUserOnSameOffset adds both local and
        // converted UTC values. Otherwise, only local values are used. Example: start_local on 5
        // March at 14:00 and end_local at 15:00 give "5 Mar 14:00 - 15:00", with the month name
        // depending on culture.
        if (zalrarelEvent.show_in_user_timezone)
        {
            MultiBinding timezoneBinding = new MultiBinding
            {
                StringFormat = "{0:d MMM} {0:HH:mm} - {1:HH:mm}",
                Bindings = new Collection<BindingBase> {
                            new Binding{Path="start_utc", Converter = converter },
                            new Binding{Path="end_utc", Converter = converter }
                        }
            };

            nameTime.SetBinding(Label.TextProperty, timezoneBinding);
        }
        else if (!_meeting.IsUserOnSameOffset())
        {
            // The format receives four values: {0} and {1} are the local start and end, and {2}
            // and {3} are the converted UTC start and end. Only the "{0:d MMM}" date prefix is
            // fixed here; the rest of the pattern comes from DateUtil.
            MultiBinding timezoneBinding = new MultiBinding
            {
                StringFormat = "{0:d MMM} " + DateUtil.GetStartAndEndDateTimeFormatStringForEventSingleTimezone(),
                Bindings = new Collection<BindingBase> {

                            new Binding{Path="start_local"},
                            new Binding{Path="end_local"},
                            new Binding{Path="start_utc", Converter = converter },
                            new Binding{Path="end_utc", Converter = converter }
                        }
            };

            nameTime.SetBinding(Label.TextProperty, timezoneBinding);
        }
        else
        {
            MultiBinding timezoneBinding = new MultiBinding
            {
                StringFormat = "{0:d MMM} {0:HH:mm} - {1:HH:mm}",
                Bindings = new Collection<BindingBase> {
                            new Binding{Path="start_local"},
                            new Binding{Path="end_local"},
                        }
            };

            nameTime.SetBinding(Label.TextProperty, timezoneBinding);
        }

        // The location name is read once from _meeting.location and is not bound, so it does not
        // follow later changes.
        var location = new Label
        {
            Text = _meeting.location.name,
            FontSize = AppUtil.HEADER_FONT_SIZE,
            FontAttributes = FontAttributes.Bold,
            TextColor = Microsoft.Maui.Graphics.Color.FromRgb(69, 68, 68),
        };

        var locationContainer = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 8 };
        locationContainer.Children.Add(new Label
        {
            Text = "\uF041",
            FontSize = AppUtil.HEADER_FONT_SIZE + 4,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            TextColor = Microsoft.Maui.Graphics.Color.FromRgb(69, 68, 68),
        });
        locationContainer.Children.Add(location);

        // index moves past each item as it is added, so the name and location rows leave no gap
        // when omitted.
        var index = 0;
        // The assignment inside the condition both sets IsVisible and decides whether the label is
        // added. A name of "Meeting" or "" is left out. A null Text passes both comparisons, so it
        // is added and visible.
        if (name.IsVisible = name.Text != "Meeting" && name.Text != "")
        {
            meetingInfo.Add(name, 0, index++);
        }

        meetingInfo.Add(nameTime, 0, index++);
        if (_meeting.state != ParticipantMeetingState.REJECTED)
        {
            meetingInfo.Add(locationContainer, 0, index++);
        }

        // The card appears only for non-whitespace details. It has an Auto column for the fixed
        // 22-wide icon and a star column so the text wraps in the remaining width.
        if (!String.IsNullOrWhiteSpace(_meeting.details))
        {
            var detailGrid = new Grid
            {
                ColumnSpacing = 3
            };
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            detailGrid.Add(
                new Label
                {
                    WidthRequest = 22,
                    MinimumWidthRequest = 22,
                    HeightRequest = 18,

                    TextColor = zalrarelEvent.PrimaryColor,
                    Text = "\uF075",
                    FontFamily = Fonts.FontAwesome,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontAutoScalingEnabled = false,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    FontSize = 16
                }, 0, 0);

            detailGrid.Add(
           new Label
           {
               Text = _meeting.details,
               FontSize = AppUtil.FontSize14,
               MinimumHeightRequest = 18,
               VerticalTextAlignment = TextAlignment.Center,
               TextColor = AppUtil.COLOR_TEXT
           }, 1, 0);



            // The frame's bottom margin reuses the LEFT_MARGIN_1 value.
            Frame frm = new Frame
            {
                Margin = new Thickness(0, 10, 0, AppUtil.LEFT_MARGIN_1),
                Padding = new Thickness(15, 15, 15, 15),
                HasShadow = false,
                CornerRadius = 10,
                BackgroundColor = Colors.White,
                Content = detailGrid
            };


            meetingInfo.Add(frm, 0, index++);
        }
        return meetingInfo;
    }

    /// <summary>
    /// Builds the status bar and the response buttons, and assigns the fields that UpdateStatus and
    /// the confirm command use. All buttons keep their default visibility until UpdateStatus runs.
    /// </summary>
    View CreateStatusView()
    {
        var grid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, 0, 0, 0),
            ColumnSpacing = 0,
            RowSpacing = 0
        };

        // Two equal star columns let reschedule and reject split the width. The status bar and the
        // confirm button span both columns.
        grid.ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },  new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } };
        // The first row is fixed at 45 units for the status bar.
        grid.RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = new GridLength(45, GridUnitType.Absolute) }, new RowDefinition { Height = new GridLength(36, GridUnitType.Auto) } };

        grid.Margin = new Thickness(0, 0, 0, 10);
        // The label starts empty; UpdateStatus fills it with the uppercased text from
        // BuildStatusLabel.
        statusLabel = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = AppUtil.FontSize14,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        // The indicator stays hidden except while the confirm request is running.
        indicator = new ActivityIndicator { Margin = new Thickness(10), IsVisible = false };
        // Starts grey. UpdateStatus replaces this with the state colour and uses the same grey as
        // its fallback for other states.
        statusView = new StackLayout
        {
            Padding = new Thickness(15),
            BackgroundColor = Color.FromArgb("bfbfbf"),
            Children = { statusLabel, indicator }
        };

        grid.Add(statusView, 0, 0);
        grid.SetColumnSpan(statusView, 2);

        // Opens MeetingRejectScreen. The rejection itself happens on that screen, not here.
        rejectButton = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("label.reject").ToUpper(),
            BackgroundColor = Color.FromArgb("dd6b56"),
            BorderColor = Color.FromArgb("dd6b56"),
            TextColor = Colors.White,
            HeightRequest = 40,
            CornerRadius = 8,
            BorderWidth = 1,

            Margin = new Thickness(10),
             Command = new DebounceCommand(async () => { await App.Navigation.PushAsync(new MeetingRejectScreen(zalrarelEvent, _meeting)); })
        };

        rescheduleButton = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("label.reschedule").ToUpper(),
            BackgroundColor = Color.FromArgb("dd8822"),
            BorderColor = Color.FromArgb("dd8822"),
            TextColor = Colors.White,
            HeightRequest = 40,
            CornerRadius = 8,
            BorderWidth = 1,

            Margin = new Thickness(10),
            Command = new DebounceCommand(async () => { await App.Navigation.PushAsync(new CreateInviteScreen(_meeting, zalrarelEvent)); })
        };

        confirmButton = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("label.confirm").ToUpper(),
            BackgroundColor = Color.FromArgb("a4c460"),
            BorderColor = Color.FromArgb("a4c460"),
            TextColor = Colors.White,
            HeightRequest = 40,
            CornerRadius = 8,
            BorderWidth = 0,

            Margin = new Thickness(10, 20, 10, 10),
        };

        // Sends "accept" for the meeting through the evneza service. While the request runs, the
        // button is disabled and the indicator spins, so a second tap cannot start another
        // request. A WebException shows the network-error message, and any other exception shows
        // the unknown-error message.
        confirmButton.Command = new Command(async (s) =>
        {
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            try
            {
                confirmButton.IsEnabled = false;
                indicator.IsVisible = true;
                indicator.IsRunning = true;

                await evnezaService.SetMeetingConfirmationAsync(_meeting, "accept");
            }
            catch (WebException)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.networkerror"), zalrarelEvent.GetLocalizedString("label.ok"));
            }
            catch (Exception)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"), zalrarelEvent.GetLocalizedString("label.ok"));
            }
            // These lines run after success and after either caught failure, so the button is
            // always re-enabled. The command does not redraw the status; that only happens when
            // _meeting raises PropertyChanged.
            confirmButton.IsEnabled = true;
            indicator.IsVisible = false;
            indicator.IsRunning = false;
        });

        fillSpace = new BoxView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Color = Colors.Transparent
        };

        // Confirm sits in row 1 across both columns. Reschedule and reject share row 2, one per
        // column.
        grid.Add(confirmButton, 0, 1);
        grid.Add(rescheduleButton, 0, 2);
        grid.Add(rejectButton, 1, 2);
        grid.SetColumnSpan(confirmButton, 2);

        return grid;

    }

    /// <summary>
    /// Builds the meeting point section: the bold location name, and below it an image when one can
    /// be found.
    /// </summary>
    View CreateMeetingPointView()
    {
        var container = new Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_2, 5),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            RowSpacing = 10
        };
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        Label locationName = new Label
        {
            FontSize = AppUtil.FontSize14,
            FontAttributes = FontAttributes.Bold,
            Text = _meeting.location.name,
            TextColor = AppUtil.COLOR_TEXT
        };

        container.Add(locationName, 0, 0);


        // Image priority is the location's image_url, then the event's map_url, then no image.
        // Example: an empty location image with map_url set shows the event map.
        string imageUrl = string.Empty;
        if (!string.IsNullOrEmpty(_meeting.location.image_url))
        {
            imageUrl = _meeting.location.image_url;
        }
        else if (!string.IsNullOrEmpty(zalrarelEvent.map_url))
        {
            imageUrl = zalrarelEvent.map_url;
        }

        if (!string.IsNullOrEmpty(imageUrl))
        {
            // HeaderUtil builds the image view from the URL, and the view takes the second grid
            // row.
            var mapImage = HeaderUtil.setHeaderImageFromUri(imageUrl);
            container.Add(mapImage, 0, 1);
        }

        return container;
    }

    /// <summary>
    /// Runs for every property change on the meeting, whatever its name. Each change redraws the
    /// status and rebuilds all invited rows.
    /// </summary>
    private void UpdateStatusHandler(object sender, PropertyChangedEventArgs e)
    {
        UpdateStatus();
        RefreshInvitedList();
    }

    /// <summary>
    /// Each call first resets every button to hidden and the colour to grey, so buttons from a
    /// previous state never remain visible.
    /// </summary>
    void UpdateStatus()
    {
        statusLabel.Text = BuildStatusLabel().ToUpper();
        var color = Color.FromArgb("bfbfbf");

        cancelButton.IsVisible = false;
        rejectButton.IsVisible = false;
        rescheduleButton.IsVisible = false;
        rescheduleFooterButton.IsVisible = false;
        confirmButton.IsVisible = false;
        fillSpace.IsVisible = false;

        // State -1 gets a red bar and no buttons. State 1 gets a green bar and the footer buttons.
        // Any other value keeps the grey bar and chooses between the initiator's controls and the
        // responder's controls.
        switch (_meeting.state)
        {
            // REJECTED
            case -1:
                color = Color.FromArgb("dd6b56");
                break;

            // CONFIRMED
            case 1:
                color = Color.FromArgb("a4c460");
                // Example: state 1 with cancelled false, blocked false, can_cancel true and
                // can_propose_reschedule false shows only the footer cancel button.
                if (!_meeting.cancelled && !_meeting.blocked && _meeting.can_cancel)
                {
                    cancelButton.IsVisible = true;
                    rescheduleFooterButton.IsVisible = _meeting.can_propose_reschedule;
                    fillSpace.IsVisible = false;
                }
                break;

            default:
                // The initiator branch is checked first. A cancelled meeting, or a user who is not
                // the initiator, falls through to requires_action, which shows confirm and reject
                // in the status grid, plus reschedule when can_propose_reschedule allows it.
                if (!_meeting.cancelled && IsUserInitiator && _meeting.can_cancel)
                {
                    cancelButton.IsVisible = true;
                    rescheduleFooterButton.IsVisible = _meeting.can_propose_reschedule;
                    fillSpace.IsVisible = false;
                }
                else if (_meeting.requires_action(RootModel.Root.CurrentUser.Id))
                {
                    confirmButton.IsVisible = true;
                    rejectButton.IsVisible = true;
                    rescheduleButton.IsVisible = _meeting.can_propose_reschedule;
                }
                break;
        }

        // The colour is applied last, after the switch has chosen it.
        statusView.BackgroundColor = color;
    }

    /// <summary>
    /// Picks the status text in this order: cancelled, confirmed, rejected, awaiting your response,
    /// waiting for response. Example: a cancelled meeting in state 1 reads as cancelled, while
    /// UpdateStatus still colours its bar green because the colour follows the state only.
    /// </summary>
    string BuildStatusLabel()
    {
        string? resourceKey = null;
        if (_meeting.cancelled)
        {
            resourceKey = "meeting.status.cancelled";
        }
        else if (_meeting.state == ParticipantMeetingState.CONFIRMED)
        {
            resourceKey = "meeting.status.confirmed";
        }
        else if (_meeting.state == ParticipantMeetingState.REJECTED)
        {
            resourceKey = "meeting.status.rejected";
        }
        else
        {
            if (_meeting.requires_action(RootModel.Root.CurrentUser.Id))
            {
                resourceKey = "meeting.status.awaiting-your-response";
            }
            else
            {
                resourceKey = "meeting.status.waiting-for-response";
            }
        }

        // Returns the localized text; UpdateStatus uppercases it.
        return zalrarelEvent.GetLocalizedString(resourceKey);
    }




    /// <summary>
    /// Returns null when the initiator is the session user, because CreateProfileView returns null
    /// for that user.
    /// </summary>
    View CreateOrganizerView()
    {
        return CreateProfileView(_meeting.initiator);
    }

    /// <summary>
    /// Builds an image, name, position and company row for one user, or returns null when that
    /// user's Id matches the evneza service's current user.
    /// </summary>
    View CreateProfileView(UserInfo userInfo)
    {
        EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
        SessionUser loggedUser = evnezaService.CurrentUser;


        // USER IS CURRENT USER
        if (userInfo.Id == loggedUser.Id) return null;

        // The avatar is cached for 30 days and retried once after 5000 ms. Placeholder images show
        // while it loads and when loading fails, and it is cropped to a circle.
        CachedImage profileImage = new CachedImage
        {
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            DownsampleToViewSize = true,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            HeightRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            WidthRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            VerticalOptions = LayoutOptions.Start,
            Transformations = { new FFImageLoading.Transformations.CircleTransformation() },

            Source = userInfo.Image_url
        };
        // Tapping the avatar opens ProfileScreen. The Id is compared again at tap time before
        // navigating.
        profileImage.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                if (loggedUser.Id != userInfo.Id)
                {
                    await App.Navigation.PushAsync(new ProfileScreen(new EventParticipant(userInfo), zalrarelEvent, true));
                }
            })
        });

        var nameLabel = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            FontAttributes = FontAttributes.Bold,
            TextColor = AppUtil.COLOR_TEXT,
            Text = userInfo.Fullname,
            Padding = new Thickness(0, 6, 0, 0)
        };
        var positionLabel = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = userInfo.Position
        };
        var companyLabel = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = userInfo.Company
        };
        // The chat icon shows only for a positive Id that is not the session user.
        View chatIcon = BuildChatIcon(userInfo);
        chatIcon.IsVisible = userInfo.Id > 0 && userInfo.Id != loggedUser.Id;
        chatIcon.HorizontalOptions = LayoutOptions.End;

        var profileContainer = new Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_2, 5),
            ColumnSpacing = 6,
            HorizontalOptions = LayoutOptions.FillAndExpand
        }; ;
        // The image column is Auto and the text column is star. The image and the chat icon each
        // span the three text rows.
        profileContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        profileContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        profileContainer.Add(profileImage, 0, 0);
        profileContainer.Add(nameLabel, 1, 0);
        profileContainer.Add(positionLabel, 1, 1);
        profileContainer.Add(companyLabel, 1, 2);
        profileContainer.Add(chatIcon, 2, 0);

        profileContainer.SetRowSpan(profileImage, 3);
        profileContainer.SetRowSpan(chatIcon, 3);

        return profileContainer;
    }

    /// <summary>
    /// Builds one invited person's row. Unlike CreateProfileView, it never returns null; a row for
    /// the session user still gets built, with the avatar tap and the chat icon guarded by user_id.
    /// </summary>
    View CreateInvitedView(Invited invited)
    {
        EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
        SessionUser loggedUser = evnezaService.CurrentUser;

        CachedImage profileImage = new CachedImage
        {
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            DownsampleToViewSize = true,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            HeightRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            WidthRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            VerticalOptions = LayoutOptions.Start,
            Transformations = { new FFImageLoading.Transformations.CircleTransformation() },
            Source =  invited.user.Image_url
        };
        
        profileImage.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                if (loggedUser.Id != invited.user_id)
                {
                    await App.Navigation.PushAsync(new ProfileScreen(new EventParticipant(invited.user), zalrarelEvent, true));
                }
            })
        });
        var nameLabel = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            FontAttributes = FontAttributes.Bold,
            TextColor = AppUtil.COLOR_TEXT,
            Text = invited.user.Fullname,
            Padding = new Thickness(0, 6, 0, 0)
        };
        var positionLabel = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = invited.user.Position
        };
        var companyLabel = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = invited.user.Company
        };

        // The text is GetReasonText, then " \n", then reason_text, and the label shows only when
        // reason is greater than zero. Example: NotInterested with reason_text "Busy" shows the
        // localized not-interested label, a line break, then "Busy".
        var invitedReasonLabel = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            TextColor = CANCELLED_COLOR,
            Text = GetReasonText(invited) + " \n" + invited.reason_text,
            Padding = new Thickness(0, 10, 0, 10),
            IsVisible = invited.reason > 0,
        };
        View chatIcon = BuildChatIcon(invited.user);
        chatIcon.IsVisible = invited.user_id > 0 && invited.user_id != loggedUser.Id;

        var profileContainer = new Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_2, 0),
            ColumnSpacing = 6,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        // Three columns hold the avatar, the text and a right-hand column for the state image and
        // the chat icon. The fourth row is for the reason label.
        profileContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        profileContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        profileContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        profileContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        // The state image sits at the top right in row 0, and the chat icon sits below it in row
        // 1, spanning three rows.
        var stateImage = CreateStatusImage(invited.state);
        stateImage.HorizontalOptions = LayoutOptions.End;

        profileContainer.Add(profileImage, 0, 0);
        profileContainer.Add(stateImage, 2, 0);
        profileContainer.Add(nameLabel, 1, 0);
        profileContainer.Add(positionLabel, 1, 1);
        profileContainer.Add(companyLabel, 1, 2);
        profileContainer.Add(invitedReasonLabel, 1, 3);
        profileContainer.Add(chatIcon, 2, 1);

        profileContainer.SetRowSpan(profileImage, 4);
        profileContainer.SetRowSpan(stateImage, 1);
        profileContainer.SetRowSpan(chatIcon, 3);

        return profileContainer;

    }

    /// <summary>
    /// Builds a 40 by 40 border with a corner radius of 20, which makes a circle, filled with the
    /// event's primary colour and holding the chat image.
    /// </summary>
    View BuildChatIcon(UserInfo user)
    {
        Border container = new Border
        {
            Margin = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 0),
        };
        container.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = new CornerRadius(20)
        };
        container.HeightRequest = 40;
        container.WidthRequest = 40;
        container.MinimumHeightRequest = 40;
        container.MinimumWidthRequest = 40;
        container.HorizontalOptions = LayoutOptions.Center;
        container.VerticalOptions = LayoutOptions.Start;
        container.BackgroundColor = zalrarelEvent.PrimaryColor;
        container.Content = new Image
        {
            Source = "eventchat.png",
            WidthRequest = 23,
            HeightRequest = 23,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Setting its own BindingContext replaces the inherited meeting, so the opacity binding
        // reads the user's Pref_available_for_chat through the converter built with 0.2 and 1.
        container.BindingContext = user;
        container.SetBinding(VisualElement.OpacityProperty, "Pref_available_for_chat", converter: new BoolDoubleValueConverter(0.2, 1));

        container.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                // The user is read from BindingContext at tap time. Navigation to ChatDetail is
                // skipped only when the preference is exactly false.
                if (container.BindingContext is UserInfo chatuser)
                {
                    if(chatuser.Pref_available_for_chat != false)
                        await App.Navigation.PushAsync(new ChatDetail(new EventParticipant(chatuser), zalrarelEvent, true));
                }
            })
        });

        return container;
    }

    /// <summary>
    /// Assigned by CreateInvitedView(). RefreshInvitedList clears and refills this same instance,
    /// so the rows already placed in the body grid update in place.
    /// </summary>
    StackLayout _invitedStack;

    /// <summary>
    /// Skips an entry only when the list has exactly one entry and it is the session user. Example:
    /// with two entries, one of them the session user, both rows are shown.
    /// </summary>
    StackLayout CreateInvitedView()
    {
        _invitedStack = new StackLayout
        {
            Padding = new Thickness(0, 0, 0, 10),
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        SessionUser sessionUser = AppSessionUtil.getEvnezaService().CurrentUser;

        foreach (var invited in _meeting.invited)
        {
            if (_meeting.invited.Count > 1 || invited.user_id != sessionUser.Id)
            {
                _invitedStack.Children.Add(CreateInvitedView(invited));
            }
        }

        return _invitedStack;
    }

    /// <summary>
    /// Adds a row for every entry in _meeting.invited, with no session-user check. It relies on
    /// _invitedStack having been assigned by CreateInvitedView() during construction.
    /// </summary>
    void RefreshInvitedList()
    {
        _invitedStack.Children.Clear();
        foreach (var invited in _meeting.invited)
        {
            _invitedStack.Children.Add(CreateInvitedView(invited));
        }
    }

    /// <summary>
    /// A null background becomes transparent. The text uses the event's primary colour.
    /// </summary>
    View CreateTitle(string text, Color backgroundColor = null)
    {
        return ViewUtil.getOneImageButtonLayoutRedesign(text, true, false, backgroundColor ?? Colors.Transparent, zalrarelEvent.PrimaryColor, Colors.Transparent, 0, false);
    }

    /// <summary>
    /// Any status other than confirmed or rejected gets the pending image.
    /// </summary>
    View CreateStatusImage(int status)
    {
        var imageSource = PendingImage;
        if (status == ParticipantMeetingState.CONFIRMED)
            imageSource = AcceptedImage;
        else if (status == ParticipantMeetingState.REJECTED)
            imageSource = RejectedImage;

        // The image is 57 by 16 for the first two platform arguments, and 1.5 times that, 85.5 by
        // 24, for the third.
        return new Image
        {
            Source = imageSource,
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = PlatformHelper.OnPlatform(57, 57, 57 * 1.5),
            HeightRequest = PlatformHelper.OnPlatform(16, 16, 16 * 1.5),
        };
    }

    /// <summary>
    /// Passes this page's event to the static helper.
    /// </summary>
    string GetReasonText(Invited invited)
    {
        return GetReasonTextHelper(invited, zalrarelEvent);
    }

    /// <summary>
    /// Public and static so it can be called without a page instance. It returns "" when reason is
    /// null or matches none of the three listed reasons.
    /// </summary>
    public static string GetReasonTextHelper(Invited invited, Event zalrarelEvent)
    {
        if (invited.reason != null)
        {
            switch (invited.reason)
            {
                case InvitedCancelReason.NotAvailable:
                    return zalrarelEvent.GetLocalizedString("label.unavailable.at.that.time");
                case InvitedCancelReason.NotInterested:
                    return zalrarelEvent.GetLocalizedString("label.not.interested");
                case InvitedCancelReason.Other:
                    return zalrarelEvent.GetLocalizedString("label.other");
            }
        }
        return "";
    }

    /// <summary>
    /// Runs each time the page appears and marks meetings as read using the event's id, not the
    /// meeting's.
    /// </summary>
    protected override async void OnAppearing()
    {
        App.MarkMeetingRead(zalrarelEvent.id);
    }


    /// <summary>
    /// These images are static, so each one is loaded once and shared by every instance of the page
    /// and every invited row.
    /// </summary>
    private static readonly ImageSource RejectedImage = ImageSource.FromFile("Rejected.png");
    private static readonly ImageSource AcceptedImage = ImageSource.FromFile("Confirm.png");
    private static readonly ImageSource PendingImage = ImageSource.FromFile("NoAction.png");


}
