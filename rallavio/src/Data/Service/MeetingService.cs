/*
 * Singleton data access for meeting rows: queries by event, by id or by a pair of users, plus
 * updates, deletes and bulk replacement. Reads use readOnlyDatabase and writes pass dbLock to
 * database. The two bulk writers, ReplaceEventMeetingAll and the list overload of
 * SaveMeetingResult, also hold the static reloadEventsLock, so one delete-then-insert finishes
 * before the other starts, across all instances.
 */
using rallavio.data.model;

namespace rallavio.data.service
{
    public class MeetingService : EvneZaDatabase
    {
        private static MeetingService? _instance = null;

        public static MeetingService? Instance
        {
            get
            {
                if (_instance is null) {
                    _instance = new MeetingService();
                }
                return _instance;
            }
        }

        protected MeetingService() { }

        /// <summary>
        /// Finds meetings of one event where A initiated and B appears in invited, or the reverse,
        /// by matching invited as JSON text. For userIdA = 12 the patterns are %"user_id":12,% and
        /// %"user_id":12}%, since the doubled brace formats as one. The trailing comma or brace
        /// keeps 12 from matching 123.
        /// </summary>
        public async Task<List<MeetingModel>> GetMeetingsBetween(int EventId,int userIdA, int userIdB)
        {
            return await readOnlyDatabase.QuerySaveAsync<MeetingModel>(
                "SELECT * FROM [MeetingModel] WHERE event_id = ? AND ( ((invited like ?  OR invited like ?) AND initiator_id=?) OR ((invited like ? OR invited like ?) AND initiator_id=?) )",
                EventId,
                String.Format("%\"user_id\":{0},%", userIdA),
                String.Format("%\"user_id\":{0}}}%", userIdA),
                userIdB,
                String.Format("%\"user_id\":{0},%", userIdB),
                String.Format("%\"user_id\":{0}}}%", userIdB),
                userIdA
            ).ConfigureAwait(false);
        }

        public async Task<List<MeetingModel>> GetMeetings(int EventId)
        {
            return await readOnlyDatabase.QuerySaveAsync<MeetingModel>(
                "SELECT * FROM [MeetingModel] WHERE event_id = ?",
                EventId
            ).ConfigureAwait(false);
        }

        public async Task<List<MeetingModel>> GetMeetingById(int meetingId)
        {
            return await readOnlyDatabase.QuerySaveAsync<MeetingModel>(
                "SELECT * FROM [MeetingModel] WHERE id = ?",
                meetingId
            ).ConfigureAwait(false);
        }

        public async Task<int> ReplaceEventMeetingAll(int eventId, IList<MeetingModel> ModelList)
        {
            int res = 0;
            await reloadEventsLock.WaitAsync();
            try
            {
                // The delete is its own statement ahead of the insert transaction, and the
                // semaphore keeps the other bulk writer from running between the two.
                await DeleteByEventId(eventId);
                await database.RunInTransactionSaveAsync(dbLock, (db) =>
                {
                    res = db.InsertAll(ModelList, runInTransaction: false);
                }).ConfigureAwait(false);
            }
            finally
            {
                reloadEventsLock.Release();
            }
            return res;
        }

        public async Task<int> UpdateMeeting(MeetingModel Model)
        {
            return await database.UpdateAsync(dbLock, Model)
                  .ConfigureAwait(false);
        }

        public async Task<int> DeleteByEventId(int id)
        {
            // Non-positive ids return 0 without touching the database. Otherwise the result is the
            // number of rows the statement deleted.
            if (id > 0)
            {
                return await database.ExecuteAsync(dbLock, "DELETE FROM [MeetingModel] WHERE event_id = ?", id)
                    .ConfigureAwait(false);
            }
            return 0;
        }

        public async Task<int> DeleteById(int id)
        {
            if (id > 0)
            {
                return await database.ExecuteAsync(dbLock, "DELETE FROM [MeetingModel] WHERE id = ?", id)
                    .ConfigureAwait(false);
            }
            return 0;
        }

        public async Task EmptyTable()
        {
            await database.DeleteAllAsync<MeetingModel>(lockObj: dbLock).ConfigureAwait(false);
        }

        public async Task<int> SaveMeetingResult(List<MeetingModel> Models)
        {
			int res = 0;
			await reloadEventsLock.WaitAsync();
			try
			{
				// Clears the meetings of every event, not just one, before inserting the new list.
				await database.DeleteAllAsync<MeetingModel>(dbLock).ConfigureAwait(false);
				await database.RunInTransactionSaveAsync(dbLock, (db) =>
				{
					res = db.InsertAll(Models, runInTransaction: false);
				}).ConfigureAwait(false);
			}
			finally
			{
				reloadEventsLock.Release();
			}
			return res;
		}

        /// <summary>
        /// The lock is static, so every instance shares it, and a count of one makes it a
        /// mutual-exclusion lock for the bulk writers.
        /// </summary>
        static SemaphoreSlim reloadEventsLock = new SemaphoreSlim(1);
        public async Task<int> SaveMeetingResult(MeetingModel Model)
        {
            try
            {
                return await database.InsertOrReplaceAsync(dbLock, Model)
                  .ConfigureAwait(false);
            }
            catch(SQLite.SQLiteException)
            {
                // Reached only when insert-or-replace throws a SQLiteException, and the same model
                // is then written as an update. Any other exception type propagates.
                return await database.UpdateAsync(dbLock, Model)
                  .ConfigureAwait(false);
            }
        }
    }
}
