/*
 * Builds reusable rows that show people and sessions by binding to property paths on their
 * context, so each one works only with a context that has those properties. ParticipantStackLayout
 * shows photo and text lines, with an optional online dot. ParticipantActivityStackLayout adds an
 * activity line and a rank badge that it computes in code when the context changes, so its event
 * field must be set first. ParticipantHeaderCell shows a group key. The speaker and session views
 * open their item on tap by casting the binding context at that moment.
 */
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using rallavio.Converters;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// Row for a bound EventParticipant: round photo, then name, position and company. With
/// showStatus a green dot marks participants who are online.
/// </summary>
public class ParticipantStackLayout : StackLayout
{
    /// <summary>
    /// Protected so subclasses can add lines under the company line.
    /// </summary>
    protected readonly StackLayout infoLayout;

    public ParticipantStackLayout(Color primaryColor, bool showStatus)
    {
        Orientation = StackOrientation.Horizontal;
        Spacing = 5;
        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT / 2, AppUtil.RIGHT_MARGIN_1, AppUtil.SPACE_UNIT / 2);
        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

        var userImage = new CachedImage
        {
            HeightRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            WidthRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            VerticalOptions = LayoutOptions.Start,
            CacheDuration = TimeSpan.FromDays(30),
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            Transformations = { new CircleTransformation() }
        };
        // The context must expose Image_url; the image is cropped to a circle.
        userImage.SetBinding(CachedImage.SourceProperty, "Image_url");

        infoLayout = new StackLayout { Spacing = 0, Padding = 3, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
        // One label per tuple, bound to its path and given its own size and colour: name, then
        // position, then company.
        foreach (var (path, size, color) in new[] { ("Fullname", AppUtil.FontSizeName, AppUtil.COLOR_TEXT), ("Position", AppUtil.FontSizeDetails, AppUtil.COLOR_EXTRA_TEXT), ("Company", AppUtil.FontSizeDetails, AppUtil.COLOR_EXTRA_TEXT) })
        {
            var label = new Label { FontSize = size, TextColor = color };
            label.SetBinding(Label.TextProperty, path);
            label.SetBinding(IsVisibleProperty, path, converter: new NotEmptyConverter());
            infoLayout.Children.Add(label);
        }

        Children.Add(userImage);
        Children.Add(infoLayout);

        if (showStatus)
        {
            var statusDot = new RoundLabel("", Colors.Green) { VerticalOptions = LayoutOptions.Center };
            // Shown only when Status is exactly "online"; any other value, including null, hides
            // the dot.
            statusDot.SetBinding(IsVisibleProperty, "Status", converter: new TypeValueConverter<string, bool>(status => status == "online"));
            Children.Add(statusDot);
        }
    }
}

/// <summary>
/// Participant row for a question category ranking: the numbers of questions and answers in the
/// category, and a dot for active participants that shows the rank (Badge) of the best three.
/// </summary>
public class ParticipantActivityStackLayout : ParticipantStackLayout
{
    /// <summary>
    /// Must be set before a participant is bound, because the activity text reads its strings.
    /// </summary>
    public Event zalrarelEvent;
    readonly Label activityLabel = new() { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };
    readonly RoundLabel badge;

    public ParticipantActivityStackLayout(Color primaryColor) : base(primaryColor, false)
    {
        // Goes into the base info layout, under the company line.
        infoLayout.Children.Add(activityLabel);
        // The badge field is assigned inside the Add call, after the base constructor has run.
        Children.Add(badge = new RoundLabel("", primaryColor) { VerticalOptions = LayoutOptions.Center });
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (BindingContext is EventParticipant participant)
        {
            // Active when questions and answers add up to more than zero; for example, 0 questions
            // and 2 answers counts.
            bool active = participant.comments + participant.replies > 0;
            // The localized word for questions is lower-cased, while the word for answers is used
            // as it comes.
            activityLabel.Text = $"{participant.comments} {zalrarelEvent.GetLocalizedString("label.questions").ToLower()}, {participant.replies} {zalrarelEvent.GetLocalizedString("label.answers")}";
            // Inactive participants get neither the activity line nor the badge.
            activityLabel.IsVisible = badge.IsVisible = active;
            // A Badge of zero or less leaves the dot empty but still visible for an active
            // participant.
            badge.Number = participant.Badge > 0 ? participant.Badge.ToString() : "";
        }
    }
}

/// <summary>
/// Header cell for a grouped list; it binds to the group's Key and draws an underline below it.
/// </summary>
public class ParticipantHeaderCell : ViewCell
{
    public ParticipantHeaderCell()
    {
        var headerLabel = new Label { FontSize = AppUtil.HEADER_FONT_SIZE, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center };
        headerLabel.SetBinding(Label.TextProperty, "Key");
        View = new StackLayout
        {
            Spacing = 0,
            Children =
            {
                new ContentView { BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 5), Content = headerLabel },
                new BoxView { HeightRequest = 1, Color = Configuration.LIST_HEAD_UNDERLINE_COLOR }
            }
        };
    }
}

/// <summary>
/// Photo, name, role and company of a bound Speaker; a tap opens the speaker.
/// </summary>
public class SpeakerSummaryView : ContentView
{
    public SpeakerSummaryView(Event ev)
    {
        var image = new CachedImage
        {
            HeightRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            WidthRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
            ErrorPlaceholder = "no_speaker.png",
            Transformations = { new CircleTransformation() }
        };
        // A null or empty photo url shows the fallback image; the error placeholder covers urls
        // that fail to load.
        image.SetBinding(CachedImage.SourceProperty, nameof(Speaker.photo_url), converter: new TypeValueConverter<string, string>(url => string.IsNullOrEmpty(url) ? "no_speaker.png" : url));
        var name = new Label { FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT };
        name.SetBinding(Label.TextProperty, nameof(Speaker.name));
        var details = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };
        // The second line shows only the company.
        details.SetBinding(Label.TextProperty, nameof(Speaker.company));

        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5);
        Content = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = AppUtil.SPACE_UNIT,
            Children = { image, new StackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, Children = { name, details } } }
        };
        // The context is cast when the view is tapped, so it must then be a Speaker.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new DebounceCommand(async () => await AppUtil.OpenSpeaker(ev, (Speaker)BindingContext)) });
    }
}

/// <summary>
/// Row for a bound SpeakerSession: time, title and the speakers' roles, with an arrow as the
/// last child. A tap opens the programme item.
/// </summary>
public class SpeakerProgramSessionSummary : StackLayout
{
    public SpeakerProgramSessionSummary(Event ev, EventScheduleResult all)
    {
        Orientation = StackOrientation.Horizontal;
        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 5);

        var time = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = ev.PrimaryColor };
        // Shows the weekday, day, short month name and 24-hour time of the session start.
        time.SetBinding(Label.TextProperty, "programItem.start_local", stringFormat: "{0:ddd d MMM HH:mm}");
        var title = new Label { FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT };
        title.SetBinding(Label.TextProperty, "programItem.name");
        var roles = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };
        roles.SetBinding(Label.TextProperty, "roles");

        Children.Add(new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { time, title, roles } });
        // The arrow is the last child, after the text column.
        Children.Add(new Image { Opacity = 0.5, Source = "next.png", HeightRequest = AppUtil.RightImageHeight, WidthRequest = AppUtil.RightImageWidth, VerticalOptions = LayoutOptions.Center });
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () => await App.PushAsync(new ProgramItemDetailScreen(ev, ((SpeakerSession)BindingContext).programItem, all), true))
        });
    }
}
