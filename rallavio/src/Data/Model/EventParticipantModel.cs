/*
 * Stores one participant of one event as a SQLite row built from the REST participant object. The
 * row key is a local auto-increment Id, while userId and participant_id keep the server
 * identifiers, so the same person can have separate rows for different events or programs. Lists
 * and profile extras are stored as JSON text written by Newtonsoft.Json. SortString supplies a
 * name-based sort key when none was given.
 */
using System;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventParticipantModel
    {
        /// <summary>
        /// Local key assigned by the database on insert; it is neither the server's participant id
        /// nor the user id.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public int userId { get; set; }

        public string First_name { get; set; }

        public string Last_name { get; set; }

        private string _sortString = "";
        /// <summary>
        /// The getter falls back to Last_name, a space and First_name whenever the stored value is
        /// null, empty or whitespace, and it does not save that fallback. For Last_name "B" and
        /// First_name "A" it returns "B A". With both names null it returns a single space.
        /// </summary>
        public string SortString { set => _sortString = value; get
            {
                if (string.IsNullOrWhiteSpace(_sortString))
                {
                    return Last_name + " " + First_name;
                }
                return _sortString;
            }
        }

        public string Position { get; set; }

        public string Company { get; set; }

        public string Image_url { get; set; }
        public string Image_full_url { get; set; }

        public string Linkedin_profile_url { get; set; }

        public string Description { get; set; }

        public bool? Pref_available_for_chat { get; set; }

        public bool Pref_show_as_featured { get; set; }

        public int participant_id { get; set; }

        public string extra_profile_data { get; set; }

        public string program_selection { get; set; }

        public string in_question_categories { get; set; }

        public string active_in_question_categories { get; set; }

        public string categories { get; set; }

        public bool can_poke { get; set; }

        public bool is_contact { get; set; }

        public bool hidden { get; set; }

        public bool allow_email { get; set; }

        public bool is_favorite { get; set; }

        public bool favorite_you { get; set; }

        public DateTime? Date_favorite_updated { get; set; }

        public DateTime? Last_login { get; set; }

        public int program_id { get; set; }
        public int event_id { get; set; }

        public bool Is_present { get; set; }

        public string Status { get; set; }

        public EventParticipantModel()
        {

        }
        /// <summary>
        /// The caller supplies the event and the program; everything else comes from the REST
        /// participant.
        /// </summary>
        public EventParticipantModel(int event_id, EventParticipant eventParticipant, int questionId)
        {
            userId = eventParticipant.user_id;
            First_name = eventParticipant.First_name;
            Last_name = eventParticipant.Last_name;
            Position = eventParticipant.Position;
            Company = eventParticipant.Company;
            Image_url = eventParticipant.Image_url;
            Image_full_url = eventParticipant.Image_full_url;
            SortString = eventParticipant.SortString;
            Linkedin_profile_url = eventParticipant.Linkedin_profile_url;
            Description = eventParticipant.Description;
            Pref_available_for_chat = eventParticipant.Pref_available_for_chat;
            Pref_show_as_featured = eventParticipant.Pref_show_as_featured;
            participant_id = eventParticipant.participant_id;
            // These five members are serialized without a null check, so a missing REST value is
            // stored as the text "null" rather than a null column.
            extra_profile_data = JsonConvert.SerializeObject(eventParticipant.extra_profile_data);
            program_selection = JsonConvert.SerializeObject(eventParticipant.program_selection);
            in_question_categories = JsonConvert.SerializeObject(eventParticipant.in_question_categories);
            active_in_question_categories = JsonConvert.SerializeObject(eventParticipant.active_in_question_categories);
            categories = JsonConvert.SerializeObject(eventParticipant.categories);
            can_poke = eventParticipant.can_poke;
            is_contact = eventParticipant.is_contact;
            // The REST hidden and allow_email values are nullable; ?? turns a missing value into
            // false, so these columns are never null.
            hidden = eventParticipant.hidden ?? false;
            allow_email = eventParticipant.allow_email ?? false;
            is_favorite = eventParticipant.Is_favorite;
            favorite_you = eventParticipant.Favorite_you;
            Date_favorite_updated = eventParticipant.Date_favorite_updated;
            Last_login = eventParticipant.Last_login;
            // program_id is filled from the questionId argument, not from the participant object.
            program_id = questionId;
            this.event_id = event_id;
            Is_present = eventParticipant.Is_present;
            Status = eventParticipant.Status;
        }
    }
}
