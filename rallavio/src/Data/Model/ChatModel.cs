/*
 * Local SQLite row for one chat, filled from a Chat object by copying its fields one to one. The
 * parameterless constructor lets SQLite create instances when it reads rows back.
 */
using SQLite;
using System;

namespace rallavio.data.model
{
    public class ChatModel
    {
        public ChatModel() : base() { }
        /// <summary>
        /// Copies each field of the Chat object except eventId, which stays 0 unless the caller
        /// sets it afterwards.
        /// </summary>
        public ChatModel(Chat RestModel)
        {
            this.id= RestModel.id;
            this.startedOn=RestModel.startedOn;
            this.name = RestModel.name;
            this.questionId = RestModel.questionId;
            this.imageUrl = RestModel.imageUrl;
            this.partnerId = RestModel.partnerId;
            this.answerId = RestModel.answerId;
            this.creatorId = RestModel.creatorId;
            this.total = RestModel.total;
            this.surname = RestModel.surname;
            this.company = RestModel.company;
            this.avatarUrl = RestModel.avatarUrl;
            this.question = RestModel.question;
            this.answer = RestModel.answer;
            this.position = RestModel.position;
            this.unread = RestModel.unread;
            this.anonymous = RestModel.anonymous;
            this.lastMessageDate = RestModel.lastMessageDate;
        }

        /// <summary>
        /// The chat id is the primary key, so the table holds at most one row per chat.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public DateTime startedOn { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The nullable ints, together with lastMessageDate, can hold null in the row when the Chat
        /// object has no value for them.
        /// </summary>
        public int? questionId { get; set; }
        public string imageUrl { get; set; }
        public int? partnerId { get; set; }
        /// <summary>
        /// The Chat-based constructor never assigns this field.
        /// </summary>
        public int eventId { get; set; }
        public int? answerId { get; set; }
        public int creatorId { get; set; }
        public int total { get; set; }
        public string surname { get; set; }
        public string company { get; set; }
        public string avatarUrl { get; set; }
        public string question { get; set; }
        public string answer { get; set; }
        public string position { get; set; }
        public int unread { get; set; }
        /// <summary>
        /// Held as an int, copied as is from the Chat object.
        /// </summary>
        public int anonymous { get; set; }
        public DateTime? lastMessageDate { get; set; }
    }
}
