/*
 * Holds the SQLite row form of a program session, flattened from the bindable EventSchedule. The
 * constructor from EventSchedule turns the two local times into invariant strings in
 * EventModel.DATETIME_FORMAT_WITH_TZ, the speaker, assignee, category and implied lists into JSON
 * text, and a missing order into 0. The EventSchedule constructor that takes this model reverses
 * those steps, so the format and the JSON shapes must stay the same on both sides.
 * UpdateSessionContent changes a subset of fields in memory only; the row has to be written again
 * for the change to reach the database.
 */
using System;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    /// <summary>
    /// One schedule session, keyed by the server's session id.
    /// </summary>
    public class EventScheduleModel
    {
        /// <summary>
        /// The server id is the primary key and there is no separate local key, so the table holds
        /// at most one row per session id.
        /// </summary>
        [SQLite.PrimaryKey]
        public int id { get; set; }

        public bool? mandatory { get; set; }

        public bool? ignore_time { get; set; }

        /// <summary>
        /// Must be non-null before the row is turned back into an EventSchedule, because that
        /// constructor reads it with .Value.
        /// </summary>
        public bool? is_full { get; set; }

        public int round_id { get; set; }

        public string speaker_function { get; set; }

        public bool is_task { get; set; }

        public int event_id { get; set; }

        /// <summary>
        /// Copied as given and not converted, unlike start_local, which keeps its offset inside the
        /// string.
        /// </summary>
        public DateTime start { get; set; }

        public DateTime? end { get; set; }

        /// <summary>
        /// The UTC instants that EventSchedule uses for its countdown, content button and
        /// waiting-room timing.
        /// </summary>
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        /// <summary>
        /// Stored as text so the offset survives; EventSchedule reads it back with ParseExact in
        /// the same format, so any other text makes that parse throw.
        /// </summary>
        public string start_local { get; set; }
        public string end_local { get; set; }

        public string speaker { get; set; }

        public string location { get; set; }

        public int spots_available { get; set; }

        public string speaker_extra { get; set; }

        public string description { get; set; }

        public string full_description { get; set; }

        public bool? is_selected { get; set; }

        /// <summary>
        /// JSON text of a List&lt;Speaker&gt;. A null list is written as the text null, which reads
        /// back as a null list.
        /// </summary>
        public string speakers { get; set; }

        /// <summary>
        /// JSON text of the assignee list; EventSchedule only parses it when the text is not empty.
        /// </summary>
        public string assignees { get; set; }

        public string display_category { get; set; }

        public string display_type { get; set; }

        public string block_color { get; set; }

        public string vote_url { get; set; }
        public int vote_id { get; set; }
        public string vote_label { get; set; }

        public string session_content_description { get; set; }
        public string session_content_button_label { get; set; }
        public string session_content_url { get; set; }
        public string session_content_url_open { get; set; }
        public string session_content_display_type { get; set; }
        /// <summary>
        /// Minutes before start at which the content button can turn on; 0 by default, which allows
        /// the button only once start has passed.
        /// </summary>
        public int session_content_display_time { get; set; }
        /// <summary>
        /// Defaults only apply to rows made with the empty constructor; the constructor from
        /// EventSchedule overwrites both values from the server.
        /// </summary>
        public int session_content_display_time_after { get; set; } = 80640;
        /// <summary>
        /// The waiting room opens only when this is true, however close the session is.
        /// </summary>
        public bool show_waiting_room { get; set; }
        public int waiting_room_display_time { get; set; } = 60;

        public bool? is_selectable { get; set; }

        public string speaker_name { get; set; }

        public string name { get; set; }

        public string speaker_email { get; set; }

        public string speaker_photo_url { get; set; }

        /// <summary>
        /// Never null here, unlike EventSchedule.order, because the constructor turns a missing
        /// value into 0.
        /// </summary>
        public int order { get; set; }

        /// <summary>
        /// 24-hour hour without a leading zero, for example 9:05 or 14:30. It uses the current
        /// culture and the stored start, not start_local, and is a read-only property, so
        /// SQLite-net does not store it.
        /// </summary>
        public string startTime => start.ToString("H:mm");

        public bool rate_enabled { get; set; }
        public double rate_average { get; set; }
        public int rate_mine { get; set; }
        public int rate_count { get; set; }
        public string rate_question { get; set; }
        public bool is_favorite { get; set; }

        /// <summary>
        /// JSON text of the category values that search and filtering use.
        /// </summary>
        public string categories { get; set; }

        public string round_choice_label { get; set; }

        public string recommended_filter { get; set; }

        /// <summary>
        /// JSON text of a list of ints; a null list is saved as the text null.
        /// </summary>
        public string implied { get; set; }

        public string sidestream_url { get; set; }

        /// <summary>
        /// Parameterless constructor that SQLite-net needs to create rows when it reads them back.
        /// </summary>
        public EventScheduleModel()
        {

        }
        /// <summary>
        /// Takes every stored field from the live session except recommended_filter. vote_label is
        /// read through its getter, so a blank label is saved as the localized fallback text.
        /// </summary>
        public EventScheduleModel(EventSchedule RestModel)
        {
            id = RestModel.id;
            mandatory = RestModel.mandatory;
            ignore_time = RestModel.ignore_time;
            is_full = RestModel.is_full;
            speaker_function = RestModel.speaker_function;
            event_id = RestModel.event_id;
            is_task = RestModel.is_task;
            start = RestModel.start;
            start_utc = RestModel.start_utc;
            // Same invariant, offset-keeping format as EventModel, so event and session times
            // parse the same way.
            start_local = RestModel.start_local.ToString(EventModel.DATETIME_FORMAT_WITH_TZ, System.Globalization.CultureInfo.InvariantCulture);
            // end can be null, while end_utc and end_local are always taken as values.
            end = RestModel.end;
            end_utc = RestModel.end_utc;
            end_local = RestModel.end_local.ToString(EventModel.DATETIME_FORMAT_WITH_TZ, System.Globalization.CultureInfo.InvariantCulture);
            speaker = RestModel.speaker;
            location = RestModel.location;
            spots_available = RestModel.spots_available;
            speaker_extra = RestModel.speaker_extra;
            description = RestModel.description;
            full_description = RestModel.full_description;
            is_selected = RestModel.is_selected;
            // Lists are stored as JSON text because the SQLite columns hold scalar values.
            speakers = JsonConvert.SerializeObject(RestModel.speakers);
            assignees = JsonConvert.SerializeObject(RestModel.assignees);
            display_category = RestModel.display_category;
            display_type = RestModel.display_type;
            block_color = RestModel.block_color;
            vote_url = RestModel.vote_url;
            vote_id = RestModel.vote_id;
            vote_label = RestModel.vote_label;

            session_content_button_label = RestModel.session_content_button_label;
            session_content_description = RestModel.session_content_description;
            session_content_display_time = RestModel.session_content_display_time;
            session_content_display_time_after = RestModel.session_content_display_time_after;
            session_content_url = RestModel.session_content_url;
            session_content_url_open = RestModel.session_content_url_open;
            session_content_display_type = RestModel.session_content_display_type;
            sidestream_url = RestModel.sidestream_url;
            show_waiting_room = RestModel.show_waiting_room;
            waiting_room_display_time = RestModel.waiting_room_display_time;

            is_selectable = RestModel.is_selectable;
            speaker_name = RestModel.speaker_name;
            name = RestModel.name;
            speaker_email = RestModel.speaker_email;
            speaker_photo_url = RestModel.speaker_photo_url;
            // A missing order becomes 0, so sessions without an order sort together with order 0.
            order = RestModel.order == null ? 0 : RestModel.order.Value;
            // round_id and round_choice_label are copied as given.
            round_id = RestModel.round_id;
            round_choice_label = RestModel.round_choice_label;

            // The rating totals are snapshots and go stale once the user rates;
            // UpdateSessionContent copies only rate_enabled and rate_question.
            rate_average = RestModel.rate_average;
            rate_count = RestModel.rate_count;
            rate_mine = RestModel.rate_mine;
            rate_enabled = RestModel.rate_enabled;
            rate_question = RestModel.rate_question;
            is_favorite = RestModel.is_favorite;

            // Null categories become the text null; EventSchedule then replaces the null list with
            // an empty one.
            categories = JsonConvert.SerializeObject(RestModel.categories);
            // Null implied becomes the text null, which passes EventSchedule's null check and
            // reads back as a null list.
            implied = JsonConvert.SerializeObject(RestModel.implied);
        }

        /// <summary>
        /// Refreshes only the live content, waiting-room and rating fields of an existing row.
        /// Other fields are left unchanged, including session_content_description and sidestream_url.
        /// </summary>
        public void UpdateSessionContent(EventSchedule copyFrom)
        {
            // Copies the same ten fields as EventSchedule.UpdateSessionContent, so a cached row
            // and an in-memory session agree after the same refresh.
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
    }
}
