/*
 * Defines SQLite row shapes for event users, form answers and meeting points, each built from its
 * REST counterpart. EventUserModel reuses the UserModel columns and adds links to the event and
 * the user. FormAnswerModel and FormAnswerQuestionModel copy a submitted form and its individual
 * answers field by field. MeetingPointsResultModel keeps a whole meeting-points response per event
 * as JSON text.
 */
using System;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventUserModel : UserModel
    {
        /// <summary>
        /// The override puts the key and auto-increment attributes on Id for this table. The
        /// constructor never sets Id, so it stays 0 and the key is left to the database, while the
        /// user's own id goes to EventUserId.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public override int Id { get; set; }

        public int EventUserId { get; set; }

        public int EventId { get; set; }

        public bool IsPlateformUser { get; set; }

        public EventUserModel()
        {

        }
        public EventUserModel(User eventUser, int eventId)
        {
            EventId = eventId;
            EventUserId = eventUser.Id;
            First_name = eventUser.First_name;
            Last_name = eventUser.Last_name;
            Position = eventUser.Position;
            Company = eventUser.Company;
            Image_url = eventUser.Image_url;
            Description = eventUser.Description;
            Pref_available_for_chat = eventUser.Pref_available_for_chat;
            Auto_sync = eventUser.Auto_sync;
            Activated = eventUser.Activated;
            LinkedIn = eventUser.LinkedIn;
            Linkedin_profile_url = eventUser.Linkedin_profile_url;
            Pref_show_on_list = eventUser.Pref_show_on_list;
            Error_msg = eventUser.Error_msg;
        }
    }

    public class FormAnswerQuestionResultModel
    {
        [SQLite.PrimaryKey]
        public string id { get; set; }

        public string result { get; set; }

        public FormAnswerQuestionResultModel()
        {

        }

        public FormAnswerQuestionResultModel(FormAnswerQuestion RestData, int EventId)
        {
        }

        public FormAnswerQuestionResult ToRestModel()
        {
            return new FormAnswerQuestionResult();
        }
    }

    public class FormAnswerQuestionModel
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int db_id { get; set; }

        public int formquestion_id { get; set; }

        public int form_id { get; set; }

        public string formanswer_id { get; set; }

        public string value { get; set; }

        public ControlType controlType { get; set; }

        public FormAnswerQuestionModel()
        {

        }
        public FormAnswerQuestionModel(FormAnswerQuestion RestModel)
        {
            db_id = RestModel.db_id;
            form_id = RestModel.form_id;
            formanswer_id = RestModel.formanswer_id;
            formquestion_id = RestModel.formquestion_id;
            value = RestModel.value;

        }
    }

    public class FormAnswerModel
    {
        /// <summary>
        /// Keyed by the Guid id from the REST answer, so the same submission stored twice targets
        /// the same row.
        /// </summary>
        [SQLite.PrimaryKey]
        public Guid id { get; set; }

        public int form_id { get; set; }

        public int event_id { get; set; }

        public int user_id { get; set; }

        public DateTime submit_date { get; set; }

        public FormStatus status { get; set; }

        public FormAnswerModel()
        {

        }
        public FormAnswerModel(FormAnswer RestModel)
        {
            id = RestModel.id;
            form_id = RestModel.form_id;
            event_id = RestModel.event_id;
            user_id = RestModel.user_id;
            submit_date = RestModel.submit_date;
            status = RestModel.status;
        }
    }

    public class MeetingPointsResultModel
    {
        /// <summary>
        /// One row per event id; the Result data is stored as a single JSON blob.
        /// </summary>
        [SQLite.PrimaryKey]
        public int event_id { get; set; }

        public string result { get; set; }

        public MeetingPointsResultModel()
        {

        }

        public MeetingPointsResultModel(MeetingPointsResult RestData, int eventId)
        {
            event_id = eventId;
            result = JsonConvert.SerializeObject(RestData.Result);
        }
    }
}
