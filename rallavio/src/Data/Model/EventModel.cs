/*
 * Stores one event as a single flat row for a SQLite table marked with sqlite-net attributes,
 * built from the REST event object. The parameterless constructor gives the table mapper an empty
 * instance to fill. The other constructor copies values out of the REST object. Nested collections
 * such as sponsors, buttons, forms and question categories are kept as JSON text written by
 * Newtonsoft.Json, so code that reads them must deserialize them first. Values under the REST
 * object's settings member, such as colours, labels and feature switches, are flattened into
 * top-level columns.
 */
using System;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventModel
    {
        /// <summary>
        /// The key is the server's event id, not a local counter, so each event id can fill at most
        /// one row.
        /// </summary>
        [SQLite.PrimaryKey]
        public int id { get; set; }

        public int parent_id { get; set; }

        public int data_type { get; set; }

        public bool hasEnrichments { get; set; }

        public DateTime? qa_activation { get; set; }

        public DateTime? qa_lock { get; set; }

        /// <summary>
        /// Holds JSON text rather than objects, so readers must deserialize it before use.
        /// </summary>
        public string sponsors { get; set; }

        /// <summary>
        /// The 1000 initializer is only the starting value of a new instance. The REST constructor
        /// always replaces it with the server's value.
        /// </summary>
        public float video_file_limit { get; set; } = 1000;

        public int event_settings;
        /// <summary>
        /// Starts as true, so an instance made with the parameterless constructor repeats sponsors
        /// until told otherwise. The REST constructor always assigns it.
        /// </summary>
        private bool _repeat_sponsors_on_exhibitors_list = true;

        public bool repeat_sponsors_on_exhibitors_list
        {
            set => _repeat_sponsors_on_exhibitors_list = value;
            get => _repeat_sponsors_on_exhibitors_list;
        }

        public string buttons { get; set; }

        /// <summary>
        /// Can stay null rather than holding JSON text, because the constructor only serializes it
        /// when the REST value is present. Enrichment_Categories and Permissions follow the same
        /// rule.
        /// </summary>
        public string Subevents { get; set; }

        public string Enrichment_Categories { get; set; }

        /// <summary>
        /// Holds the serialized form of the REST member default_question_category, stored under a
        /// different name than its source.
        /// </summary>
        public string default_question_category_json { get; set; }

        public string question_categories { get; set; }

        public string Permissions { get; set; }

        public string forms { get; set; }

        public DateTime start { get; set; }

        public DateTime end { get; set; }

        /// <summary>
        /// start and end keep the REST DateTime values as given, while start_utc and end_utc keep
        /// DateTimeOffset values that carry their offset with them.
        /// </summary>
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        /// <summary>
        /// Stored as formatted text that includes the offset, so the event-local wall-clock time
        /// and its offset stay together in one column.
        /// </summary>
        public string start_local { get; set; }
        public string end_local { get; set; }
        /// <summary>
        /// Format used for start_local and end_local. The zzz specifier writes the offset as sign,
        /// hours, colon and minutes, so a local start of 09:30 two hours ahead of UTC ends in
        /// T09:30:00+02:00. It is static, so all instances share it and it is not a per-row value.
        /// </summary>
        public static string DATETIME_FORMAT_WITH_TZ = "yyyy-MM-ddTHH:mm:sszzz";

        public DateTimeOffset join_deadline_utc { get; set; }

        public bool show_in_user_timezone { get; set; }

        public string event_timezone { get; set; }

        public string name { get; set; }

        public string welcome_text { get; set; }

        public string icon_url { get; set; }

        public string map_url { get; set; }

        public string exhibitors_map_url { get; set; }

        public int organizer_id { get; set; }

        public string linkedinGroup { get; set; }

        public string logo_url { get; set; }

        public string header_background { get; set; }

        public string description { get; set; }

        public bool disable_twitter { get; set; }

        public string twitter_template { get; set; }

        public string url { get; set; }

        public string twitter_url { get; set; }

        public string facebook_url { get; set; }

        public string linkedin_url { get; set; }

        public string youtube_url { get; set; }

        public string insta_url { get; set; }

        public string linkedinText { get; set; }

        public string block_background { get; set; }

        public string text_color { get; set; }

        public string block_text { get; set; }

        public string hashtag { get; set; }

        public string primary_color { get; set; }

        public string secondary_color { get; set; }

        /// <summary>
        /// Kept as an int; the constructor casts the settings value to int, so the column holds its
        /// numeric value.
        /// </summary>
        public int schedule_layout { get; set; }

        public string workshops_label { get; set; }

        public string vote_label { get; set; }

        public string enrich_label { get; set; }

        public string vote_enrich_label { get; set; }

        public string custom_enrich_label { get; set; }

        public string questionaire_label { get; set; }

        public string exhibitors_label { get; set; }

        public string exhibitors_map_label { get; set; }

        public string sponsors_label { get; set; }

        public string question_category_label { get; set; }
        public string question_category_intro { get; set; }
        public string question_category_subscription_title { get; set; }
        public string default_question_explainer { get; set; }

        public bool questions_enable_photo_upload { get; set; }
        public bool questions_enable_video_upload { get; set; }
        public bool questions_enable_photo_download { get; set; }
        public bool questions_enable_video_download { get; set; }
        public float video_time_limit { get; set; }

        public string background_color { get; set; }

        public string vote_url { get; set; }

        public bool workshop_selection { get; set; }

        public bool disable_meetings { get; set; }

        public bool disable_schedule { get; set; }

        public bool disable_participants_list { get; set; }

        public bool show_info_on_home { get; set; }

        public int show_speakers_list { get; set; }

        public int workshop_participants_list { get; set; }

        /// <summary>
        /// Starts as true, like _repeat_sponsors_on_exhibitors_list. The REST constructor always
        /// replaces it with the REST object's value.
        /// </summary>
        private bool _show_upcoming_schedule_on_home = true;
        public bool show_upcoming_schedule_on_home
        {
            get
            {
                return _show_upcoming_schedule_on_home;
            }
            set
            {
                _show_upcoming_schedule_on_home = value;
            }
        }

        public string meetingpoints_description { get; set; }

        public bool rate_enabled { get; set; }

        public bool rate_results_visible { get; set; }

        public DateTime? rate_open_date { get; set; }

        public DateTime? rate_close_date { get; set; }

        public bool Allow_Join_From_Parent { get; set; }

        public int open_enrichments_count { get; set; }

        public int open_required_enrichments_count { get; set; }

        public int listing_status { get; set; }

        public string QR_code { get; set; }
        public string language { get; set; }

        public string location_address { get; set; }
        public string location_city { get; set; }
        public string location_name { get; set; }

        public bool closed { get; set; }

        public bool hasLiveVoting { get; set; }

        public string agenda_type { get; set; }

        public string meeting_link { get; set; }

        public EventModel()
        {

        }
        /// <summary>
        /// Copies the REST event into the flat shape. Collection-like members are turned into JSON
        /// text at this moment, so later changes to them on the REST object do not reach this
        /// instance.
        /// </summary>
        public EventModel(Event restEvent)
        {
            id = restEvent.id;
            parent_id = restEvent.parent_id;
            data_type = restEvent.data_type;

            hasEnrichments = restEvent.hasEnrichments;
            qa_activation = restEvent.qa_activation;
            qa_lock = restEvent.qa_lock;

            sponsors = JsonConvert.SerializeObject(restEvent.sponsors);
            buttons = JsonConvert.SerializeObject(restEvent.buttons);
            // Only Subevents, Enrichment_Categories and Permissions are guarded. Sponsors,
            // buttons, question_categories, default_question_category and forms are serialized
            // even when null, and Newtonsoft.Json then writes the text "null" instead of leaving
            // the column null.
            if (restEvent.Subevents != null)
            {
                Subevents = JsonConvert.SerializeObject(restEvent.Subevents);
            }

            if (restEvent.Enrichment_Categories != null)
            {
                Enrichment_Categories = JsonConvert.SerializeObject(restEvent.Enrichment_Categories);
            }

            if (restEvent.Permissions != null)
            {
                Permissions = JsonConvert.SerializeObject(restEvent.Permissions);
            }

            open_enrichments_count = restEvent.open_enrichments_count;
            open_required_enrichments_count = restEvent.open_required_enrichments_count;
            QR_code = restEvent.QR_code;
            listing_status = restEvent.listing_status;


            repeat_sponsors_on_exhibitors_list = restEvent.repeat_sponsors_on_exhibitors_list;
            question_categories = JsonConvert.SerializeObject(restEvent.question_categories);
            default_question_category_json = JsonConvert.SerializeObject(restEvent.default_question_category);

            questions_enable_photo_upload = restEvent.questions_enable_photo_upload;
            questions_enable_video_upload = restEvent.questions_enable_video_upload;
            questions_enable_photo_download = restEvent.questions_enable_photo_download;
            questions_enable_video_download = restEvent.questions_enable_video_download;

            video_file_limit = restEvent.video_file_limit;
            video_time_limit = restEvent.video_time_limit;
            forms = JsonConvert.SerializeObject(restEvent.forms);
            start = restEvent.start;
            end = restEvent.end;
            start_utc = restEvent.start_utc;
            end_utc = restEvent.end_utc;
            // The format turns the REST start_local into text with its offset. InvariantCulture
            // keeps the ':' separators and the digits the same whatever culture the device uses.
            start_local = restEvent.start_local.ToString(DATETIME_FORMAT_WITH_TZ, System.Globalization.CultureInfo.InvariantCulture);
            end_local = restEvent.end_local.ToString(DATETIME_FORMAT_WITH_TZ, System.Globalization.CultureInfo.InvariantCulture);
            join_deadline_utc = restEvent.join_deadline_utc;
            show_in_user_timezone = restEvent.show_in_user_timezone;
            event_timezone = restEvent.event_timezone;
            name = restEvent.name;
            icon_url = restEvent.icon_url;
            map_url = restEvent.map_url;
            exhibitors_map_url = restEvent.exhibitors_map_url;
            organizer_id = restEvent.organizer_id;
            linkedinGroup = restEvent.linkedinGroup;
            logo_url = restEvent.logo_url;
            welcome_text = restEvent.welcome_text;
            rate_enabled = restEvent.rate_enabled;
            rate_results_visible = restEvent.rate_results_visible;
            rate_open_date = restEvent.rate_open_date;
            rate_close_date = restEvent.rate_close_date;
            location_address = restEvent.location_address;
            location_city = restEvent.location_city;
            location_name = restEvent.location_name;
            //settings
            header_background = restEvent.settings.header_background;
            // From here the values come from restEvent.settings, so that member must be non-null
            // when this constructor runs.
            description = restEvent.settings.description;
            disable_twitter = restEvent.settings.disable_twitter;
            twitter_template = restEvent.settings.twitter_template;
            url = restEvent.settings.url;
            twitter_url = restEvent.settings.twitter_url;
            facebook_url = restEvent.settings.facebook_url;
            linkedin_url = restEvent.settings.linkedin_url;
            insta_url = restEvent.settings.insta_url;
            youtube_url = restEvent.settings.youtube_url;
            linkedinText = restEvent.settings.linkedinText;
            block_background = restEvent.settings.block_background;
            text_color = restEvent.settings.text_color;
            block_text = restEvent.settings.block_text;
            hashtag = restEvent.settings.hashtag;
            primary_color = restEvent.settings.primary_color;
            secondary_color = restEvent.settings.secondary_color;
            // The cast stores the settings value as its integer, matching the int column.
            schedule_layout = (int)restEvent.settings.schedule_layout;

            workshops_label = restEvent.settings.workshops_label;
            // These labels are read from the settings' underscore-named members, while
            // workshops_label above and the question category labels below use the plain names.
            enrich_label = restEvent.settings._enrich_label;
            questionaire_label = restEvent.settings._questionaire_label;
            custom_enrich_label = restEvent.settings._custom_enrich_label;
            vote_enrich_label = restEvent.settings._vote_enrich_label;
            exhibitors_label = restEvent.settings._exhibitors_label;
            exhibitors_map_label = restEvent.settings._exhibitors_map_label;
            sponsors_label = restEvent.settings._sponsors_label;
            vote_label = restEvent.settings._vote_label;

            question_category_label = restEvent.settings.question_category_label;
            question_category_intro = restEvent.settings.question_category_intro;
            question_category_subscription_title = restEvent.settings.question_category_subscription_title;
            default_question_explainer = restEvent.settings.default_question_explainer;

            background_color = restEvent.settings.background_color;

            vote_url = restEvent.settings.vote_url;
            workshop_selection = restEvent.settings.workshop_selection;
            disable_meetings = restEvent.settings.disable_meetings;
            disable_schedule = restEvent.settings.disable_schedule;
            disable_participants_list = restEvent.settings.disable_participants_list;
            show_speakers_list = restEvent.settings.show_speakers_list;
            workshop_participants_list = restEvent.settings.workshop_participants_list;
            // show_info_on_home and show_upcoming_schedule_on_home come from restEvent itself, not
            // from settings, even though they sit among the settings copies.
            show_info_on_home = restEvent.show_info_on_home;
            show_upcoming_schedule_on_home = restEvent.show_upcoming_schedule_on_home;
            language = restEvent.language;
            meetingpoints_description = restEvent.meetingpoints_description;
            Allow_Join_From_Parent = restEvent.Allow_Join_From_Parent;
            closed = restEvent.closed;
            hasLiveVoting = restEvent.hasLiveVoting;

            meeting_link = restEvent.meeting_link;
            agenda_type = restEvent.agenda_type;
        }
    }
}
