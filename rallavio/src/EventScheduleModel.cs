/*
 * Defines a program session whose properties drive the schedule UI, plus the response shapes for
 * schedule lists, categories, ratings and selections. A session either comes straight from server
 * data or is rebuilt from a cached EventScheduleModel, which stores lists as JSON and local times
 * as strings. While a screen shows it, TickSecond runs each second: it raises the countdown change
 * and calls UpdateButtonStatus, which works out whether the content button and the waiting room
 * are available now and raises change events only when either flag flips. MatchesToken serves text
 * search by checking the session, then its speakers, then its categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallavio.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace rallavio
{
    /// <summary>
    /// Program session. Timing fields are in minutes and drive the session-content button and the
    /// waiting room.
    /// </summary>
    public class EventSchedule : BindableBase
    {
        public bool? mandatory { get; set; }
        public bool? ignore_time { get; set; }
        public bool is_task { get; set; }

        private bool? _is_full;
        /// <summary>
        /// Raises a change notification on every set, even when the value does not change.
        /// </summary>
        public bool? is_full {
            get
            {
                return _is_full;
            }
            set
            {
                this._is_full = value;
                OnPropertyChanged(nameof(is_full));
            }
        }
        public int id { get; set; }
        public string speaker_function { get; set; }
        public DateTime start { get; set; }
        public DateTime? end { get; set; }
        /// <summary>
        /// The UTC instants that timeToStart, UpdateButtonStatus and the waiting room use; start
        /// and end are plain DateTime values used by Overlaps.
        /// </summary>
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        /// <summary>
        /// Keeps the event's own offset, which IsUserOnSameOffset compares with the device's
        /// offset.
        /// </summary>
        public DateTimeOffset start_local { get; set; }
        public DateTimeOffset end_local { get; set; }
        public int event_id { get; set; }
        public int round_id { get; set; }
        /// <summary>
        /// Defaults to 525600 + 1440 minutes, which is 365 days plus one day after start.
        /// </summary>
        public int session_content_display_time_after { get; set; } = 525600 + 24 * 60;
        /// <summary>
        /// Minutes before start at which the waiting room opens: 960 minutes.
        /// </summary>
        public int waiting_room_display_time { get; set; } = 16 * 60; // 16h

        /// <summary>
        /// Negative once the session has started.
        /// </summary>
        public TimeSpan timeToStart {
            get { 
                // Recomputed on every read. Example: start_utc 10:00Z at 09:58:30Z gives 00:01:30,
                // and at 10:00:30Z gives -00:00:30.
                return start_utc - DateTime.UtcNow;
            }
        }

        public string speaker { get; set; }
        public string location { get; set; }
        public int spots_available { get; set; }
        public string speaker_extra { get; set; }
        public string description { get; set; }
        public string full_description { get; set; }

        private bool? _is_selected;
        /// <summary>
        /// Like is_full, notifies on every assignment, including the one in the cached-row
        /// constructor.
        /// </summary>
        public bool? is_selected { 
            get {
                return _is_selected;
            }
            set {
                _is_selected = value;
                OnPropertyChanged(nameof(is_selected));
            } 
        }

        public List<Speaker> speakers { get; set; }
        public List<Assignee> assignees { get; set; }

        public string display_category { get; set; }
        public string display_type { get; set; }
        /// <summary>
        /// Exact, case-sensitive comparison; a null or differently cased display_type gives false.
        /// </summary>
        public bool is_speeddate { get { return display_type == "speeddate"; } }
        public string block_color { get; set; }

        public string vote_url { get; set; }
        public int vote_id { get; set; }

        public string vote_label {
            get { 
                // A blank or whitespace label is replaced on each read by the localized label.vote
                // text, so callers never see a blank value. The stored field keeps what was set.
                return string.IsNullOrWhiteSpace(_vote_label)
                    ? MessageUtil.getValue("label.vote")
                    : _vote_label;
            }
            set { _vote_label = value; }
        }
        private string _vote_label;

        public string session_content_description { get; set; }
        public string session_content_button_label { get; set; }

        private string _session_content_url;
        public string session_content_url { 
            get {
                return _session_content_url;
            } 
            set {
                // UpdateButtonStatus requires a non-blank URL, so a URL copied in here can turn
                // the button on at the next tick.
                SetProperty(ref _session_content_url, value, nameof(session_content_url));
            }
        }
        public string session_content_url_open { get; set; }
        public string session_content_display_type { get; set; }
        /// <summary>
        /// Minutes before start_utc, compared with a strict less-than in UpdateButtonStatus.
        /// </summary>
        public int session_content_display_time { get; set; }
        public string sidestream_url { get; set; }
        public bool show_waiting_room { get; set; }
        /// <summary>
        /// UpdateButtonStatus overwrites this on every call, so a value set from outside lasts only
        /// until the next tick.
        /// </summary>
        public bool waiting_room_open { get; set; }
        public string round_choice_label { get; set; }
        public bool? is_selectable { get; set; }
        public string speaker_name { get; set; }
        public string name { get; set; }
        public string speaker_email { get; set; }
        public string speaker_photo_url { get; set; }
        /// <summary>
        /// Nullable here; the cached row stores a missing order as 0, so a rebuilt session always
        /// has a value.
        /// </summary>
        public int? order { get; set; }

        //Ratings
        public bool rate_enabled { get; set; }
        public double rate_average { get; set; }
        public int rate_mine { get; set; }
        public int rate_count { get; set; }
        public string rate_question { get; set; }

        public bool is_favorite
        {
            get => _is_favorite;
            // Set through SetBoolProperty of the base class, unlike the plain boolean properties.
            set => SetBoolProperty(ref _is_favorite, value, nameof(is_favorite));
        }
        private bool _is_favorite;

        public List<FilterCategoryValues> categories { get; set; }
        public List<int> implied { get; set; }

        /// <summary>
        /// Written by UpdateButtonStatus; any value set elsewhere is replaced on the next call.
        /// </summary>
        public bool enableSessionContentButton { get; set; }
        public string InWaitingRoomCount { get; set; }

        /// <summary>
        /// Example: 9:00 to 10:30 against 10:00 to 11:00 gives 9:00 &gt;= 11:00 false and 10:30
        /// &lt;= 10:00 false, so the sessions overlap.
        /// </summary>
        public bool Overlaps(EventSchedule other)
        {
            // Treats touching sessions as not overlapping, so a session ending at 10:00 and one
            // starting at 10:00 do not clash. If either end is null, the lifted comparison is
            // false, which makes the result true.
            return !(start >= other.end || end <= other.start);
        }

        /// <summary>
        /// True when the device's current offset equals the offset stored with the session's local
        /// start time.
        /// </summary>
        public bool IsUserOnSameOffset()
        {
            // ToLocalTime uses the device's zone rule at the session's own instant, so a
            // daylight-saving change between now and the session counts. Example: a session stored
            // at +02:00 on a device whose zone is +01:00 at that date gives false.
            return start_local.ToLocalTime().Offset == start_local.Offset;
        }

        public EventSchedule()
        {
        }

        /// <summary>
        /// Rebuilds from the cached row. Calling .Value on is_full and is_selected throws if the
        /// cached value is null. The local times must match DATETIME_FORMAT_WITH_TZ, or ParseExact
        /// throws.
        /// </summary>
        public EventSchedule(data.model.EventScheduleModel dbModel)
        {
            id = dbModel.id;
            mandatory = dbModel.mandatory;
            ignore_time = dbModel.ignore_time;
            is_full = dbModel.is_full.Value;
            speaker_function = dbModel.speaker_function;
            start = dbModel.start;
            end = dbModel.end;
            start_utc = dbModel.start_utc;
            end_utc = dbModel.end_utc;
            // Parsing uses the invariant culture, matching how EventScheduleModel formats these
            // strings, so the result does not depend on the device's language.
            var format = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
            start_local = DateTimeOffset.ParseExact(dbModel.start_local, data.model.EventModel.DATETIME_FORMAT_WITH_TZ, format);
            end_local = DateTimeOffset.ParseExact(dbModel.end_local, data.model.EventModel.DATETIME_FORMAT_WITH_TZ, format);
            is_task = dbModel.is_task;
            event_id = dbModel.event_id;
            speaker = dbModel.speaker;
            location = dbModel.location;
            spots_available = dbModel.spots_available;
            speaker_extra = dbModel.speaker_extra;
            description = dbModel.description;
            full_description = dbModel.full_description;
            is_selected = dbModel.is_selected.Value;
            // speakers is not guarded, so HasNoDetail, HasSpeakerId and MatchesToken assume the
            // cached text yields a list.
            speakers = JsonConvert.DeserializeObject<List<Speaker>>(dbModel.speakers);

            // Skips only a null or empty string. Text saved from a null list is the word null,
            // which reads back as a null list that HasNoDetail treats as empty.
            if (!string.IsNullOrEmpty(dbModel.assignees))
            {
                assignees = JsonConvert.DeserializeObject<List<Assignee>>(dbModel.assignees);
            }

            // Same guard as for assignees; the check after it catches the null that the text null
            // produces.
            if (!String.IsNullOrEmpty(dbModel.categories))
            {
                categories = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(dbModel.categories);
            }
            // Always leaves categories non-null, so MatchesToken can iterate it without a check.
            if (categories == null)
            {
                categories = new List<FilterCategoryValues>();
            }
            
            display_category = dbModel.display_category;
            display_type = dbModel.display_type;
            block_color = dbModel.block_color;
            vote_url = dbModel.vote_url;
            vote_id = dbModel.vote_id;
            vote_label = dbModel.vote_label;

            session_content_button_label = dbModel.session_content_button_label;
            session_content_description = dbModel.session_content_description;
            session_content_display_time = dbModel.session_content_display_time;
            session_content_display_time_after = dbModel.session_content_display_time_after;
            session_content_url = dbModel.session_content_url;
            session_content_url_open = dbModel.session_content_url_open;
            session_content_display_type = dbModel.session_content_display_type;

            show_waiting_room = dbModel.show_waiting_room;

            waiting_room_display_time = dbModel.waiting_room_display_time;

            sidestream_url = dbModel.sidestream_url;
            is_selectable = dbModel.is_selectable;
            speaker_name = dbModel.speaker_name;
            name = dbModel.name;
            speaker_email = dbModel.speaker_email;
            speaker_photo_url = dbModel.speaker_photo_url;
            order = dbModel.order;
            round_id = dbModel.round_id;
            round_choice_label = dbModel.round_choice_label;
            rate_average = dbModel.rate_average;
            rate_count = dbModel.rate_count;
            rate_mine = dbModel.rate_mine;
            rate_enabled = dbModel.rate_enabled;
            rate_question = dbModel.rate_question;
            is_favorite = dbModel.is_favorite;
            // implied is left null when the column is null, and callers have to allow for that.
            if (dbModel.implied != null)
            {
                implied = JsonConvert.DeserializeObject<List<Int32>>(dbModel.implied);
            }
        }

        /// <summary>
        /// Copies only content, waiting-room and rating settings from a fresher instance. Identity,
        /// times and selection state are kept.
        /// </summary>
        public void UpdateSessionContent(EventSchedule copyFrom)
        {
            // Among the copied fields, only session_content_url raises a change here; the button
            // and waiting-room flags follow at the next UpdateButtonStatus.
            session_content_url = copyFrom.session_content_url;
            session_content_url_open = copyFrom.session_content_url_open;
            waiting_room_display_time = copyFrom.waiting_room_display_time;
            show_waiting_room = copyFrom.show_waiting_room;
            session_content_display_time = copyFrom.session_content_display_time;
            session_content_display_time_after = copyFrom.session_content_display_time_after;
            session_content_display_type = copyFrom.session_content_display_type;
            session_content_button_label = copyFrom.session_content_button_label;
            rate_enabled = copyFrom.rate_enabled;
            rate_question = copyFrom.rate_question;
        }

        public bool HasNoDetail
        {
            get
            {
                // True only when all six checks hold. One selectable flag, description, enabled
                // rating, vote URL, speaker or assignee is enough to make it false. A null
                // is_selectable counts as not selectable.
                return (!is_selectable.GetValueOrDefault() && AppUtil.IsEmptyText(description) && !rate_enabled
                        && AppUtil.IsEmptyText(vote_url) && speakers.Count == 0 && (assignees == null || assignees.Count == 0));
            }
        }

        /// <summary>
        /// Called every second so the countdown and button states follow the clock without new
        /// data.
        /// </summary>
        public void TickSecond()
        {
            // The countdown is notified first, then UpdateButtonStatus recomputes both flags from
            // the same clock.
            OnPropertyChanged(nameof(timeToStart));
            OnPropertyChanged(nameof(start_utc));
            UpdateButtonStatus();
        }

        /// <summary>
        /// Raises change events only when a flag actually flips, to avoid rebinding every tick.
        /// </summary>
        public void UpdateButtonStatus()
        {
            bool oldEnableSessionContentButton = enableSessionContentButton;
            // One timestamp serves both checks, so the button and the waiting room are judged at
            // the same instant.
            var timeNow = DateTime.UtcNow;
            // Enabled from session_content_display_time minutes before start until
            // session_content_display_time_after minutes after start. Example: with 10 and 60,
            // from 09:50 to 11:00 for a session at 10:00.
            enableSessionContentButton = !string.IsNullOrWhiteSpace(session_content_button_label)
                                         && !string.IsNullOrWhiteSpace(session_content_url)
                                         && (start_utc - timeNow).TotalMinutes < session_content_display_time
                                         && (timeNow - start_utc).TotalMinutes < session_content_display_time_after;
            if (enableSessionContentButton != oldEnableSessionContentButton)
            {
                OnPropertyChanged(nameof(enableSessionContentButton));
            }

            bool oldWaitingRoomOpen = waiting_room_open;
            // With the default 960 minutes and a 10:00 UTC start, the room opens after 18:00 UTC
            // the day before and closes once end_utc is reached. show_waiting_room false keeps it
            // closed.
            var displayWaitingRoomTimeout = waiting_room_display_time;
            // Open from waiting_room_display_time minutes before start until end_utc.
            waiting_room_open = show_waiting_room
                                        && (start_utc - timeNow).TotalMinutes < displayWaitingRoomTimeout
                                        && end_utc > timeNow;

            if (waiting_room_open != oldWaitingRoomOpen)
            {
                OnPropertyChanged(nameof(waiting_room_open));
            }
        }

        public bool HasSpeakerId(int speakerId)
        {
            // Throws if speakers is null; an empty list gives false.
            return speakers.Exists(obj => obj.id == speakerId);
        }

        public List<Speaker> GetSpeakerSessions(int speakerId) 
        {
            // Returns every speaker entry with that id, in list order, or an empty list when none
            // match.
            return speakers.FindAll(obj => obj.id == speakerId);
        }

        /// <summary>
        /// Matches name, description, speakers, then category options. name and description must
        /// not be null.
        /// </summary>
        public bool MatchesToken(string lowercaseToken)
        {
            // The stored text is lowercased with the current culture and Contains compares
            // ordinally, so the caller has to pass a token that is already lowercased the same
            // way.
            if (name.ToLower().Contains(lowercaseToken) || description.ToLower().Contains(lowercaseToken))
            {
                return true;
            }

            // Returns at the first match, so speakers are checked only when name and description
            // do not match.
            foreach (var speaker in speakers)
            {
                if (speaker.MatchesToken(lowercaseToken))
                {
                    return true;
                }
            }

            // Runs last; categories is never null on a session rebuilt from the cache.
            foreach (var filterOut in categories)
            {
                if (filterOut.MatchesToken(lowercaseToken))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class SpeakerSession
    {
        /// <summary>
        /// Pairs a speaker list with one program item, for example to show one speaker's sessions.
        /// </summary>
        public List<Speaker> speakers { get; set; }
        public EventSchedule programItem { get; set; }
        /// <summary>
        /// One role per line, in speaker order.
        /// </summary>
        public string roles
        {
            get
            {
                if (speakers == null){
                    return "";// is for filter programmes for a speaker without Session!
                }
                // Roles keep speaker order; a null role becomes an empty line, because string.Join
                // writes null elements as empty text. Example: Host and Panelist give
                // "Host\nPanelist".
                IEnumerable<string> roles = speakers.Select(speaker => speaker.role);
                return string.Join("\n", roles);
            }
        }

        public SpeakerSession()
        {
        }
    }

    /// <summary>
    /// A schedule response: the sessions come from the base class, and the category groups and
    /// recommended filter values come with them.
    /// </summary>
    public class EventScheduleResult : ResultResponse<EventSchedule>
    {
        /// <summary>
        /// This is a field, not a property, so it is named Categories.
        /// </summary>
        public List<Category> Categories;
        /// <summary>
        /// A list of filter values here, while the cached row keeps recommended_filter as a string
        /// that its constructor does not set.
        /// </summary>
        public List<FilterCategoryValues> recommended_filter { get; set; }

        public EventScheduleResult()
        {
        }
    }

    /// <summary>
    /// One filter group; order and each option's order set the display order.
    /// </summary>
    public class Category
    {
        public string name { get; set; }
        public string title { get; set; }
        public string subtitle { get; set; }
        public List<CategoryOption> options { get; set; }
        public int order { get; set; }

        public Category()
        {
        }
    }

    /// <summary>
    /// One choice in a category group, with its display color, count and progress value.
    /// </summary>
    public class CategoryOption
    {
        public string color { get; set; }
        public int count { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public double progress { get; set; }
        /// <summary>
        /// Defaults to 0, not null.
        /// </summary>
        public int? order { get; set; } = 0;

        public CategoryOption()
        {
        }
    }

    /// <summary>
    /// Rating totals returned after rating a session, with the same names as the rate fields on
    /// EventSchedule.
    /// </summary>
    public class EventScheduleRateResult
    {
        public int rate_mine { get; set; }
        public int rate_count { get; set; }
        public double rate_average { get; set; }

        public EventScheduleRateResult()
        {
        }
    }

    /// <summary>
    /// Result of selecting a session: deselected lists the ids of sessions that were dropped, and
    /// selected_ids the ids that are now selected.
    /// </summary>
    public class EventScheduleSelectResult
    {
        public bool selected { get; set; }
        public List<int> deselected { get; set; }
        public bool error { get; set; }
        public bool is_full { get; set; }
        public List<int> selected_ids { get; set; }
        public EventSchedule program_item { get; set; }

        public EventScheduleSelectResult()
        {
        }
    }
}
