/*
 * Keeps one chat's messages as a single SQLite row keyed by chat id. The messages are held as JSON
 * text.
 */
using SQLite;
using Newtonsoft.Json;
namespace rallavio.data.model
{
    public class ChatMessagesResultModel
    {
        [PrimaryKey]
        public int chat_id { get; set; }

        public string messages { get; set; }

        public ChatMessagesResultModel() : base() { }
        public ChatMessagesResultModel(int chat_id, ChatMessagesResult RestModel) {
            this.chat_id = chat_id;
            // The messages list is stored as one JSON string, not as separate rows.
            messages = JsonConvert.SerializeObject(RestModel.messages);
        }
    }
}
