/*
 * Holds the SQLite rows for event questions. One summary row per event keeps the deleted and
 * result data of a question response as JSON text, and one row per asked question keeps its
 * details. AskedQuestionModel copies the REST question field by field and serializes answers,
 * asker, favorite users and attachments into text columns.
 */
using System;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventQuestionModel
    {
        /// <summary>
        /// One summary row per event id; the whole response is kept as two JSON blobs rather than
        /// split into columns.
        /// </summary>
        [SQLite.PrimaryKey]
        public int event_id { get; set; }

        public string deleted { get; set; }

        public string result { get; set; }

        public EventQuestionModel()
        {

        }

        public EventQuestionModel(int eventId, EventQuestionResponse RestData)
        {
            event_id = eventId;
            deleted = JsonConvert.SerializeObject(RestData.deleted);
            result = JsonConvert.SerializeObject(RestData.Result);
        }
    }

    public class AskedQuestionModel
    {
        [SQLite.PrimaryKey]
        public int id { get; set; }

        public DateTime lastUpdate { get; set; }

        /// <summary>
        /// createdTimestamp and lastUpdateTimestamp are 32-bit ints, kept alongside the DateTime
        /// values lastUpdate and date_created.
        /// </summary>
        public int createdTimestamp { get; set; }

        public bool is_favorite { get; set; }

        public int favorite_count { get; set; }

        public string favorite_users { get; set; }

        public bool anonymous { get; set; }

        /// <summary>
        /// Both Indexed attributes share the name event_id, so sqlite-net builds one composite
        /// index on event_id first (Order 1) and lastUpdateTimestamp second (Order 2). That index
        /// suits finding an event's questions by update time.
        /// </summary>
        [SQLite.Indexed(Name = "event_id", Order = 2)]
        public int lastUpdateTimestamp { get; set; }

        [SQLite.Indexed(Name = "event_id", Order = 1)]
        public int event_id { get; set; }
        public string answers { get; set; }

        public string asker { get; set; }

        public int? asker_id { get; set; }

        public string content { get; set; }

        public DateTime date_created { get; set; }

        public string attachments { get; set; }

        public DateTime? attachment_expires { get; set; }

        public string category { get; set; }

        public int category_id { get; set; }

        public AskedQuestionModel()
        {

        }

        /// <summary>
        /// id is copied from the REST question, so the server's id is the key and storing the same
        /// question again targets the same row.
        /// </summary>
        public AskedQuestionModel(AskedQuestion RestModel)
        {
            lastUpdate = RestModel.lastUpdate;
            createdTimestamp = RestModel.createdTimestamp;
            attachment_expires = RestModel.attachment_expires;
            is_favorite = RestModel.is_favorite;
            favorite_count = RestModel.favorite_count;
            favorite_users = JsonConvert.SerializeObject(RestModel.favorite_users);
            anonymous = RestModel.anonymous;
            id = RestModel.id;
            lastUpdateTimestamp = RestModel.lastUpdateTimestamp;
            event_id = RestModel.event_id;
            answers = JsonConvert.SerializeObject(RestModel.answers);
            asker = JsonConvert.SerializeObject(RestModel.asker);
            asker_id = RestModel.asker_id;
            content = RestModel.content;
            date_created = RestModel.date_created;
            category = RestModel.category;
            category_id = RestModel.category_id;
            attachments = JsonConvert.SerializeObject(RestModel.attachments);

        }
    }
}
