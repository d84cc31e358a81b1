/*
 * Event is the bindable in-memory form of an event. Server JSON fills it directly, UpdateFromDb
 * rebuilds it from a stored EventModel row, and CopyData takes the serialized fields from a fresh
 * copy while keeping the app-only state marked [JsonIgnore]. Setters whose changes alter derived
 * values also raise notices for the computed properties that depend on them. Time-based flags
 * change only when a caller invokes TickMinute and TickSecond. The smaller classes are server
 * payload shapes for change summaries and action logs, plus a layout enum and constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using rallavio.data.model;
using rallavio.Models;
using rallavio.Util;

namespace rallavio
{
    // An event or community as the server sends it, plus the app's state around it.
    public class Event : BindableBase
    {
        /// <summary>
        /// Static and not readonly; IsEvent and IsCommunity compare data_type against these values.
        /// </summary>
        static public int EVENT_TYPE = 1;
        static public int COMMUNITY_TYPE = 2;

        public int id { get; set; }
        public int parent_id { get; set; }
        public int data_type { get; set; }
        public string name { get; set; }
        public string language { get; set; }
        public string logo_url { get; set; }
        public string icon_url { get; set; }
        public string welcome_text { get; set; }
        public string map_url { get; set; }
        public string exhibitors_map_url { get; set; }
        public int organizer_id { get; set; }
        public string linkedinGroup { get; set; }

        EventSetting _settings;
        /// <summary>
        /// The two color notices are raised on every assignment, even when SetProperty finds the
        /// same settings object and raises nothing for settings itself.
        /// </summary>
        public EventSetting settings
        {
            get => _settings;
            set
            {
                SetProperty(ref _settings, value);
                OnPropertyChanged(nameof(PrimaryColor));
                OnPropertyChanged(nameof(SecondaryColor));
            }
        }

        public DateTime start { get; set; }
        public DateTime end { get; set; }
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        public DateTimeOffset start_local { get; set; }
        public DateTimeOffset end_local { get; set; }
        public DateTimeOffset join_deadline_utc { get; set; }
        public string event_timezone { get; set; }
        public bool show_in_user_timezone { get; set; }
        public string location_address { get; set; }
        public string location_city { get; set; }
        public string location_name { get; set; }

        public bool hasEnrichments { get; set; }
        public int open_enrichments_count { get; set; }
        public int open_required_enrichments_count { get; set; }
        Dictionary<int, EnrichmentCategory> _enrichment_categories = new Dictionary<int, EnrichmentCategory>();
        /// <summary>
        /// Starts as an empty dictionary, and UpdateFromDb replaces it only when the stored column
        /// is not null.
        /// </summary>
        public Dictionary<int, EnrichmentCategory> Enrichment_Categories { get => _enrichment_categories; set => SetProperty(ref _enrichment_categories, value); }

        public DateTime? qa_activation { get; set; }
        public DateTime? qa_lock { get; set; }
        public List<QuestionCategory> question_categories { get; set; } = new List<QuestionCategory>();
        public QuestionCategory default_question_category { get; set; }
        public bool questions_enable_photo_upload { get; set; }
        public bool questions_enable_video_upload { get; set; }
        public bool questions_enable_photo_download { get; set; }
        public bool questions_enable_video_download { get; set; }
        public float video_file_limit { get; set; }
        public float video_time_limit { get; set; }

        public List<Exhibitor> sponsors { get; set; }
        public List<PromotionalItem> buttons { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that leaves this out keeps sponsors repeated;
        /// show_upcoming_schedule_on_home below works the same way.
        /// </summary>
        public bool repeat_sponsors_on_exhibitors_list { get; set; } = true;
        public List<Event> Subevents { get; set; }
        public List<Form> forms { get; set; }
        public List<string> Permissions { get; set; }
        public List<EventActionLog> ActionLogs { get; set; }

        public bool rate_enabled { get; set; }
        public bool rate_results_visible { get; set; }
        public DateTime? rate_open_date { get; set; }
        public DateTime? rate_close_date { get; set; }

        public bool show_info_on_home { get; set; }
        public bool show_upcoming_schedule_on_home { get; set; } = true;
        public string meetingpoints_description { get; set; }
        public string QR_code { get; set; }
        public bool Allow_Join_From_Parent { get; set; }
        public bool closed { get; set; }
        public bool hasLiveVoting { get; set; }
        public string agenda_type { get; set; }
        public string meeting_link { get; set; }
        public bool networking_enabled { get; set; }
        public string Signup_Url { get; set; }
        public string signup_html { get; set; }
        public bool can_join_or_register { get; set; }
        public bool Preview_Allowed { get; set; }
        /// <summary>
        /// Maps the server's is_full key onto this property name.
        /// </summary>
        [JsonProperty("is_full")]
        public bool IsFull { get; set; }

        int _listing_status;
        public int listing_status { get => _listing_status; set => SetProperty(ref _listing_status, value); }

        bool _joined;
        public bool joined
        {
            get => _joined;
            // can_leave is re-announced only when joined really changes; unregistered below does
            // the same.
            set { if (SetProperty(ref _joined, value)) OnPropertyChanged(nameof(can_leave)); }
        }

        bool _can_join;
        public bool can_join { get => _can_join; set => SetProperty(ref _can_join, value); }

        bool _unregistered;
        public bool unregistered
        {
            get => _unregistered;
            set { if (SetProperty(ref _unregistered, value)) OnPropertyChanged(nameof(can_leave)); }
        }

        /// <summary>
        /// [JsonIgnore] keeps these app-side members out of JSON, and CopyData skips them as well.
        /// </summary>
        [JsonIgnore] public List<EventSchedule> ScheduleItems { get; set; }
        [JsonIgnore] public ResponseCollection<Chat> Chats { get; set; } = new ResponseCollection<Chat>();
        [JsonIgnore] public IList<AskedQuestion> Questions { get; set; }

        List<Meeting> _meetings;
        [JsonIgnore]
        public List<Meeting> Meetings
        {
            get => _meetings;
            // Raises both notices on every assignment without comparing values, since
            // UnconfirmedMeetingsCount is derived from this list.
            set { _meetings = value; OnPropertyChanged(); OnPropertyChanged(nameof(UnconfirmedMeetingsCount)); }
        }

        ResponseCollection<News> _news;
        [JsonIgnore]
        public ResponseCollection<News> News
        {
            get => _news;
            // News and Notifications both feed HasNews, so both setters announce it.
            set { _news = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNews)); }
        }

        List<Notification> _notifications;
        [JsonIgnore]
        public List<Notification> Notifications
        {
            get => _notifications;
            set { _notifications = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNews)); }
        }

        int _unreadChatCount, _unreadQACount, _unreadNotificationCount;
        [JsonIgnore] public int UnreadChatCount { get => _unreadChatCount; set => SetProperty(ref _unreadChatCount, value); }
        [JsonIgnore] public int UnreadQACount { get => _unreadQACount; set => SetProperty(ref _unreadQACount, value); }
        [JsonIgnore] public int UnreadNotificationCount { get => _unreadNotificationCount; set => SetProperty(ref _unreadNotificationCount, value); }
        /// <summary>
        /// Counts the meetings that require action from the current user; a null list gives 0, but
        /// a non-null list needs RootModel.Root.CurrentUser to be set.
        /// </summary>
        [JsonIgnore] public int UnconfirmedMeetingsCount => Meetings?.Count(m => m.requires_action(RootModel.Root.CurrentUser.Id)) ?? 0;
        [JsonIgnore] public bool HasNews => News?.Count > 0 || Notifications?.Count > 0;

        EventSchedule _upcoming, _nextUpcoming;
        [JsonIgnore] public EventSchedule UpcomingScheduleItem { get => _upcoming; set => SetProperty(ref _upcoming, value); }
        [JsonIgnore] public EventSchedule NextUpcomingScheduleItem { get => _nextUpcoming; set => SetProperty(ref _nextUpcoming, value); }

        /// <summary>
        /// A null settings object passes null to parseColor; the setter on settings announces both
        /// colors.
        /// </summary>
        [JsonIgnore] public Color PrimaryColor => ViewUtil.parseColor(settings?.primary_color);
        [JsonIgnore] public Color SecondaryColor => ViewUtil.parseColor(settings?.secondary_color);
        [JsonIgnore] public bool IsEvent => data_type == EVENT_TYPE;
        [JsonIgnore] public bool IsCommunity => data_type == COMMUNITY_TYPE;
        [JsonIgnore] public bool Archived => closed;
        [JsonIgnore] public bool has_map => !string.IsNullOrEmpty(map_url) || !string.IsNullOrEmpty(exhibitors_map_url);
        [JsonIgnore] public bool has_qr_code => !string.IsNullOrEmpty(QR_code);
        [JsonIgnore] public bool can_leave => joined && !unregistered;
        /// <summary>
        /// Lifted comparisons: a null qa_activation makes the first test false, so Q&amp;A stays
        /// off until an activation time exists, while a null qa_lock never locks. With activation
        /// 09:00 UTC, lock null and now 10:00 UTC, the result is true.
        /// </summary>
        [JsonIgnore] public bool QAEnabled => qa_activation <= DateTime.UtcNow && !(qa_lock <= DateTime.UtcNow);
        [JsonIgnore] public bool QADefaultCategoryEnabled => default_question_category?.visibility != QuestionCategory.VISIBILITY_NEVER;
        /// <summary>
        /// A null open date does not block and a null close date never closes, so with rating
        /// enabled and both dates null it is open. These dates are compared with local time, unlike
        /// the UTC check for Q&amp;A.
        /// </summary>
        [JsonIgnore] public bool is_rate_open => rate_enabled && !(rate_open_date > DateTime.Now) && !(rate_close_date <= DateTime.Now);
        /// <summary>
        /// Shown while the welcome text is not empty and no action log says "welcome_read"; a null
        /// log list counts as not read.
        /// </summary>
        [JsonIgnore] public bool ShowWelcomeScreen => !AppUtil.IsEmptyText(welcome_text) && !(ActionLogs?.Any(a => a.Action == "welcome_read") ?? false);
        /// <summary>
        /// Null Permissions gives false; the same applies to CanViewParticipantSchedule.
        /// </summary>
        [JsonIgnore] public bool CanViewHiddenParticipants => Permissions?.Contains("view_hidden_participants") == true;
        [JsonIgnore] public bool CanViewParticipantSchedule => Permissions?.Contains("view_participant_schedule") == true;

        [JsonIgnore]
        public string ShortDateString => start.Date == end.Date
            ? start.ToString("d MMM yyyy", GetCultureInfo())
            : start.ToString("d MMM", GetCultureInfo()) + " - " + end.ToString("d MMM yyyy", GetCultureInfo());

        public Event()
        {
        }

        public Event(EventModel dbModel)
        {
            // Events rebuilt from local rows are marked joined.
            UpdateFromDb(dbModel);
            joined = true;
        }

        /// <summary>
        /// Copies a stored row field by field. Subevents, Enrichment_Categories and Permissions
        /// keep their current values when their column is null, while the other JSON columns are
        /// always deserialized into fresh objects. settings is rebuilt from the flat columns, so
        /// its setter announces both colors.
        /// </summary>
        public void UpdateFromDb(EventModel m)
        {
            id = m.id;
            parent_id = m.parent_id;
            data_type = m.data_type;
            hasEnrichments = m.hasEnrichments;
            qa_activation = m.qa_activation;
            qa_lock = m.qa_lock;
            sponsors = JsonConvert.DeserializeObject<List<Exhibitor>>(m.sponsors);
            buttons = JsonConvert.DeserializeObject<List<PromotionalItem>>(m.buttons);
            if (m.Subevents != null)
            {
                Subevents = JsonConvert.DeserializeObject<List<Event>>(m.Subevents);
            }
            if (m.Enrichment_Categories != null)
            {
                Enrichment_Categories = JsonConvert.DeserializeObject<Dictionary<int, EnrichmentCategory>>(m.Enrichment_Categories);
            }
            if (m.Permissions != null)
            {
                Permissions = JsonConvert.DeserializeObject<List<string>>(m.Permissions);
            }
            open_enrichments_count = m.open_enrichments_count;
            open_required_enrichments_count = m.open_required_enrichments_count;
            QR_code = m.QR_code;
            listing_status = m.listing_status;
            repeat_sponsors_on_exhibitors_list = m.repeat_sponsors_on_exhibitors_list;
            question_categories = JsonConvert.DeserializeObject<List<QuestionCategory>>(m.question_categories);
            default_question_category = JsonConvert.DeserializeObject<QuestionCategory>(m.default_question_category_json);
            questions_enable_photo_upload = m.questions_enable_photo_upload;
            questions_enable_video_upload = m.questions_enable_video_upload;
            questions_enable_photo_download = m.questions_enable_photo_download;
            questions_enable_video_download = m.questions_enable_video_download;
            video_file_limit = m.video_file_limit;
            video_time_limit = m.video_time_limit;
            forms = JsonConvert.DeserializeObject<List<Form>>(m.forms);
            start = m.start;
            end = m.end;
            start_utc = m.start_utc;
            end_utc = m.end_utc;
            var format = CultureInfo.InvariantCulture.DateTimeFormat;
            // Exact parsing with the offset-bearing pattern keeps the event's own offset, and
            // throws when the stored text does not match.
            start_local = DateTimeOffset.ParseExact(m.start_local, EventModel.DATETIME_FORMAT_WITH_TZ, format);
            end_local = DateTimeOffset.ParseExact(m.end_local, EventModel.DATETIME_FORMAT_WITH_TZ, format);
            join_deadline_utc = m.join_deadline_utc;
            show_in_user_timezone = m.show_in_user_timezone;
            event_timezone = m.event_timezone;
            name = m.name;
            icon_url = m.icon_url;
            map_url = m.map_url;
            exhibitors_map_url = m.exhibitors_map_url;
            organizer_id = m.organizer_id;
            linkedinGroup = m.linkedinGroup;
            logo_url = m.logo_url;
            welcome_text = m.welcome_text;
            rate_enabled = m.rate_enabled;
            rate_results_visible = m.rate_results_visible;
            rate_open_date = m.rate_open_date;
            rate_close_date = m.rate_close_date;
            location_address = m.location_address;
            location_city = m.location_city;
            location_name = m.location_name;
            settings = new EventSetting
            {
                header_background = m.header_background,
                description = m.description,
                disable_twitter = m.disable_twitter,
                twitter_template = m.twitter_template,
                url = m.url,
                twitter_url = m.twitter_url,
                facebook_url = m.facebook_url,
                linkedin_url = m.linkedin_url,
                insta_url = m.insta_url,
                youtube_url = m.youtube_url,
                linkedinText = m.linkedinText,
                block_background = m.block_background,
                text_color = m.text_color,
                block_text = m.block_text,
                hashtag = m.hashtag,
                primary_color = m.primary_color,
                secondary_color = m.secondary_color,
                schedule_layout = (ScheduleLayout)m.schedule_layout,
                workshops_label = m.workshops_label,
                enrich_label = m.enrich_label,
                questionaire_label = m.questionaire_label,
                custom_enrich_label = m.custom_enrich_label,
                vote_enrich_label = m.vote_enrich_label,
                exhibitors_label = m.exhibitors_label,
                exhibitors_map_label = m.exhibitors_map_label,
                sponsors_label = m.sponsors_label,
                vote_label = m.vote_label,
                question_category_label = m.question_category_label,
                question_category_intro = m.question_category_intro,
                question_category_subscription_title = m.question_category_subscription_title,
                default_question_explainer = m.default_question_explainer,
                background_color = m.background_color,
                vote_url = m.vote_url,
                workshop_selection = m.workshop_selection,
                disable_meetings = m.disable_meetings,
                disable_schedule = m.disable_schedule,
                disable_participants_list = m.disable_participants_list,
                show_speakers_list = m.show_speakers_list,
                workshop_participants_list = m.workshop_participants_list
            };
            show_info_on_home = m.show_info_on_home;
            show_upcoming_schedule_on_home = m.show_upcoming_schedule_on_home;
            language = m.language;
            meetingpoints_description = m.meetingpoints_description;
            Allow_Join_From_Parent = m.Allow_Join_From_Parent;
            closed = m.closed;
            hasLiveVoting = m.hasLiveVoting;
            meeting_link = m.meeting_link;
            agenda_type = m.agenda_type;
        }

        public void CopyData(Event ev)
        {
            // Uses reflection over every writable public property not marked [JsonIgnore], so the
            // values the server sends are replaced and local state such as Chats or Meetings
            // stays. References are copied as they are, and each value goes through its setter, so
            // change notices fire.
            foreach (var p in typeof(Event).GetProperties().Where(p => p.CanWrite && !p.IsDefined(typeof(JsonIgnoreAttribute), true)))
            {
                p.SetValue(this, p.GetValue(ev));
            }
        }

        public string GetLocalizedString(string key)
        {
            // Uses the event's language, or the app locale when language is null.
            return LocalizationController.Localize(key, "", language ?? AppUtil.Locale());
        }

        public CultureInfo GetCultureInfo()
        {
            // Throws for a culture name the platform does not know.
            return CultureInfo.GetCultureInfo(language ?? AppUtil.Locale());
        }

        public string EnrichmentCategoryLabel(int category)
        {
            // A non-blank label on the event's own category wins. Otherwise the label comes from
            // settings for the vote, questionnaire or custom category, and from enrich_label for
            // any other; that fallback needs settings to be set.
            if (Enrichment_Categories != null && Enrichment_Categories.TryGetValue(category, out var c) && !string.IsNullOrWhiteSpace(c.Label))
            {
                return c.Label;
            }
            return category == EnrichmentCategory.VOTE ? settings.vote_enrich_label
                : category == EnrichmentCategory.QUESTIONAIRE ? settings.questionaire_label
                : category == EnrichmentCategory.CUSTOM ? settings.custom_enrich_label
                : settings.enrich_label;
        }

        public EnrichmentCategory GetEnrichmentCategoryOrDefault(int category)
        {
            if (Enrichment_Categories != null && Enrichment_Categories.TryGetValue(category, out var c))
            {
                return c;
            }
            // A missing category is built on the fly and not added to Enrichment_Categories.
            return new EnrichmentCategory { Category = category, Label = EnrichmentCategoryLabel(category) };
        }

        public bool IsAgendaItem()
        {
            return !string.IsNullOrEmpty(agenda_type);
        }

        public bool IsUserOnSameOffset()
        {
            // Compares the device's offset at the event's start instant with the offset stored
            // with the event; with both at +02:00 the result is true.
            return start_local.ToLocalTime().Offset == start_local.Offset;
        }

        public void UpdateUpcomingItem()
        {
            var now = DateTimeOffset.UtcNow;
            // Keeps items that are not selectable or that the user selected, and whose effective
            // end lies in the future. The effective end is end_utc when it is later than
            // start_utc, otherwise start_utc. Of those, it keeps the two with the earliest start.
            // With one item already past and two more starting at 10:00 and 11:00, the 10:00 item
            // is upcoming and the 11:00 item is next.
            var upcoming = ScheduleItems?
                .Where(s => (s.is_selectable != true || s.is_selected == true) && (s.end_utc > s.start_utc ? s.end_utc : s.start_utc) > now)
                .OrderBy(s => s.start_utc).Take(2).ToList();
            // A null ScheduleItems list or no match leaves both items null.
            UpcomingScheduleItem = upcoming?.FirstOrDefault();
            NextUpcomingScheduleItem = upcoming?.Skip(1).FirstOrDefault();
        }

        public void TickSecond()
        {
            // Only the two items on show get the per-second tick.
            UpcomingScheduleItem?.TickSecond();
            NextUpcomingScheduleItem?.TickSecond();
        }

        public void TickMinute()
        {
            UpdateUpcomingItem();
            // QAEnabled and is_rate_open depend on the clock and have no setter, so they are
            // announced here once a minute.
            OnPropertyChanged(nameof(QAEnabled));
            OnPropertyChanged(nameof(is_rate_open));
        }
    }

    /// <summary>
    /// Per-event change times from an update summary, one for each kind of data that the background
    /// updater refreshes.
    /// </summary>
    public class EventUpdateInfo
    {
        public int Id { get; set; }
        public DateTime? Date_Updated { get; set; }
        public DateTime? Schedule_Updated { get; set; }
        public DateTime? Meeting_Locations_Updated { get; set; }
        public DateTime? News_Updated { get; set; }
        public DateTime? Questions_Updated { get; set; }
        public DateTime? Sponsors_Updated { get; set; }
        public DateTime? Meetings_Updated { get; set; }
        public DateTime? Participants_Updated { get; set; }
    }

    public class EventActionLog
    {
        public string Action { get; set; }
        public DateTime Date_Updated { get; set; }
        public int Object_Id { get; set; }
        public int Event_Id { get; set; }
    }

    /// <summary>
    /// Payload of the update check: per-event change times, chat and event list times and new
    /// notifications.
    /// </summary>
    public class Updates
    {
        public List<EventUpdateInfo> Events { get; set; }
        public DateTime? Chat_Updated { get; set; }
        public DateTime? Events_Updated { get; set; }
        public List<Notification> Notifications { get; set; }
    }

    public enum ScheduleLayout { Grid, List }

    public static class Setting
    {
        /// <summary>
        /// Values that the workshop_participants_list setting can take.
        /// </summary>
        public static class WorkshopParticipantsList
        {
            public const int AllVisibleNoConfirm = 1;
            public const int AllVisibleOnlyofSelected = 2;
        }
    }
}
