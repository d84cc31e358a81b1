/*
 * Stores chat messages as SQLite rows and rebuilds a list of messages from a stored model whose
 * messages field holds JSON. The displayed post time is derived from the stored one.
 */
using System;
using System.Collections.Generic;
using rallavio.data.model;

namespace rallavio;

public class ChatMessage
	{
		[SQLite.PrimaryKey, SQLite.AutoIncrement]
		public int db_id { get; set; }

        public int id { get; set; }

        public bool? read { get; set; }

		public DateTime postedOn { get; set; }

		/// <summary>
		/// Converts postedOn to the device's local time zone on every read; it has no setter.
		/// </summary>
		public DateTime postedOn_local { get { return postedOn.ToLocalTime(); } }

		public string message { get; set; }

		public int chatId { get; set; }
		
		public int userId { get; set; }

		public bool status { get; set; }

		public bool isLeft { get; set; }

        public bool isRight { get; set; }

        /// <summary>
        /// Ignored by SQLite, so the table gets no column for it.
        /// </summary>
        [SQLite.Ignore]
        public int eventId { get; set; }
	}

	public class ChatMessagesResult
	{
      public List<ChatMessage> messages { get; set; }

	public ChatMessagesResult() {}
	public ChatMessagesResult(ChatMessagesResultModel DbModel) 
		{
            // Expects DbModel.messages to hold a JSON array of messages; a null DbModel throws.
            messages = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ChatMessage>>(DbModel.messages);
        }
	}
