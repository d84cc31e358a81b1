/*
 * Defines data models for events, exhibitors and participants, built for Newtonsoft.Json and, for
 * PromotionalItem and ExhibitorsData, for the SQLite library. PromotionalItem keeps each list or
 * dictionary in an [Ignore]d property paired with a JSON string property that SQLite stores, and
 * the two setters keep each other in step; Exhibitor reuses that table. Filtering runs through two
 * paths over the same kind of filter dictionary. PromotionalItem.Matches tests tag options, while
 * EventParticipant's MatchesFilter, AtLeastOneOptionMatched and MatchesSingle score extra profile
 * data. EventSetting returns stored labels or falls back to MessageUtil lookups, and
 * BoolIntJsonConverter lets an int setting arrive as a JSON boolean.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SQLite;
using Newtonsoft.Json;
using rallavio.Models;
using rallavio.Util;
using System.Linq;

namespace rallavio
{
    /// <summary>
    /// Derives two flags, listed and subscribable, from visibility, subscribe_policy and
    /// subscribed, using the integer constants declared below.
    /// </summary>
    public class QuestionCategory
    {
        static public int VISIBILITY_NEVER = 0;
        static public int VISIBILITY_ALWAYS = 1;
        static public int VISIBILITY_SUBSCRIBED = 2;

        static public int POLICY_EVERYONE = 1;
        static public int POLICY_MODERATED = 2;
        
        public int id { get; set; }
        public string label { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public bool questions_enable_photo_upload { get; set; }
        public bool questions_enable_video_upload { get; set; }
        public float video_file_limit { get; set; }
        public float video_time_limit { get; set; }
        public bool subscribed { get; set; }
        public bool disable_checkbox { get; set; }
        public int visibility { get; set; }
        public int subscribe_policy { get; set; }

        /// <summary>
        /// True when the user is already subscribed or the category is VISIBILITY_ALWAYS; a
        /// VISIBILITY_SUBSCRIBED or VISIBILITY_NEVER category stays unlisted until subscribed is
        /// set.
        /// </summary>
        public bool listed { get => subscribed || visibility == VISIBILITY_ALWAYS; }
        /// <summary>
        /// True when already subscribed, or when visibility is VISIBILITY_SUBSCRIBED and
        /// subscribe_policy is POLICY_EVERYONE. Example: visibility 2 with policy 2 (moderated) and
        /// subscribed false gives false here and false for listed.
        /// </summary>
        public bool subscribable { get => (visibility == VISIBILITY_SUBSCRIBED && subscribe_policy == POLICY_EVERYONE) || subscribed; }

        public string info_hyperlink { get; set; }
    }

    public class EventsResult : ResultResponse<UserEvent>
    {
    }

    public class EventAddedResponse
    {
        public int Event_id { get; set; }
        /// <summary>
        /// Nullable, so a response without this value can be told apart from an explicit false.
        /// </summary>
        public bool? added { get; set; }
        public string error { get; set; }
        public Event Event { get; set; }
        public Participant participant { get; set; }
    }

    public class EventUnregisteredResponse
    {
        public int Event_id { get; set; }
        public string error { get; set; }
        public bool is_joined { get; set; }
    }

    public class Participant
    {
        public List<User> fuzzy_matches { get; set; }
        public User exact_match { get; set; }
        public string q { get; set; }
    }


    public class ExhibitorsResult: ResultResponse<Exhibitor>
    {
        List<FilterCategoryValues> _recommendedFilters;
        public List<FilterCategoryValues> recommended_filter
        {
            get => _recommendedFilters; 
            // Drops every filter whose options list has Count 0 before storing. A filter whose
            // options are null is kept, because null?.Count == 0 evaluates to false.
            set
            {
                _recommendedFilters = value;
                if (recommended_filter?.Count > 0)
                {
                    // Works on a JSON deep copy, so removals never modify the list being walked by
                    // the foreach below; recommended_filter here reads back the value just
                    // assigned.
                    var recCopy = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(JsonConvert.SerializeObject(recommended_filter));
                   
                    foreach(var filter in recommended_filter)
                    {
                        if (filter.options?.Count == 0)
                        {
                            // The copy holds separate objects, so the filter to remove is found by
                            // name rather than by reference.
                            var recommendedToRemove = recCopy.Find(X => X.name.Equals(filter.name));
                            recCopy.Remove(recommendedToRemove);
                        }
                    }
                    // Only a non-empty incoming list is replaced by the filtered copy; null or an
                    // empty list is stored exactly as given.
                    _recommendedFilters = recCopy;
                }
                
            }

        }
        public List<Category> tags { get; set; }
        public List<int> deleted { get; set; }
    }
    /// <summary>
    /// A named tag group and its option strings; PromotionalItem.Matches compares these options
    /// with the options selected in a filter.
    /// </summary>
    public class Tags
    {
        public string name { get; set; }
        public List<string> options { get; set; }
    }
   
    /// <summary>
    /// Each collection property is ignored by SQLite and mirrored into a string property holding
    /// its JSON, which is the column actually stored. Whichever side is set, its setter rebuilds
    /// the other, and any serialization or parse exception is swallowed, leaving the other side as
    /// it was.
    /// </summary>
    public class PromotionalItem: BindableBase
    {
        List<Tags> _tags;
        string _TagsString = null;
        /// <summary>
        /// Any non-null list, even an empty one, rewrites TagsString with its JSON, so an empty
        /// list gives "[]". Setting null leaves the previous TagsString in place.
        /// </summary>
        [Ignore]
        public List<Tags> tags
        {
            get
            {
                return _tags;
            }
            set
            {
                _tags = value;
                try
                {
                    if (_tags != null)
                    {
                        _TagsString = JsonConvert.SerializeObject(_tags);
                    }
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// A non-empty string is parsed into tags; null or empty leaves the old list. If the JSON
        /// cannot be parsed, TagsString keeps the new text while tags keeps its previous value.
        /// </summary>
        public string TagsString //backing store for SQLite
        {
            get
            {
                return _TagsString;
            }
            set
            {
                _TagsString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_TagsString))
                    {
                        _tags = JsonConvert.DeserializeObject<List<Tags>>(_TagsString);
                    }
                }
                catch (Exception) { }
            }
        }

        List<EventParticipant> _contacts;
        string _ContactsString = null;
        /// <summary>
        /// Same pairing as tags: any non-null list, including an empty one, is written to
        /// ContactsString as JSON.
        /// </summary>
        [Ignore]
        public List<EventParticipant> contacts
        {
            get
            {
                return _contacts;
            }
            set
            {
                _contacts = value;
                try
                {
                    if (_contacts != null)
                    {
                        _ContactsString = JsonConvert.SerializeObject(_contacts);
                    }
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Parsed as a list of EventParticipant when non-empty; a failed parse leaves contacts
        /// unchanged.
        /// </summary>
        public string ContactsString //backing store for SQLite
        {
            get
            {
                return _ContactsString;
            }
            set
            {
                _ContactsString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_ContactsString))
                    {
                        _contacts = JsonConvert.DeserializeObject<List<EventParticipant>>(_ContactsString);
                    }
                }
                catch (Exception) { }
            }
        }
        public string Hyperlink { get; set; }
        public bool Featured { get; set; }
        public bool Is_exhibitor { get; set; }
        public bool Is_sponsor { get; set; }
        public bool Is_directory { get; set; }

        public bool? is_virtual_directory { get; set; }
        public bool Is_home_button { get; set; }
        public bool Is_text_button { get; set; }
        public string SortKey { get; set; }
        public string Image_url { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Uses IsNullOrWhiteSpace rather than IsNullOrEmpty, so a whitespace-only value also
        /// leaves in_virtual_directories unchanged.
        /// </summary>
        string _in_virtual_directoriesString;
        public string in_virtual_directoriesString
        {
            get { return _in_virtual_directoriesString; }
            set
            {
                _in_virtual_directoriesString = value;

                try
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _in_virtual_directories = JsonConvert.DeserializeObject<List<int>>(value);
                    }
                }
                catch (Exception) { }
            }
        }

        List<int> _in_virtual_directories;
        /// <summary>
        /// Only a list with at least one element is serialized. Assigning null or an empty list
        /// changes this property but leaves in_virtual_directoriesString holding its earlier JSON.
        /// </summary>
        [Ignore]
        public List<int> in_virtual_directories
        {
            get { return _in_virtual_directories; }
            set
            {
                _in_virtual_directories = value;
                try
                {
                    if (_in_virtual_directories?.Count > 0)
                    {
                        _in_virtual_directoriesString = JsonConvert.SerializeObject(_in_virtual_directories);
                    }
                }
                catch (Exception) { }
            }
        }

        List<string> _categories;
        /// <summary>
        /// Example: Categories = ["a", "b"] sets CategoriesString to ["a","b"]; an empty list keeps
        /// whatever string was there before.
        /// </summary>
        [Ignore]
        public List<string> Categories
        {
            get { return _categories; }
            set
            {
                _categories = value;
                try
                {
                    if (_categories?.Count > 0)
                    {
                        _CategoriesString = JsonConvert.SerializeObject(_categories);
                    }
                }
                catch (Exception) { }
            }
        }

        string _CategoriesString;
        /// <summary>
        /// Parsed only when not blank; the parsed list is written to the backing field directly, so
        /// the string is not reserialized.
        /// </summary>
        public string CategoriesString
        {
            get => _CategoriesString;
            set
            {
                _CategoriesString = value;
                try
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        _categories = JsonConvert.DeserializeObject<List<string>>(value);
                    }
                }
                catch (Exception) { }
            }
        }

        public bool WithEmail { get; set; }
        public int Event_id { get; set; }
        public int Position { get; set; }
        public string DetailsImageUrl { get; set; }

        /// <summary>
        /// SQLite primary key for the PromotionalItem row.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }


        public string Description { get; set; }

        
        string _participantsQueryString;
        /// <summary>
        /// JSON object of string keys and values that backs Participant_Query; parsed only when
        /// non-empty.
        /// </summary>
        public string ParticipantsQueryString
        {
            get => _participantsQueryString;
            set
            {
                _participantsQueryString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_participantsQueryString))
                    {
                        _participantsQuery = JsonConvert.DeserializeObject<Dictionary<string, string>>(_participantsQueryString);
                    }
                }
                catch (Exception) { }
            }
        }

        Dictionary<string, string> _participantsQuery;
        /// <summary>
        /// Serialized only when it has at least one entry; HasParticipantQuery reads this
        /// dictionary.
        /// </summary>
        [Ignore]
        public Dictionary<string, string> Participant_Query {
            get => _participantsQuery;
            set
            {
                _participantsQuery = value;
                try
                {
                    if (_participantsQuery?.Count > 0)
                    {
                        _participantsQueryString = JsonConvert.SerializeObject(_participantsQuery);
                    }
                }
                catch (Exception) { }
            }
        }

        string _CoordinatesString;
        /// <summary>
        /// Parsed as a JSON array of doubles; NearMatch reads the first two entries of the
        /// resulting Coordinates.
        /// </summary>
        public string CoordinatesString
        {
            get => _CoordinatesString;
            set
            {
                _CoordinatesString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_CoordinatesString))
                    {
                        _coordinates = JsonConvert.DeserializeObject<List<Double>>(_CoordinatesString);
                    }
                }
                catch (Exception) { }
            }
        }
        List<Double> _coordinates;
        /// <summary>
        /// Example: Coordinates = [4.9, 52.3] gives CoordinatesString "[4.9,52.3]"; an empty list
        /// leaves the string unchanged.
        /// </summary>
        [Ignore]
        public List<Double> Coordinates { 
            get => _coordinates;
            set
            {
                _coordinates = value;
                try
                {
                    if (_coordinates?.Count > 0)
                    {
                        _CoordinatesString = JsonConvert.SerializeObject(_coordinates);
                    }
                }
                catch (Exception) { }
            }
        }
        public bool On_Map { get; set; }
        public int? parent_id { get; set; }

        string _ContentLinksString;
        /// <summary>
        /// Parsed into ContentLink objects when non-empty; a failed parse keeps the earlier
        /// content_links.
        /// </summary>
        public string ContentLinksString
        {
            get => _ContentLinksString;
            set
            {
                _ContentLinksString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_ContentLinksString))
                    {
                        _contentLinks = JsonConvert.DeserializeObject<List<ContentLink>>(_ContentLinksString);
                    }
                }
                catch (Exception) { }
            }
        }
        List<ContentLink> _contentLinks;
        /// <summary>
        /// Only a non-empty list is written to ContentLinksString; HasContentLinks checks this same
        /// list.
        /// </summary>
        [Ignore]
        public List<ContentLink> content_links
        {
            get => _contentLinks;
            set
            {
                _contentLinks = value;
                try
                {
                    if (_contentLinks?.Count > 0)
                    {
                        _ContentLinksString = JsonConvert.SerializeObject(_contentLinks);
                    }
                }
                catch (Exception) { }
            }
        }
        
        string _PresentationsString;
        /// <summary>
        /// Parsed into PresentationSummary objects, each pairing a ProgramSummary with a
        /// SpeakerSummary.
        /// </summary>
        public string PresentationsString
        {
            get => _PresentationsString;
            set
            {
                _PresentationsString = value;
                try
                {
                    if (!string.IsNullOrEmpty(_PresentationsString))
                    {
                        _presentations = JsonConvert.DeserializeObject<List<PresentationSummary>>(_PresentationsString);
                    }
                }
                catch (Exception) { }
            }
        }
        List<PresentationSummary> _presentations;
        /// <summary>
        /// Only a non-empty list is serialized into PresentationsString.
        /// </summary>
        [Ignore]
        public List<PresentationSummary> presentations
        {
            get => _presentations;
            set
            {
                _presentations = value;
                try
                {
                    if (_presentations?.Count > 0)
                    {
                        _PresentationsString = JsonConvert.SerializeObject(_presentations);
                    }
                }
                catch (Exception) { }
            }
        }
       /// <summary>
       /// True only for a non-null backing list with at least one entry.
       /// </summary>
       public bool HasPresentations()
        {
            return _presentations != null && _presentations.Count > 0;
        }
     
        /// <summary>
        /// Is_Favorite goes through BindableBase's SetBoolProperty with this backing field, unlike
        /// the plain auto-property VirtualFavorite beside it.
        /// </summary>
        bool _is_favorite = false;
        public bool VirtualFavorite { get; set; }
        public bool Is_Favorite { get => _is_favorite; set => SetBoolProperty(ref _is_favorite, value); }

        /// <summary>
        /// [Ignore] and [JsonIgnore] keep this derived flag out of both the database and JSON.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool HasContentLinks
        {
            get => content_links != null && content_links.Count > 0;
        }


        /// <summary>
        /// True only when at least one key is not null, empty or whitespace; a dictionary whose
        /// only key is " " gives false. Values are never inspected.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool HasParticipantQuery
        {
            get
            {
                if (Participant_Query != null && Participant_Query.Count > 0)
                {
                    foreach (string key in Participant_Query.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

        }
        /*
		        Multiple exhibitors are sometimes shown a single point on the map (eg several parking garages). Attach a single exhibitor object to the data object; the clickthrough option should launch an exhibitor info modal with the list of  exhibitors contained in the data point.
		        */
        public bool NearMatch(PromotionalItem pm)
        {
            // Needs equal Name, both items on the map, and a Manhattan distance of at most 2.0
            // over the first two coordinates. Example: (4.0, 52.0) and (5.0, 52.5) give 1.0 + 0.5
            // = 1.5 and match, while (4.0, 52.0) and (6.5, 52.0) give 2.5 and do not. Because &&
            // stops at the first false, Coordinates is read only after both On_Map checks pass.
            return Name == pm.Name
                && On_Map && pm.On_Map
                && Math.Abs(Coordinates[0] - pm.Coordinates[0]) + Math.Abs(Coordinates[1] - pm.Coordinates[1]) <= 2.0;
        }


        /// <summary>
        /// A category is satisfied when the item has a tag of the same name whose options contain
        /// the value or the name of any selected option. Every category with at least one selection
        /// must be satisfied, so choices combine as OR within a category and AND across categories.
        /// A null dictionary, or categories with no selections, impose nothing and give true.
        /// </summary>
        public bool Matches(Dictionary<string, List<CategoryOption>> filtersDict)
        {
            if (filtersDict != null)
            {
                foreach (var eventCategory in filtersDict)
                {
                    // A category whose selection list is empty is skipped rather than excluding
                    // the item.
                    if (eventCategory.Value.Count > 0)
                    {
                        bool categoryMatched = false;
                        // categoryMatched is only ever set to true, so later tags with the same
                        // name cannot undo a match already found.
                        foreach (var t in tags)
                        {
                            if (t.name == eventCategory.Key)
                            {
                                //if the user has picked options and the exhibitor has a tag that
                                //matches one of the options, set matched to true
                                foreach (var userOption in eventCategory.Value)
                                {
                                    // Example: a selected option with value "7" and name "Food"
                                    // matches a tag whose options include either "7" or "Food".
                                    if (t.options.Contains(userOption.value) || t.options.Contains(userOption.name))
                                    {
                                        categoryMatched=true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!categoryMatched)
                        {
                            //this category in the exhbitor was not in the selected options,
                            //so it is excluded. no need to continue
                            return false;
                        }
                    }
                }
            }
            //all categories and user selections matched
            return true;
        }
    }

    /// <summary>
    /// Adds no members; the Table attribute maps it to the PromotionalItem table, so exhibitors are
    /// stored as rows of that table.
    /// </summary>
    [SQLite.Table("PromotionalItem")]
    public class Exhibitor : PromotionalItem
    {
    }

    /// <summary>
    /// Carries both UTC and local start and end times as DateTimeOffset values.
    /// </summary>
    public class ProgramSummary
    {
        public int id { get; set; }
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        public DateTimeOffset start_local { get; set; }
        public DateTimeOffset end_local { get; set; }
        public string name { get; set; }
        public string location { get; set; }
    }

    public class SpeakerSummary
    {
        public int speaker_id { get; set; }
        public string name { get; set; }
        public string role { get; set; }
        public string photo_url { get; set; }
    }

    /// <summary>
    /// Element type of PromotionalItem.presentations, stored inside PresentationsString as JSON.
    /// </summary>
    public class PresentationSummary
    {
        public ProgramSummary program { get; set; }
        public SpeakerSummary speaker { get; set; }
    }

    /// <summary>
    /// Label getters that have a fallback return it when the stored value is null, empty or
    /// whitespace. workshops_label uses a fixed text, and the others use MessageUtil.getValue keys.
    /// </summary>
    public class EventSetting
    {

        public string header_background { get; set; }
        public string description { get; set; }
        public bool disable_twitter { get; set; }
        public string twitter_template { get; set; }

        /*
		 * default url to load
		 * */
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
        public int show_speakers_list { get; set; }
        public ScheduleLayout schedule_layout { get; set; }

        public string default_question_explainer { get; set; }

        string _workshops_label;
        public string workshops_label 
        { 
            get
            {
                // A fixed English text is the fallback here, unlike the other labels, which use
                // MessageUtil keys.
                if (string.IsNullOrWhiteSpace(_workshops_label))
                {
                    return "Workshops"; 
                }
                return _workshops_label;
            }
            set => _workshops_label = value; 
        }


        /// <summary>
        /// Defaults to 1. The converter on the property below also accepts a JSON boolean and turns
        /// it into 1 or 0.
        /// </summary>
        public int _workshop_participants_list = 1;
        [JsonConverter(typeof(BoolIntJsonConverter))]
        public int workshop_participants_list { get => _workshop_participants_list; set => _workshop_participants_list = value; }

        public string question_category_label { get; set; }
        public string question_category_intro { get; set; }
        public string question_category_subscription_title { get; set; }

        /// <summary>
        /// A blank stored value falls back to the "label.vote" message.
        /// </summary>
        public string _vote_label;
        public string vote_label
        {
            get { 
                if (string.IsNullOrWhiteSpace(_vote_label))
                {
                    return MessageUtil.getValue("label.vote");
                }
                return _vote_label; 
            }
            set { _vote_label = value; } 
        }
        public string _vote_enrich_label;
        public string vote_enrich_label
        {
            get
            {
                // Falls back to the same "label.vote" key as vote_label, so both show the same
                // text until one of them is set.
                if (string.IsNullOrWhiteSpace(_vote_enrich_label))
                {
                    return MessageUtil.getValue("label.vote");
                }
                return _vote_enrich_label;
            }
            set { _vote_enrich_label = value; }
        }
        public string _questionaire_label;
        public string questionaire_label
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_questionaire_label))
                {
                    return MessageUtil.getValue("label.questionaire");
                }
                return _questionaire_label;
            }
            set
            {
                _questionaire_label = value;
            }
        }

        public string _enrich_label;
        public string enrich_label
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_enrich_label))
                {
                    return MessageUtil.getValue("label.my.event");
                }
                return _enrich_label;
            }
            set { _enrich_label = value; }
        }

        public string _custom_enrich_label;
        public string custom_enrich_label
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_custom_enrich_label))
                {
                    return MessageUtil.getValue("label.custom_enrichment");
                }
                return _custom_enrich_label;
            }
            set { _custom_enrich_label = value; }
        }

        /* The label used as the participant type for the exhibitors */
        public string _exhibitors_label;
        /// <summary>
        /// Has no fallback and returns the stored value as is, possibly null; exhibitors_map_label
        /// supplies the fallback chain.
        /// </summary>
        public string exhibitors_label
        {
            get { return _exhibitors_label; }
            set { _exhibitors_label = value; }
        }

        /* The label used on the maps screen for the exhibitors. They
		    * prefer to use "Bezoekbare IT-locaties:" as the label for the map but still use
		    * the participants list for the event. So we have to use both
		    */
        public string _exhibitors_map_label;
        public string exhibitors_map_label
        {
            get
            {
                // Resolution order is own value, then exhibitors_label, then the
                // "label.exhibitors" message. Example: with _exhibitors_map_label blank and
                // exhibitors_label "Stands", the map label is "Stands".
                if (string.IsNullOrWhiteSpace(_exhibitors_map_label))
                {
                    var exhLabel = exhibitors_label;
                    if (string.IsNullOrWhiteSpace(exhLabel))
                    {
                        exhLabel = MessageUtil.getValue("label.exhibitors");
                    }
                    return exhLabel;
                }
                return _exhibitors_map_label;
            }
            set { _exhibitors_map_label = value; }
        }

        public string _sponsors_label;
        public string sponsors_label
        {
            get
            {
                // A blank stored value falls back to the "label.sponsors" message.
                if (string.IsNullOrWhiteSpace(_sponsors_label))
                {
                    return MessageUtil.getValue("label.sponsors");
                }
                return _sponsors_label;
            }
            set { _sponsors_label = value; }
        }

        public string background_color { get; set; }

        /* URL to vote for sessions, if disable votes was selected. */
        public string vote_url { get; set; }


        /* users are allowed (or not) to select workshops from the schedule screen */
        public bool workshop_selection { get; set; }
        public bool disable_meetings { get; set; }
        public bool disable_schedule { get; set; }
        public bool disable_participants_list { get; set; }
    }
    /// <summary>
    /// Reads a JSON value into an int whether it arrives as a number or a boolean; writing
    /// serializes the value unchanged.
    /// </summary>
    public class BoolIntJsonConverter :
        JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        /// <summary>
        /// Json.NET's reader reports JSON integers as long, so the long branch is the usual path
        /// for numbers, and Convert.ToInt32 throws OverflowException outside the int range. true
        /// becomes 1 and false becomes 0. Any other token, such as null, a string or a float,
        /// becomes 0.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.ValueType == typeof(int))
            {
                return (int)reader.Value;
            }
            else if (reader.ValueType == typeof(long))
            {
                return Convert.ToInt32((long)reader.Value);
            } else if (reader.ValueType == typeof(bool))
            {
                return ((bool)reader.Value) ? 1 : 0;
            }
            return 0;
        }

        /// <inheritdoc />
        public override bool CanConvert(Type objectType) => true;

    }



    /// <summary>
    /// Holds raw JSON strings for recommended filters, tags and content links, keyed by the pair
    /// event_id and parent_id.
    /// </summary>
    public class ExhibitorsData
    {
        /// <summary>
        /// Computed on every read: the MD5 of the UTF-8 text "{event_id}-{parent_id}" is exactly
        /// the 16 bytes a Guid needs. Example: event_id 12 and parent_id 3 hash "12-3", so the same
        /// pair always yields the same key. The empty setter lets SQLite assign the column on load
        /// without changing the computed value.
        /// </summary>
        [PrimaryKey]
        public Guid Id { get
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{event_id}-{parent_id}")));
                }
            } set { } }
        public int event_id { get; set; }
        public int parent_id { get; set; }
        public string recommended_filter { get; set; }
        public string tags { get; set; }
        public string content_links { get; set; }
    }

    /// <summary>
    /// One named profile field with its list of values; EventParticipant matching compares the name
    /// and each value after trimming and lower-casing.
    /// </summary>
    public class ExtraDataEntry
    {
        public string name { get; set; }
        public string type { get; set; }
        public List<string> value { get; set; }
        public Dictionary<string, int> Exhibitor_backrefs { get; set; }
    }
    /// <summary>
    /// Extends UserInfo with per-category comment and reply counts, extra profile fields,
    /// selections, sort keys and the matching helpers that filter participants.
    /// </summary>
    public class EventParticipant: UserInfo
    {
        //alias for user_id
        private int _user_id;
        public int Badge { get; set; }
        public int question_category_id { get; set; }

        public Dictionary<string, string> extra_data;
        public List<ExtraDataEntry> extra_profile_data;
        public List<int> program_selection;
        public List<int> in_question_categories;
        /// <summary>
        /// Maps a question category id to an array whose index 0 is read as comments and index 1 as
        /// replies.
        /// </summary>
        public Dictionary<int, int[]> active_in_question_categories;
        public Dictionary<string, string> categories;

        //defer to the active categories for comments and replies
        public int comments { 
            get
            {
                // Both counts use question_category_id as the key and give 0 when the map is null
                // or lacks that id. Example: {5: [3, 1]} with question_category_id 5 gives
                // comments 3 and replies 1.
                if (active_in_question_categories != null && active_in_question_categories.ContainsKey(question_category_id))
                {
                    return active_in_question_categories[question_category_id][0];

                }
                return 0;
            }
        }
        public int replies
        {
            get
            {
                if (active_in_question_categories != null && active_in_question_categories.ContainsKey(question_category_id))
                {
                    return active_in_question_categories[question_category_id][1];

                }
                return 0;
            }
        }


        public EventParticipant CloneWithCategory(int cat_id)
        {
            // MemberwiseClone is shallow, so the copy shares the lists and dictionaries of the
            // original. Only question_category_id differs, which makes comments and replies on the
            // copy read category cat_id.
            EventParticipant copy = (EventParticipant)this.MemberwiseClone();
            copy.question_category_id = cat_id;
            return copy;
        }
        public int user_id
        {
            get
            {
                // A zero _user_id falls back to Id. The setter writes both fields, so after any
                // assignment they agree.
                if (_user_id != 0)
                {
                    return _user_id;
                }
                return Id;
            }
            set
            {
                _user_id = value;
                Id = value;
            }
        }
        public int participant_id { get; set; }
        public int speaker_id { get; set; }
        public bool can_poke { get; set; }
        public bool is_contact { get; set; }
        public bool? hidden { get; set; }
        public bool? allow_email { get; set; }
        public bool Pref_show_as_featured { get; set; }
        public int? creatorId { get; set; }
        public List<Event> events_connected { get; set; }
        [Ignore]
        public List<int> events_connected_ids { get; set; }

        [Ignore]
        public double matchScore { get; set; }

        public string ScoreGroup
        {
            // Uses the same 0.98 threshold as MatchesMultiple, and returns a message key rather
            // than display text.
            get => matchScore > 0.98 ? "label.recommended.best" : "label.recommended.other";
        }

        string _sortString = "";
        public string SortString { 
            get
            {
                // Default is the upper-cased last name, a space, then the upper-cased first name:
                // Last_name "b" and First_name "a" give "B A". A stored value that is blank also
                // falls back to this.
                if (string.IsNullOrWhiteSpace(_sortString))
                {
                    return Last_name.ToUpper() + " " + First_name.ToUpper();
                }
                return _sortString;
            }
            set => _sortString = value; }

        public int StatusSort { get {
                // online sorts first as 0, offline next as 1, and any other status, including
                // null, sorts last as 2.
                if (this.Status == "online")
                {
                    return 0;
                } else if (this.Status == "offline")
                {
                    return 1;
                }
                return 2;
            }
        }
        public string NameSort
        {
            get
            {
                // The first character of SortString, upper-cased, serves as a one-letter group
                // key; "?" is returned when SortString is blank.
                if (string.IsNullOrWhiteSpace(SortString))
                {
                    return "?";
                }
                return SortString[0].ToString().ToUpper();
            }
        }

        public EventParticipant() { }

        /// <summary>
        /// Copies profile fields from a UserInfo. Assigning user_id also sets Id.
        /// </summary>
        public EventParticipant(UserInfo eventUser)
        {
            user_id = eventUser.Id;
            First_name = eventUser.First_name;
            Last_name = eventUser.Last_name;
            Position = eventUser.Position;
            Company = eventUser.Company;
            Image_url = eventUser.Image_url;
            Image_full_url = eventUser.Image_full_url;
            Description = eventUser.Description;
            Pref_available_for_chat = eventUser.Pref_available_for_chat;
            Linkedin_profile_url = eventUser.Linkedin_profile_url;
            Last_login = eventUser.Last_login;
            Is_present = eventUser.Is_present;
            Is_favorite = eventUser.Is_favorite;
            Favorite_you = eventUser.Favorite_you;
            Date_favorite_updated = eventUser.Date_favorite_updated;
            Status = eventUser.Status;
        }

        /// <summary>
        /// The source model carries its lists and dictionaries as JSON strings. Each one is parsed
        /// only when non-null and is otherwise left null here.
        /// </summary>
        public EventParticipant(data.model.EventParticipantModel eventParticipant)
        {
            user_id = eventParticipant.userId;
            First_name = eventParticipant.First_name;
            Last_name = eventParticipant.Last_name;
            SortString = eventParticipant.SortString;
            Position = eventParticipant.Position;
            Company = eventParticipant.Company;
            Image_url = eventParticipant.Image_url;
            Image_full_url = eventParticipant.Image_full_url;
            Linkedin_profile_url = eventParticipant.Linkedin_profile_url;
            Description = eventParticipant.Description;
            Pref_available_for_chat = eventParticipant.Pref_available_for_chat;
            Pref_show_as_featured = eventParticipant.Pref_show_as_featured;
            participant_id = eventParticipant.participant_id;
            if (eventParticipant.extra_profile_data != null)
            {
                extra_profile_data = JsonConvert.DeserializeObject<List<ExtraDataEntry>>(eventParticipant.extra_profile_data);

            }
            if (eventParticipant.program_selection != null)
            {
                program_selection = JsonConvert.DeserializeObject<List<int>>(eventParticipant.program_selection);
            }
            if (eventParticipant.in_question_categories != null)
            {
                in_question_categories = JsonConvert.DeserializeObject<List<int>>(eventParticipant.in_question_categories);
            }
            if (eventParticipant.active_in_question_categories != null)
            {
                active_in_question_categories = JsonConvert.DeserializeObject<Dictionary<int, int[]>>(eventParticipant.active_in_question_categories);
            }

            // Like the fields above, categories is parsed only when present.
            if (eventParticipant.categories != null)
            {
                categories = JsonConvert.DeserializeObject<Dictionary<string, string>>(eventParticipant.categories);
            }
            can_poke = eventParticipant.can_poke;
            is_contact = eventParticipant.is_contact;
            hidden = eventParticipant.hidden;
            allow_email = eventParticipant.allow_email;
            Is_favorite = eventParticipant.is_favorite;
            Favorite_you = eventParticipant.favorite_you;
            Date_favorite_updated = eventParticipant.Date_favorite_updated;
            Is_present = eventParticipant.Is_present;
            Status = eventParticipant.Status;
            // Runs after Status is copied, so membership in RootModel.Root.OnlineUserIds overrides
            // the stored status with "online". Ids of zero or below are not looked up.
            if (user_id > 0)
            {
                //check to see if this user is in the online list (if we've got one)
                if (RootModel.Root.OnlineUserIds.Contains(user_id))
                {
                    Status = "online";
                }
            }
        }

        public bool MatchesAny(string value)
        {
            // The search text is trimmed and lower-cased once, and every test below is a
            // lower-cased substring check. Example: " sales " matches a Position of "Head of
            // Sales".
            value = value.Trim().ToLower();

            string desc = Description;

            // The full name is tested as "first last", so a query that spans the end of the first
            // name and the start of the last name can still match.
            if ((First_name + " " + Last_name).ToLower().Contains(value)
                || Company.ToLower().Contains(value)
                || Position.ToLower().Contains(value)
                || desc != null && desc.ToLower().Contains(value))
            {
                return true;
            }
            // Falls back to every value of every extra profile entry, each trimmed and lower-cased
            // before the substring test.
            if (extra_profile_data != null)
            {
                foreach (var ent in extra_profile_data)
                {
                    foreach (var val in ent.value)
                    {
                        if (val.Trim().ToLower().Contains(value))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Exact-match test for one key and value, both trimmed and lower-cased. Three keys have
        /// fixed meanings, and any other key is looked up in extra_profile_data.
        /// </summary>
        public bool Matches(string key, string value)
        {
            key = key.Trim().ToLower();
            value = value.Trim().ToLower();

            // company compares the whole trimmed value for equality, not as a substring.
            if (key == "company")
            {
                return Company.Trim().ToLower() == value;
            } else if (key == "program_selection")
            {
                // int.Parse throws FormatException when value is not an integer. Example: key "
                // Program_Selection " and value "42" become "program_selection" and 42, which
                // match when 42 is in program_selection.
                var val_int = int.Parse(value);
                if (program_selection != null)
                {
                    foreach (var ses_id in program_selection)
                    {
                        if (ses_id == val_int)
                        {
                            return true;
                        }
                    }
                }

            } else if (key == "in_question_categories")
            {
                // Same parse and membership test as program_selection, applied to the
                // in_question_categories id list.
                var val_int = int.Parse(value);
                if (in_question_categories != null)
                {
                    foreach (var cat_id in in_question_categories)
                    {
                        if (cat_id == val_int)
                        {
                            return true;
                        }
                    }
                }
            } else if (extra_profile_data != null)
            {
                // Runs only for keys other than the three named ones, so those keys never consult
                // extra data, even when an entry has that name. A match needs an entry with that
                // name holding a value equal to value.
                foreach (var ent in extra_profile_data)
                {
                    if (ent.name.Trim().ToLower() == key)
                    {
                        foreach (var val in ent.value)
                        {
                            if (val.Trim().ToLower() == value)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public bool MatchesMultiple(Dictionary<string, List<CategoryOption>> selectedFiltersDic)
        {
            // True only when MatchesFilter returns more than 0.98. With 50 or fewer filters this
            // requires every filter to match, since 49 of 50 gives exactly 0.98.
            return MatchesFilter(selectedFiltersDic) > 0.98;
        }

        /* This is used in place of MatchesMultiple in the participant list so that we can show a color based on percentage */
        public double MatchesFilter(Dictionary<string, List<CategoryOption>> selectedFiltersDic)
        {
            // Returns the fraction of selected filters in which at least one chosen option
            // matches, from 0.0 to 1.0. Example: three filters with two matched give 2/3 ≈ 0.667.
            // An empty dictionary divides 0.0 by 0 and yields NaN, which compares false against
            // 0.98.
            var match = 0.0;

            foreach (var filter in selectedFiltersDic)
            {
                if (AtLeastOneOptionMatched(filter))
                {
                    match++;
                }
            }
            return match / selectedFiltersDic.Count;
        }

        public bool AtLeastOneOptionMatched(KeyValuePair<string, List<CategoryOption>> selectedFilter)
        {
            // Tests only each option's name, not its value, whereas PromotionalItem.Matches
            // accepts either.
            foreach (var vt in selectedFilter.Value)
            {
                if (MatchesSingle(selectedFilter.Key, vt.name))
                {
                    return true;
                }
            }
            return false;
        }

        public bool MatchesSingle(string key, string value)
        {
            // Searches only extra_profile_data, unlike Matches, so keys such as company or
            // program_selection have no special meaning here. The comparison is exact equality
            // after trimming and lower-casing.
            key = key.Trim().ToLower();
            value = value.Trim().ToLower();

            if (extra_profile_data != null)
            {
                foreach (var ent in extra_profile_data)
                {
                    if (ent.name.Trim().ToLower() == key)
                    {
                        foreach (var val in ent.value)
                        {
                            if (val.Trim().ToLower() == value)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

    }

}
