/*
 * Stores chats and their messages in the local SQLite database and reads them back, through one
 * shared instance handed out by Instance. Reads go through readOnlyDatabase and writes through
 * database under dbLock. The three-id GetChat loads a pair's chats for an event, then fills each
 * chat's messages through GetChatMessages and keeps only chats that have messages. Message saves
 * first force postedOn to UTC kind, and DeleteByEventId must clear messages before the chats they
 * hang off.
 */
using rallavio.data.model;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallavio.data.service
{
    public class ChatService : EvneZaDatabase
    {
        private static ChatService _instance;

        public static ChatService Instance
        {
            get
            {
                // The instance is created on the first read of Instance and reused after that.
                if (_instance == null)
                {
                    _instance = new ChatService();
                }

                return _instance;
            }
        }

        protected ChatService() { }

        /// <summary>
        /// Get the Chat matching an EventId and a partnerId
        /// </summary>
        /// <param name="EventId"></param>
        /// <param name="partnerId"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public async Task<List<Chat>> GetChat(int? EventId, int? partnerId,int? userid = null)
        {
            // Branches are tried in order, so EventId is used only together with partnerId. With
            // an EventId but no partnerId, the query falls to the userid branch, or to an empty
            // list when userid is null too.
            if(EventId.HasValue && partnerId.HasValue)
                return await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE eventId = ? AND partnerId = ?", EventId.Value, partnerId.Value ).ConfigureAwait(false);
            else if (partnerId.HasValue)
                return await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE partnerId = ?", partnerId.Value).ConfigureAwait(false);
            else if (userid.HasValue)
                return await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE partnerId = ? OR creatorId = ?", userid.Value,userid.Value).ConfigureAwait(false);
            else
                return new List<Chat>();
        }

        public async Task<List<Chat>> GetChat(int EventId, int aUserId, int bUserId)
        {
            // Each user must sit on either side of the chat. For a=3 and b=7, both a chat created
            // by 3 with partner 7 and one created by 7 with partner 3 match.
            List<Chat> chats = await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE eventId = ? AND (partnerId = ? OR creatorId = ?) AND (partnerId = ? OR creatorId = ?)", EventId, aUserId, aUserId, bUserId, bUserId).ConfigureAwait(false);
            foreach (var item in chats)
            {
                var chat=item;
                // This runs one message query per chat, one after another.
                var messages = await this.GetChatMessages(item.id);
                chat.messages= messages;
            }

            // Chats with no stored messages are dropped, so a chat row saved before any message
            // arrives is not returned here.
            return chats.Where(c => c.messages != null && c.messages.Count > 0).ToList();
        }

        public async Task<List<Chat>> GetSessionChats(int EventId)
        {
            // The newest activity comes first.
            return await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE eventId = ? ORDER BY lastMessageDate DESC", EventId).ConfigureAwait(false);
        }

        public async Task<List<Chat>> GetChat(int chatId)
        {
            return await readOnlyDatabase.QuerySaveAsync<Chat>("SELECT * FROM [Chat] WHERE id = ?", chatId).ConfigureAwait(false);
        }

        public async Task<int> UpdateChat(Chat chat)
        {
            return await database.UpdateAsync(dbLock, chat).ConfigureAwait(false);
        }

        public async Task<List<ChatMessage>> GetChatMessages(int chatId)
        {
            // Messages come back oldest first, in posting order.
            return await readOnlyDatabase.QuerySaveAsync<ChatMessage>("SELECT * FROM [ChatMessage] WHERE chatId = ? ORDER BY postedOn ASC", chatId).ConfigureAwait(false);
        }


        /// <summary>
        /// Save a list of Chats
        /// </summary>
        /// <param name="Chats"></param>
        /// <returns></returns>
        public async Task<int> SaveChats(IList<Chat> Chats)
        {
            // Rows whose primary key already exists are replaced, not duplicated.
            return await database.InsertOrReplaceAllAsync(dbLock, Chats).ConfigureAwait(false);
        }
        /// <summary>
        /// Save a single chatMessage 
        /// </summary>
        /// <param name="ChatMessage"></param>
        /// <returns></returns>
        public async Task<int> SaveChatMessage(ChatMessage ChatMessage)
        {
            // we are overwritting the kind of the date so that it remains the same when returned
            ChatMessage.postedOn = DateTime.SpecifyKind(ChatMessage.postedOn, DateTimeKind.Utc);
            return await database.InsertOrReplaceAsync(dbLock, ChatMessage).ConfigureAwait(false);
        }
        public async Task<int> SaveChatMessages(IList<ChatMessage> ChatMessages)
        {
            foreach(var x in ChatMessages)
            {
                // SpecifyKind only relabels the kind and does not shift the clock value, so a
                // local time stored here is read as if it were UTC.
                x.postedOn = DateTime.SpecifyKind(x.postedOn, DateTimeKind.Utc);
            }
            var res = 0;
            // All messages go in inside one transaction, as plain inserts rather than the replace
            // used by SaveChatMessage; res holds the inserted count.
            await database.RunInTransactionSaveAsync(dbLock, db =>
            {
                res = db.InsertAll(ChatMessages);
            }).ConfigureAwait(false);

            return res;
        }

        /// <summary>
        /// Save a single chat record
        /// </summary>
        /// <param name="Chat"></param>
        /// <returns></returns>
        public async Task<int> SaveChat(Chat Chat)
        {
            return await database.InsertOrReplaceAsync(dbLock, Chat).ConfigureAwait(false);
        }

        public async Task EmptyTableChatMessage()
        {
            await database.DeleteAllAsync<ChatMessage>(dbLock).ConfigureAwait(false);
        }

        public Task EmptyTableChat()
        {
            return database.DeleteAllAsync<Chat>(dbLock);
        }


        public async Task DeleteByChatId(int id)
        {
            // Ids of zero or less delete nothing.
            if(id> 0)
            {
                await database.ExecuteAsync(dbLock, "DELETE FROM [ChatMessage] WHERE chatId = ?", id);
            }
        }

        public async Task DeleteByEventId(int id)
        {
            if (id > 0)
            {
                // Messages are removed first because this subquery finds them through the Chat
                // rows that the next statement deletes.
                await database.ExecuteAsync(dbLock, "DELETE FROM [ChatMessage] WHERE chatId IN (SELECT id FROM [Chat] WHERE eventId = ?)", id).ConfigureAwait(false);
                await database.ExecuteAsync(dbLock, "DELETE FROM [Chat] WHERE eventId = ?", id).ConfigureAwait(false);
            }
        }
    }
}
