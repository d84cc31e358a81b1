/*
 * Stores and reads asked questions in the AskedQuestionModel table through one shared instance.
 * Reads use the inherited readOnlyDatabase, while every insert, update and delete uses the
 * inherited database together with dbLock. The attachment-status update is the one multi-step
 * path: it finds a question by attachment uid, edits the JSON attachments list in memory, and
 * writes the whole row back.
 */
using Newtonsoft.Json;
using rallavio.data.model;

namespace rallavio.data.service
{
    public class EventQuestionService : EvneZaDatabase
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static EventQuestionService _instance;
        public static EventQuestionService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventQuestionService();
                }

                return _instance;
            }
        }
        
        /// <summary>
        /// Protected, so outside callers go through Instance while subclasses can still construct.
        /// </summary>
        protected EventQuestionService() { }

        public async Task<Dictionary<int, long>> GetLastQuestionUpdateTimes()
        {
            Dictionary<int, long> modifiedTimes = new Dictionary<int, long>();
            // The column aliases map results onto QuestionTimestampRow; for example, event 5 with
            // timestamps 100 and 250 yields the entry 5 → 250, and events with no questions get no
            // entry.
            var modifiedTimestamps =  await readOnlyDatabase.QuerySaveAsync<QuestionTimestampRow>("SELECT event_id AS EventId, MAX(lastUpdateTimestamp) AS LastUpdatedTimestamp " +
                " FROM [AskedQuestionModel] GROUP BY event_id").ConfigureAwait(false);
            foreach (var row in modifiedTimestamps)
            {
                // GROUP BY returns one row per event, so each key is written once.
                modifiedTimes[row.EventId] = row.LastUpdatedTimestamp;
            }
            return modifiedTimes;
        }

        public async Task<AskedQuestionModel> GetAskedQuestionModelById(int questionId)
        {
            var res = await readOnlyDatabase.QuerySaveAsync<AskedQuestionModel>("SELECT * FROM [AskedQuestionModel] " +
                " WHERE id = ?", questionId).ConfigureAwait(false);

            // Yields null when no row has that id.
            return res.FirstOrDefault();
        }

        public async Task<List<AskedQuestionModel>> GetAskedQuestionModels(int eventId, long limit = 0)
        {
            string facultyAttendanceModelQuery = "SELECT * FROM [AskedQuestionModel] " +
                 " WHERE event_id = ? ORDER BY lastUpdate DESC";
            // A limit of zero or below returns every row; a limit of 10 appends " LIMIT 0, 10",
            // which gives the ten most recently updated rows.
            if (limit > 0)
            {
                facultyAttendanceModelQuery += " LIMIT 0, " + limit;
            }
            return await readOnlyDatabase.QuerySaveAsync<AskedQuestionModel>(facultyAttendanceModelQuery, eventId).ConfigureAwait(false);
        }

        public async Task<bool> UpdateAttachmentStatus(string attachementUid, string status)
        {
            try
            {
                string query = "SELECT * FROM [AskedQuestionModel] " +
                   " WHERE attachments like ?";
                // LIKE with % on both sides matches any question whose attachments text contains
                // the uid anywhere, and only the first such row is used.
                var question = readOnlyDatabase.QuerySaveAsync<AskedQuestionModel>(query, "%" + attachementUid + "%").Result?.FirstOrDefault();

                // With no matching question or empty attachments nothing is written, yet the
                // method still returns true.
                if (!string.IsNullOrWhiteSpace(question?.attachments))
                {
                    var attachment = JsonConvert.DeserializeObject<List<Attachment>>(question.attachments);
                    foreach (var item in attachment)
                    {
                        if (item.uid == attachementUid)
                        {
                            item.status = status;
                            // Only the first attachment whose uid matches exactly gets the new
                            // status.
                            break;
                        }
                    }
                    // Even if no item matched exactly, the list is re-serialized and the row
                    // saved.
                    question.attachments = JsonConvert.SerializeObject(attachment);
                    await database.UpdateAsync(dbLock, question);
                }

                return true;
            }
            catch (Exception)
            {
                // False is returned only when an exception occurs.
                return false;
            }

        }

        #region Insert

        /// <summary>
        /// Save asked question
        /// </summary>
        public async Task<int> SaveAskedQuestion(AskedQuestionModel model)
        {
            // Wraps the single model in a one-element list, so its result is whatever the batch
            // save returns.
            return await SaveAskedQuestionAll(new List<AskedQuestionModel>() { model }).ConfigureAwait(false);
        }

        /// <summary>
        /// Save asked questions
        /// </summary>
        public async Task<int> SaveAskedQuestionAll(IList<AskedQuestionModel> model)
        {
            return await database.InsertOrReplaceAllAsync(dbLock, model).ConfigureAwait(false);
        }


        #endregion Insert

        #region Update

        /// <summary>
        /// Update asked queston model.
        /// </summary>
        public async Task<int> UpdateAskedQuestionModel(AskedQuestionModel model)
        {
            return await database.UpdateAsync(dbLock, model).ConfigureAwait(false);
        }

        #endregion Update

        #region Delete

        /// <summary>
        /// Empty AskedQuestionModel
        /// </summary>
        public async Task EmptyTable()
        {
            // Removes every asked question, whatever event it belongs to.
            await database.DeleteAllAsync<AskedQuestionModel>(dbLock).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete asked question by id
        /// </summary>
        public async Task DeleteById(int id, int event_id)
        {
            // A row is deleted only when both its id and its event_id match.
            await database.ExecuteAsync(dbLock, "DELETE FROM [AskedQuestionModel] WHERE id = ? AND event_id = ?", id, event_id).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete asked question q by id
        /// </summary>
        public async Task DeleteById(List<int> ids)
        {
            if (ids?.Count > 0)
            {
                // A null or empty list skips the query; ids [3, 7] produce "IN (3,7)".
                await database.ExecuteAsync(dbLock, "DELETE FROM [AskedQuestionModel] WHERE id IN (" + string.Join(",", ids) + ")").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Delete asked question by event id
        /// </summary>
        public async Task DeleteByEventId(int id)
        {
            // Ids of zero or below delete nothing.
            if (id > 0)
            {
                await database.ExecuteAsync(dbLock, "DELETE FROM [AskedQuestionModel] WHERE event_id = ?", id).ConfigureAwait(false);
            }
        }
        #endregion Delete
    }
}
