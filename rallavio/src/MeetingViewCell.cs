/*
 * Renders one meeting as a list row. The constructor builds a fixed grid of labels, images and
 * icons. Some of these are bound directly to the bound meeting (start time, location name, meeting
 * name, details), and _UpdateView fills in and shows or hides the rest from the meeting's state.
 * OnBindingContextChanged runs _UpdateView whenever a Meeting is bound and subscribes to its
 * property changes, so later changes to "state" or "cancelled" redraw the row. Several views share
 * grid cells, and which of them shows is decided only by the visibility flags that _UpdateView
 * sets.
 */
using System;
using System.Collections.Generic;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Converters;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;

public class MeetingViewCell : ViewCell
{
    /// <summary>
    /// These are shared by every cell, so a status change only swaps which of the three sources
    /// _statusImage points at.
    /// </summary>
    static readonly ImageSource         RejectedImage = ImageSource.FromFile( "Rejected.png" );
    static readonly ImageSource         AcceptedImage = ImageSource.FromFile( "Confirm.png" );
    static readonly ImageSource         PendingImage  = ImageSource.FromFile( "NoAction.png" );
    /// <summary>
    /// Shows the single counterpart's photo; it is hidden for group invites and blocked meetings.
    /// </summary>
    readonly        CachedImage         _profilePic;
    readonly        Label               _otherName;
    readonly        Label               _profileCompany;
    readonly        Label               _profilePosition;
    /// <summary>
    /// Root of the cell, assigned to View at the end of the constructor; some children overlap in
    /// the same cells and take turns through their visibility.
    /// </summary>
    readonly        Grid                containerLayout;
    /// <summary>
    /// Round button in the event's primary colour, shown only in the branch where the viewer has
    /// not answered yet.
    /// </summary>
    readonly        View                acceptIcon;
    readonly        Label               timeLabel;
    readonly        Image               _statusImage;
    /// <summary>
    /// Shares row 0, columns 1 to 2 with the location pin and name; each update branch shows either
    /// this label or the location.
    /// </summary>
    readonly        Label               statusLabel;
    /// <summary>
    /// Holds the cancellation or rejection text; the red mark placed next to it copies its
    /// visibility through a binding.
    /// </summary>
    readonly        Label               rejectLabel;
    /// <summary>
    /// Summarises invitees beyond the main counterpart, either one extra name or a count.
    /// </summary>
    readonly        Label               othersLabel;
    readonly        Layout              meetingInfo;
    readonly        Label               eventLocationName;
    private         Label               meetingName;
    public          MeetingsScreen      Page { get; set; }
    public          Event               zalrarelEvent { get; set; }
    /// <summary>
    /// Read on every update to decide whose view of the meeting the row shows; it stays 0 until
    /// set, so it should hold the viewer's id before a meeting is bound.
    /// </summary>
    public          int                 CurrentUserId { get; set; }


