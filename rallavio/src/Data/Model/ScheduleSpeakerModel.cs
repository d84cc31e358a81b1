/*
 * A storable snapshot of a speaker tied to one schedule entry, built by copying a Speaker's fields
 * and adding the schedule_id that links it to its schedule.
 */
using SQLite;
using rallavio.data.model;

namespace rallavio.data.model
{
    public class ScheduleSpeakerModel
    {

        /// <summary>
        /// sqlite-net builds rows through a parameterless constructor when reading them back.
        /// </summary>
        public ScheduleSpeakerModel()
        {
        }

        /// <summary>
        /// Copies every speaker field one by one but never assigns id, which stays 0 until set
        /// elsewhere.
        /// </summary>
        public ScheduleSpeakerModel(Speaker speaker, int schedule_id)
        {

            this.schedule_id = schedule_id;

            this.name = speaker.name;
            this.extra = speaker.extra;
            this.company = speaker.company;
            this.linkedin_url = speaker.linkedin_url;
            this.position = speaker.position;
            this.email = speaker.email;
            this.user_id = speaker.user_id;
            this.photo_url = speaker.photo_url;
            this.description = speaker.description;
            this.speeddate_capacity = speaker.speeddate_capacity;
            this.occupied_speeddate_capacity = speaker.occupied_speeddate_capacity;
            this.number_of_speeddate_slots = speaker.number_of_speeddate_slots;   

        }



        /// <summary>
        /// Primary key of the stored table.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public int schedule_id { get; set; }
        public string? name { get; set; }
        public string? extra { get; set; }
        public string? company { get; set; }
        public string? linkedin_url { get; set; }
        public string? position { get; set; }
        public string? email { get; set; }
        public int user_id { get; set; }
        public string? photo_url { get; set; }
        public string? description { get; set; }
        public int speeddate_capacity { get; set; }
        public int occupied_speeddate_capacity { get; set; }

        public int number_of_speeddate_slots { get; set; }
    }
}
