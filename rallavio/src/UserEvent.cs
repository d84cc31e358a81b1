/*
 * Maps a SQLite row linking a user to an event, keyed on user_id alone, and copies its join flag
 * and listing status onto any Event assigned to it.
 */
using SQLite;
using System;

namespace rallavio
{
    public class UserEvent
    {
        private Event _event;
        [PrimaryKey]
        public int user_id { get; set; }
        public int event_id { get; set; }
        public User user { get; set; }
        public DateTime date_created { get; set; }
        public bool is_joined { get; set; }
        public int listing_status { get; set; }

        public Event Event
        {
            get { return _event; }
            set
            {
                _event = value;

                // The copy happens only at assignment, so is_joined and listing_status must be set
                // before Event; assigning null just clears the reference.
                if (_event != null)
                {
                    _event.listing_status = listing_status;
                    _event.joined = is_joined;
                }
            }
        }
    }
}
