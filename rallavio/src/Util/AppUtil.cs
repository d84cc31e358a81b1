/*
 * Gathers app-wide helpers: layout sizes, font sizes and colors, language choice, text checks, a
 * retry helper, date and time labels, and opening promotional items and speaker profiles. The
 * sizing and color fields are mutable statics, so a change made anywhere is seen by every later
 * reader. The opening helpers choose a screen from the item's flags or the speaker data and push
 * it through App.PushAsync.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using rallavio.Helpers;

namespace rallavio.Util;

public static class AppUtil
{
    public enum ParticipantsFilter { query, category, program, question_category, top_N }

    public static int LEFT_MARGIN_1 = 15;
    public static int RIGHT_MARGIN_1 = 15;
    public static int RIGHT_MARGIN_2 = 10;
    public static int SPACE_UNIT = 10;
    public static int TopPaddingMainContent = 0;
    public static int TOP_PADDING_BUTTON = 10;
    public static int TOP_PADDING_HOME_BUTTON = 12;
    public static int TAB_BAR_HEIGHT = 44;

    public static double FontSizeSmall = 11;
    public static double FontSizeDetails = 12;
    public static double FontSizeLabel = 13;
    public static double FontSizeDefault = 14;
    public static double FontSize14 = 14;
    public static double FontSizeName = 15;
    public static double FontSize15 = 15;
    public static double FontSize16 = 16;
    public static double PARTICIPANT_HEADER_SIZE = 16;
    public static double FontSize17 = 17;
    public static double HEADER_FONT_SIZE = 18;
    public static double REDESIGN_HEADER_FONT_SIZE = 20;

    public static int USER_ICON_SIZE = 60;
    public static int USER_ICON_SIZE_MEDIUM = 45;
    public static int BUTTON_ICON_SIZE = 40;
    public static int LeftImageSize = 24;
    public static int LeftImageHeight = 24;
    public static int RightImageHeight = 20;
    public static int RightImageWidth = 20;
    public static int RightImageHeightRedesign = 16;
    public static int LocationImage = 14;
    public static int arrowImageWidth = 12;
    public static int logoImageHeight = 40;
    public static int logoImageWidth = 40;
    public static int labelHeight = 30;
    public static int borderHeight = 1;
    public static int buttonMarkerWidth = 5;
    public static int SPONSOR_IMAGE_HEIGHT = 60;
    public static int SPONSOR_IMAGE_WIDTH = 160;
    public static int ZALRARELButtonHeight = 44;
    public static int WideZALRARELButtonWidth = 200;
    public static int EnhancementHeaderCellHeight = 40;
    public static int ScheduleListTimeSize = 10;
    public static int IMAGE_RESIZE_MAX = 1024;
    public static int MEETING_ROOM_OPEN_MINUTES = 15;

    public static Color COLOR_TEXT = Color.FromRgb(87, 86, 86);
    public static Color COLOR_EXTRA_TEXT = Color.FromRgb(124, 124, 124);
    public static Color COLOR_CONTACTREQUEST_TEXT = Color.FromRgb(150, 150, 150);
    public static Color COLOR_LIST_SEPARATOR = Color.FromRgb(221, 221, 221);
    public static Color COLOR_BACKGROUND_READ = Color.FromArgb("f0f0f0");
    public static Color COLOR_BLACK = Colors.Black;
    public static Color COLOR_WHITE = Colors.White;
    public static Color HEADER_FONT_COLOR = Color.FromArgb("504f50");
    public static Color HEADER_SCHEDULE_LIST_COLOR = Color.FromRgb(80, 80, 80);
    /// <summary>
    /// These are read from Configuration once, when the class is first used; later changes to those
    /// values do not reach these fields.
    /// </summary>
    public static Color LIGHTER_BACKGROUND = Configuration.CONTENT_BACKGROUND_COLOR;
    public static Color SELECTED_OPTION_BACKGROUND = Configuration.PRIMARY_FADED_APP_COLOR;
    public static Color SELECTED_CELL_BACKGROUND = Configuration.LIST_HEAD_UNDERLINE_COLOR;

    public static readonly Dictionary<string, string> Languages = new() { { "en", "English" }, { "de", "Deutsch" }, { "nl", "Nederlands" } };

    /// <summary>
    /// Resolution order is FORCE_LANGUAGE, then the signed-in user's language code, then the device
    /// language if it is a key of Languages, and otherwise "en". For example, a French device with
    /// no user gives "en".
    /// </summary>
    public static string Locale()
    {
        var lang = Configuration.FORCE_LANGUAGE ?? AppSessionUtil.getEvnezaService().CurrentUser?.Language_code;
        if (!string.IsNullOrEmpty(lang)) return lang;
        var device = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Languages.ContainsKey(device) ? device : "en";
    }

    public static bool IsWindows() => DeviceInfo.Platform == DevicePlatform.WinUI;

    public static string GetResourceString(string name)
    {
        var assembly = typeof(AppUtil).Assembly;
        // Matches by name suffix and reads the first embedded resource whose full name ends with
        // name. Returns null when none does.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name));
        if (resource == null) return null;
        using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Strips tags and &amp;nbsp; before testing, so "&lt;p&gt;&amp;nbsp;&lt;/p&gt;" counts as
    /// empty, and so does null.
    /// </summary>
    public static bool IsEmptyText(string text) => string.IsNullOrWhiteSpace(Regex.Replace(text ?? "", "<[^>]*>|&nbsp;", ""));

    public static bool IsValidEmail(string text) => Regex.IsMatch(text ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>
    /// Parses with the current culture's separators and allows a sign, thousands separators and a
    /// decimal point. Null gives false.
    /// </summary>
    public static bool IsValidNumeric(string text) => double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out _);

    /// <summary>
    /// Requires an optional +, a digit, then at least five digits, spaces, parentheses, slashes or
    /// hyphens. "+31 20 123" passes; "12345" fails with only four characters after the first digit.
    /// </summary>
    public static bool IsValidPhoneNumber(string text) => Regex.IsMatch(text ?? "", @"^\+?[0-9][0-9 ()/-]{5,}$");

    public static async Task DoWithRetryAsync(Task task, TimeSpan? delay = null, int retries = 3)
    {
        // The when filter lets the exception through on the last attempt. With the defaults there
        // are at most two one-second waits, and with retries of 1 or less the first failure
        // escapes.
        for (int attempt = 1; ; attempt++)
        {
            try { await task; return; }
            catch when (attempt < retries) { await Task.Delay(delay ?? TimeSpan.FromSeconds(1)); }
        }
    }

    /// <summary>
    /// Gives a short age label: minutes under an hour (never below 0m), hours under a day, days
    /// under a week, otherwise day and month. ToUniversalTime treats an Unspecified date as local.
    /// For example, 90 minutes ago gives "1h" and 3 days ago gives "3d".
    /// </summary>
    public static string getTimeValue(DateTime date)
    {
        var ago = DateTime.UtcNow - date.ToUniversalTime();
        if (ago.TotalHours < 1) return Math.Max(0, (int)ago.TotalMinutes) + "m";
        if (ago.TotalDays < 1) return (int)ago.TotalHours + "h";
        if (ago.TotalDays < 7) return (int)ago.TotalDays + "d";
        return date.ToLocalTime().ToString("d MMM");
    }

    /// <summary>
    /// Shows time until start. A day or more gives weekday and time in the given language's
    /// culture, an hour or more gives hours and minutes, and anything less gives minutes rounded
    /// up, floored at 0. So 1.5 hours gives "1h 30m", 30 seconds gives "1 min" and a past start
    /// gives "0 min".
    /// </summary>
    public static string FormatTimeSpan(DateTimeOffset start, string language)
    {
        var until = start - DateTimeOffset.UtcNow;
        if (until.TotalDays >= 1) return start.ToLocalTime().ToString("ddd HH:mm", CultureInfo.GetCultureInfo(language ?? Locale()));
        if (until.TotalHours >= 1) return $"{(int)until.TotalHours}h {until.Minutes}m";
        return $"{Math.Max(0, (int)Math.Ceiling(until.TotalMinutes))} min";
    }

    /// <summary>
    /// A single day shows one date. Within one month only the start's day number ("%d") comes
    /// before the full end date, within one year the start's month is added, and across years both
    /// dates are shown in full.
    /// </summary>
    public static string FormattedEventDate(DateTime start, DateTime end)
    {
        if (start.Date == end.Date) return start.ToString("d MMM yyyy");
        return (start.Year != end.Year ? start.ToString("d MMM yyyy") : start.Month != end.Month ? start.ToString("d MMM") : start.ToString("%d"))
            + " - " + end.ToString("d MMM yyyy");
    }

    /// <summary>
    /// MAUI color channels run from 0 to 1, so this summed difference runs from 0 to 3. A bubble
    /// color closer than 0.3 to the bar color is replaced by red.
    /// </summary>
    public static Color GetBubbleColor(Color navBarColor)
    {
        var bubble = Configuration.BUBBLE_COLOR;
        if (navBarColor == null) return bubble;
        var distance = Math.Abs(navBarColor.Red - bubble.Red) + Math.Abs(navBarColor.Green - bubble.Green) + Math.Abs(navBarColor.Blue - bubble.Blue);
        return distance < 0.3 ? Colors.Red : bubble;
    }

    public static Border GetEntryBaseLayout(View entry) => new Border
    {
        Stroke = Color.FromArgb("#CECECE"),
        StrokeThickness = 1,
        BackgroundColor = Colors.White,
        Padding = new Thickness(5, 0),
        Content = entry
    };

    /// <summary>
    /// True for a directory or exhibitor, for an item with a hyperlink, or for a description with
    /// visible text once tags are stripped.
    /// </summary>
    public static bool CanOpenPromotionalItem(PromotionalItem item) =>
        item.Is_directory || item.Is_exhibitor || !string.IsNullOrWhiteSpace(item.Hyperlink) || !IsEmptyText(item.Description);

    /// <summary>
    /// Checks in this order: a directory opens the exhibitor list, a link with no visible
    /// description goes straight to the link, and any other openable item opens the detail screen.
    /// An item that matches none of these does nothing.
    /// </summary>
    public static async Task OpenPromotionalItem(PromotionalItem item, Event ev, ExhibitorsResult exhibitorsResult = null)
    {
        if (item.Is_directory)
            await App.PushAsync(new ExhibitorsScreen(ev, item));
        else if (!string.IsNullOrWhiteSpace(item.Hyperlink) && IsEmptyText(item.Description))
            await LinkManager.Instance.NavigateToLink(ev, item.Hyperlink, ev.PrimaryColor, item);
        else if (CanOpenPromotionalItem(item))
            await App.PushAsync(new SponsorDetailScreen(item, ev, exhibitorsResult) { PrimaryColor = ev.PrimaryColor });
    }

    public static async Task OpenPromotionalItem(int id, Event ev)
    {
        var item = await AppSessionUtil.getEvnezaService().GetExhibitorAsync(ev.id, id);
        if (item != null) await OpenPromotionalItem(item, ev);
    }

    /// <summary>
    /// Builds a participant view of the speaker. The whole name goes into Last_name, a missing
    /// photo falls back to no_speaker.png, and the description fills both the plain and the HTML
    /// field.
    /// </summary>
    static EventParticipant SpeakerParticipant(Speaker speaker) => new EventParticipant
    {
        Last_name = speaker.name,
        Linkedin_profile_url = speaker.linkedin_url,
        Image_url = string.IsNullOrEmpty(speaker.photo_url) ? "no_speaker.png" : speaker.photo_url,
        Position = speaker.position,
        Company = speaker.company,
        user_id = speaker.user_id,
        Description = speaker.description,
        HTMLDescription = speaker.description,
        speaker_id = speaker.id,
    };

    /// <summary>
    /// Returns the program item's id only for a speed-date session, and 0 otherwise, including for
    /// a null item.
    /// </summary>
    static int SpeeddateId(EventSchedule programItem) => programItem?.is_speeddate == true ? programItem.id : 0;

    public static ZALRARELContentPage GetSpeakerScreen(Event ev, Speaker speaker, EventSchedule programItem = null) =>
        new ProfileScreen(SpeakerParticipant(speaker), ev, false, SpeeddateId(programItem));

    public static async Task OpenSpeaker(Event ev, Speaker speaker, EventSchedule programItem = null) =>
        await App.PushAsync(GetSpeakerScreen(ev, speaker, programItem));

    public static async Task OpenSpeakerAppointment(Event ev, Speaker speaker, EventSchedule programItem) =>
        await App.PushAsync(new CreateInviteScreen(SpeakerParticipant(speaker), ev, null) { ScheduleContextId = SpeeddateId(programItem) });
}