    /// <summary>
    /// Builds the layout once; only the event's colour and timezone setting are read here, and
    /// everything per meeting comes later from bindings and _UpdateView.
    /// </summary>
    public MeetingViewCell( Event zalrarelEvent )
    {
        this.zalrarelEvent = zalrarelEvent;

        // photo
        _profilePic = new CachedImage
        {
            HeightRequest           = AppUtil.USER_ICON_SIZE,
            WidthRequest            = AppUtil.USER_ICON_SIZE,
            VerticalOptions         = LayoutOptions.Start,
            Margin                  = new Thickness( 10, 5, 10, 0 ),
            CacheDuration           = TimeSpan.FromDays( 30 ),
            RetryCount              = 1,
            RetryDelay              = 5000,
            DownsampleToViewSize    = true,
            LoadingPlaceholder      = "placeholder.png",
            ErrorPlaceholder        = "no_avatar.png"
        };
        // Crops the avatar into a circle.
        _profilePic.Transformations.Add( new FFImageLoading.Transformations.CircleTransformation() );

        // texts
        _otherName = new Label
        {
            FontSize        = AppUtil.FontSizeName,
            FontAttributes  = FontAttributes.Bold,
            TextColor       = AppUtil.COLOR_TEXT
        };

        _profilePosition = new Label
        {
            FontSize        = AppUtil.FontSizeDetails,
            TextColor       = AppUtil.COLOR_EXTRA_TEXT
        };

        _profileCompany = new Label
        {
            FontSize        = AppUtil.FontSizeDetails,
            TextColor       = AppUtil.COLOR_EXTRA_TEXT
        };

        // A fixed width keeps start times aligned across rows inside column 0.
        const int timesColumnSize = 50;
        timeLabel = new Label
        {
            MinimumWidthRequest = timesColumnSize,
            WidthRequest        = timesColumnSize,
            FontSize            = AppUtil.FontSizeName,
            TextColor           = AppUtil.COLOR_BLACK,
            Margin              = new Thickness( 10, 0, 0, 0 )
        };
        // With user timezone on, start_utc is converted to local time before formatting; otherwise
        // start is shown as stored. Either way only hours and minutes appear, e.g. "09:30".
        if ( zalrarelEvent.show_in_user_timezone )
            timeLabel.SetBinding( Label.TextProperty, "start_utc", converter: new UtcDateTimeOffsetToLocalDateTimeOffsetConverter(), stringFormat: "{0:HH:mm}" );
        else
            timeLabel.SetBinding( Label.TextProperty, "start", stringFormat: "{0:HH:mm}" );

        eventLocationName = new Label
        {
            FontSize        = AppUtil.FontSizeName,
            FontAttributes  = FontAttributes.Bold,
            TextColor       = AppUtil.COLOR_TEXT
        };
        // A nested binding path reads the name of the meeting's location.
        eventLocationName.SetBinding( Label.TextProperty, "location.name" );

        meetingName = new Label
        {
            Margin          = new Thickness(0, 3, 0, 0),
            FontSize        = AppUtil.FontSizeName,
            FontAttributes  = FontAttributes.Bold,
            TextColor       = AppUtil.COLOR_TEXT,
            IsEnabled       = true,
            InputTransparent= false
        };
        // The text comes from the binding, but _UpdateView sets the visibility and hides the
        // literal name "Meeting" as if it were empty.
        meetingName.SetBinding( Label.TextProperty, "name" );

        // accept mark
        acceptIcon = new Border
        {
            Margin  = new Thickness( 0, 1, 10, 0 ),
            Padding = new Thickness( 0 ),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius( 20 )
            },
            HeightRequest = 40,
            WidthRequest = 40,
            MinimumHeightRequest = 40,
            MinimumWidthRequest = 40,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = zalrarelEvent.PrimaryColor,
            Content = new Label
            {
                Text = "\uF112",
                TextColor = Colors.White,
                FontFamily = Fonts.FontAwesome,
                FontSize = 18,
                FontAutoScalingEnabled = false,
                WidthRequest = 23,
                HeightRequest = 23,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };

        // picket meeting status icon
        _statusImage = new Image
        {
            WidthRequest    = 57,
            Margin          = new Thickness( 0, 0, 10, 0 ),
            HeightRequest   = 16
        };

        // Stacks name, position and company beside the photo; _UpdateView hides the position or
        // company when it is blank.
        meetingInfo = new StackLayout
        {
            Padding  = new Thickness( 0, 8, 0, 0 ),
            Spacing  = 3,
            Children = { _otherName, _profilePosition, _profileCompany }
        };

        // Width of column 1, the narrow strip for the location pin, the red mark and the details
        // icon, which sit before texts in column 2.
        const int statusLabelOffset = 18;
        // Column 0 is the icon size plus the photo's 10-unit left and right margins, column 3 is
        // 57 wide to match the status image, and row 5 is a fixed 11-unit band for the separator.
        containerLayout = new Grid
        {
            Padding             = new Thickness( 0, 8, 0, 0 ),
            ColumnSpacing       = 5,
            HorizontalOptions   = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },     //0
                new RowDefinition { Height = GridLength.Auto },     //1
                new RowDefinition { Height = GridLength.Auto },     //2
                new RowDefinition { Height = GridLength.Auto },     //3
                new RowDefinition { Height = GridLength.Auto },     //4
                new RowDefinition { Height = 11 },                  //5
            },
            ColumnDefinitions =
            {
                new ColumnDefinition{ Width = AppUtil.USER_ICON_SIZE + 20}, //0
                new ColumnDefinition{ Width = statusLabelOffset},             //1
                new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star )},     //2
                new ColumnDefinition{ Width = 57 }                           //3

            }
        };

        statusLabel = new Label
        {
            Margin      = new Thickness( 0, 1, 0, 0 ),
            FontSize    = AppUtil.FontSizeDefault,
            TextColor   = AppUtil.COLOR_TEXT,
            IsVisible   = false,
            FontAttributes = FontAttributes.Italic,
            Text        = ""
        };

        othersLabel = new Label
        {
            Margin      = new Thickness( 0, 3, 0, 3 ),
            FontSize    = AppUtil.FontSizeDefault,
            TextColor   = AppUtil.COLOR_TEXT,
            IsVisible   = false,
            Text        = ""
        };

        // Red mark shown before the reject reason in row 1.
        var button = new Label
        {
            Margin      = new Thickness( 0, 5, 0, 0 ),
            FontSize    = 18,
            Text        = "\uF112",
            FontFamily  = Fonts.FontAwesome,
            TextColor   = Colors.DarkRed,
            IsVisible   = false,
            FontAutoScalingEnabled = false
        };
        
        var buttonIcon = new Label
        {
            Margin                  = new Thickness( 0, 6, 0, 0 ),
            FontSize                = 18,
            Text                    = "\uF0E5",
            FontFamily              = Fonts.FontAwesome,
            TextColor               = zalrarelEvent.PrimaryColor,
            VerticalTextAlignment   = TextAlignment.Center,
            FontAutoScalingEnabled  = false
        };
        // Appears together with locationDesc, since both bind details through the same converter
        // type.
        buttonIcon.SetBinding( VisualElement.IsVisibleProperty, "details", converter: new NotEmptyConverter() );
        
        rejectLabel = new Label
        {
            Margin = new Thickness( 0, 5, 0, 0 ),
            IsVisible = false,
            Text = "",
            TextColor = Colors.DarkRed
        };
        // With rejectLabel as its context, this mark is visible exactly when the reason label is,
        // without _UpdateView touching it.
        button.SetBinding( VisualElement.IsVisibleProperty, "IsVisible" );
        button.BindingContext = rejectLabel;
        
        // event location
        var locationDesc = new Label
        {
            Margin              = new Thickness( 0, 6, 0, 0 ),
            FontSize            = AppUtil.FontSizeDefault,
            TextColor           = AppUtil.COLOR_EXTRA_TEXT,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode       = LineBreakMode.TailTruncation
        };
        // Tail truncation keeps long details on a single line.
        locationDesc.SetBinding( Label.TextProperty, "details" );
        locationDesc.SetBinding( VisualElement.IsVisibleProperty, "details", converter: new NotEmptyConverter() );

        var locationIcon = new ColorizedImage
        {
            Source          = "location_icon_white.png",
            Aspect          = Aspect.AspectFit,
            Color           = zalrarelEvent.PrimaryColor,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            HeightRequest   = AppUtil.LocationImage,
            WidthRequest    = AppUtil.LocationImage,
            Margin          = new Thickness( 1, 0, 0, 0 )
        };
        // Follows eventLocationName's visibility, so the pin disappears whenever _UpdateView hides
        // the location name.
        locationIcon.SetBinding( VisualElement.IsVisibleProperty, "IsVisible" );
        locationIcon.BindingContext = eventLocationName;

        // bottom line
        var separator = new BoxView
        {
            BackgroundColor = Color.FromArgb( "ffcccccc" ),
            Color = Color.FromArgb( "ffcccccc" ),
            Margin = new Thickness( 0, 10, 0, 0 ),
            HeightRequest = 1,
            VerticalOptions = LayoutOptions.End
        };

        // Arguments read as row, column, row span and column span, as the separator in row 5
        // spanning all four columns shows.
        containerLayout.AddWithSpan( timeLabel , 0, 0, 1, 1 );
        // Spans row 0, columns 1 to 2, overlapping the pin and location name; only one of them is
        // visible at a time.
        containerLayout.AddWithSpan( statusLabel, 0, 1, 1, 2 );
        containerLayout.AddWithSpan( locationIcon, 0, 1, 1, 1 );
        containerLayout.AddWithSpan( eventLocationName, 0, 2, 1, 1 );
        // Shares row 1 with the red mark and reason; the rejected branch hides the name and shows
        // the reason instead.
        containerLayout.AddWithSpan( meetingName , 1, 1, 1, 2 );
        containerLayout.AddWithSpan( button , 1, 1, 1, 1 );
        containerLayout.AddWithSpan( rejectLabel, 1, 2 );
        containerLayout.AddWithSpan( _statusImage , 0, 3, 1, 1 );
        // The photo and the accept button each span rows 2 to 4, on opposite sides of the texts.
        containerLayout.AddWithSpan( _profilePic , 2, 0, 3, 1 );
        containerLayout.AddWithSpan( meetingInfo , 2, 1, 1, 2 );
        containerLayout.AddWithSpan( acceptIcon , 2, 3, 3, 1 );
        containerLayout.AddWithSpan( othersLabel, 3, 1, 1, 2 );
        containerLayout.AddWithSpan( buttonIcon , 4, 1, 1, 1 );
        containerLayout.AddWithSpan( locationDesc, 4, 2, 1, 1 );
        containerLayout.AddWithSpan( separator , 5, 0, 1, 4 );

        // _UpdateView also sets View.BackgroundColor, so the grid must be in place before any
        // binding context arrives.
        View = containerLayout;
    }


    void OnStateChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
    {
        // Property names are compared as strings, so they must match what Meeting raises in
        // PropertyChanged.
        if ( BindingContext is Meeting && ( e.PropertyName == "state" || e.PropertyName == "cancelled" ) )
            _UpdateView();
    }
    

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        if ( BindingContext is not Meeting m )
            return;

        // Removing first keeps a single subscription when the same meeting is bound again, so one
        // change does not run _UpdateView twice.
        m.PropertyChanged -= OnStateChanged;
        m.PropertyChanged += OnStateChanged;

        _UpdateView();
    }


    /// <summary>
    /// The same cell can show different meetings, so each call overwrites what it shows. The
    /// counterpart and extra invitees are worked out first, then the texts are set, and finally the
    /// state branch overrides visibility and colours.
    /// </summary>
    void _UpdateView()
    {
        // Safe only because both callers check that BindingContext is a Meeting first.
        var m = (BindingContext as Meeting)!;
        // Compared to null below, and its state is read only when it is non-null.
        var picked = m.findInvited( CurrentUserId );
        var isInitiator = m.initiator_id == CurrentUserId;
        UserInfo? pickedUser = null;
        var alsoPicked = new List<Invited>();
        // For the initiator, a single invitee becomes the counterpart; with two or more invitees
        // there is none and the row is shown as a group.
        if ( isInitiator )
        {
            if ( m.invited.Count == 1 )
                pickedUser = m.invited[ 0 ].user;
        }
        else
        {
            // For an invitee, a positive initiator id makes the initiator the counterpart. With an
            // id of 0 and exactly two invitees, the one that isn't the viewer is taken: invited
            // ids 7 and 3 with CurrentUserId 7 pick 3.
            if ( m.initiator_id > 0 )
                pickedUser = m.initiator;
            else if ( m.initiator_id == 0 && picked != null && m.invited.Count == 2 )
            {
                pickedUser = m.invited[ 0 ].user!;
                if ( pickedUser.Id == CurrentUserId )
                    pickedUser = m.invited[1].user;
            }
        }
        // A cancellation text takes priority; otherwise the loop below may take a reason from
        // another invitee.
        var rejectReason = m.cancelled ? m.Cancel_Reason : "";
        // Collects everyone except the viewer and the counterpart. Once a reason is taken the loop
        // stops, so alsoPicked then holds only the entries up to that one.
        foreach ( var i in m.invited )
            if ( i.user_id != CurrentUserId && ( pickedUser == null || i.user_id != pickedUser.Id) )
            {
                alsoPicked.Add( i );
                // The pattern is false for a null reason, so only positive values trigger the
                // lookup.
                if ( rejectReason == "" && i.reason is > 0 )
                {
                    rejectReason = MeetingDetailScreen.GetReasonTextHelper( i, zalrarelEvent );
                    break;
                }
            }

        if ( pickedUser != null )
        {
            // The photo gets the user as context as well as the source URL, so bindings on it see
            // the counterpart.
            _profilePic.BindingContext  = pickedUser;
            _profilePic.Source          = pickedUser.Image_url;
            _profilePic.IsVisible       = true;
            _otherName.Text             = pickedUser.Fullname;
            _profilePosition.Text       = pickedUser.Position;
            _profileCompany.Text        = pickedUser.Company;
        }
        else
        {
            // The photo is hidden for a group invite and shown again when a single counterpart is
            // bound; the blocked branch also hides it.
            if ( alsoPicked.Count > 0 )
            {
                _otherName.Text         = zalrarelEvent.GetLocalizedString( "label.group_invite" );
                _profileCompany.Text    =
                _profilePosition.Text   = "";
                _profilePic.IsVisible = false;
            }
            else
                _otherName.Text = _profileCompany.Text = _profilePosition.Text = "";
        }

        // Blank lines are hidden so the stack leaves no empty gaps.
        _profilePosition.IsVisible  = !string.IsNullOrWhiteSpace(_profilePosition.Text);
        _profileCompany.IsVisible   = !string.IsNullOrWhiteSpace(_profileCompany.Text);

        if ( alsoPicked.Count > 0 )
        {
            // With no counterpart the group label already names the row, so the text stays empty.
            // One extra invitee gives the "and name" text, and more give the count, e.g. 3 for
            // three extra invitees.
            othersLabel.Text = pickedUser == null 
                ? "" 
                : alsoPicked.Count == 1 
                    ? string.Format( zalrarelEvent.GetLocalizedString("meeting.and.name"), alsoPicked[0].user!.Fullname )
                    : string.Format( zalrarelEvent.GetLocalizedString("meeting.and.count"), alsoPicked.Count );
            othersLabel.IsVisible = true;
        }
        else
            othersLabel.IsVisible = false;

        // Reset on every update because only the accepted case sets bold.
        timeLabel.FontAttributes = FontAttributes.None;

        // A blocked slot shows only its time and its name in statusLabel; everything else in the
        // row is hidden.
        if ( m.blocked )
        {
            rejectLabel.IsVisible           = false;
            statusLabel.IsVisible           = true;
            statusLabel.Text                = m.name;
            acceptIcon.IsVisible            = false;
            eventLocationName.IsVisible     = false;
            meetingName.IsVisible           = false;
            _statusImage.IsVisible          = false;
            othersLabel.IsVisible           = false;
            meetingInfo.IsVisible           = false;
            _profilePic.IsVisible           = false;
            View.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        }
        else if ( isInitiator || (picked != null && picked.state != 0) || m.cancelled )
        {
            // The status image takes column 3 in place of the accept button, because no answer is
            // needed from the viewer here.
            acceptIcon.IsVisible    = false;
            _statusImage.IsVisible  = true;
            meetingInfo.IsVisible   = true;
            meetingInfo.Opacity     =
            timeLabel.Opacity       = 1;

            // State 1 is accepted and -1 is rejected or cancelled; any other value is treated as
            // waiting for a response.
            switch ( m.state )
            {
                case 1 : // accepted
                    _statusImage.Source             = AcceptedImage;
                    statusLabel.IsVisible           = false;
                    eventLocationName.IsVisible     = true;

                    timeLabel.FontAttributes        = FontAttributes.Bold;
                    // The location replaces the status text in row 0 only for accepted meetings.
                    meetingName.IsVisible           = !string.IsNullOrWhiteSpace( m.name ) && m.name != "Meeting";
                    rejectLabel.IsVisible           = false;
                    View.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
                    break;
                case -1: // Rejected / Cancelled  
                    _statusImage.Source             = RejectedImage;

                    // Rejected rows dim the time and the people details to 0.6.
                    meetingInfo.Opacity =
                    timeLabel.Opacity   = 0.6;
                    eventLocationName.IsVisible     = false;
                    meetingName.IsVisible           = false;
                    statusLabel.IsVisible           = true;
                    statusLabel.TextColor           = Colors.DarkRed;
                    // The same state -1 shows a cancelled or rejected label depending on
                    // m.cancelled.
                    statusLabel.Text                = zalrarelEvent.GetLocalizedString( m.cancelled ? "meeting.status.cancelled" : "meeting.status.rejected" );
                    View.BackgroundColor = Color.FromArgb("fffaebeb");
                    // The reason takes row 1, where the meeting name is hidden in this case.
                    rejectLabel.Text = rejectReason;
                    rejectLabel.IsVisible           = !string.IsNullOrWhiteSpace(rejectReason);
                    break;
                default: // waiting for response
                    _statusImage.Source             = PendingImage;
                    meetingName.IsVisible           = !string.IsNullOrWhiteSpace( m.name ) && m.name != "Meeting";
                    statusLabel.IsVisible           = true;
                    statusLabel.TextColor           = AppUtil.COLOR_TEXT;
                    statusLabel.Text                = zalrarelEvent.GetLocalizedString( "meeting.status.waiting-for-response" );
                    eventLocationName.IsVisible     = false;
                    rejectLabel.IsVisible           = false;
                    View.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
                    break;
            }
        }
        else
        {
            // The viewer has not answered yet, so the accept button replaces the status image in
            // column 3.
            acceptIcon.IsVisible            = true;
            statusLabel.IsVisible           = true;
            statusLabel.TextColor           = AppUtil.COLOR_TEXT;
            statusLabel.Text                = zalrarelEvent.GetLocalizedString( "meeting.status.awaiting-your-response" );
            meetingName.IsVisible           = !string.IsNullOrWhiteSpace( m.name ) && m.name != "Meeting";
            eventLocationName.IsVisible     = false;
            // White here, unlike CONTENT_BACKGROUND_COLOR used by the other branches, so rows that
            // need an answer stand out.
            View.BackgroundColor            = Colors.White;
            meetingInfo.IsVisible           = true;
            meetingInfo.Opacity             =
            timeLabel.Opacity               = 1;
            _statusImage.IsVisible          = false;
            rejectLabel.IsVisible           = false;
        }
    }
}
