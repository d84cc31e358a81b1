/*
 * Singleton data access for meeting-point result rows filtered by event id: reads go through
 * readOnlyDatabase, and writes pass dbLock to the database handle inherited from EvneZaDatabase.
 * Bulk saves insert inside one transaction, single saves insert or replace, and deletes remove
 * whole events or the entire table.
 */
using rallavio.data.model;

namespace rallavio.data.service
{
    public class MeetingPointsResultService : EvneZaDatabase
    {
        private static MeetingPointsResultService? _instance = null;

        public static MeetingPointsResultService? Instance
        {
            get
            {
                // The instance is created on first access and reused afterwards, and the protected
                // constructor prevents construction from outside the class hierarchy.
                if (_instance is null) {
                    _instance = new MeetingPointsResultService();
                }
                return _instance;
            }
        }

        protected MeetingPointsResultService() { }

        public async Task<List<MeetingPointsResultModel>> GetEventMeetingPoints(int EventId)
        {
            return await readOnlyDatabase.QuerySaveAsync<MeetingPointsResultModel>("SELECT * FROM [MeetingPointsResultModel] WHERE event_id = ?", EventId).ConfigureAwait(false);
        }

        public async Task<int> SaveEventMeetingPointAll(IList<MeetingPointsResultModel> EventMeetingPoints)
        {
            int res = 0;
            await database.RunInTransactionSaveAsync(dbLock, (db) =>
            {
                // runInTransaction is off because the surrounding call already supplies the
                // transaction, and res receives the count that InsertAll returns.
                res = db.InsertAll(EventMeetingPoints, runInTransaction: false);
            }).ConfigureAwait(false);
            return res;
        }

        public async Task<int> SaveEventMeetingPointResult(MeetingPointsResultModel EventMeetingPointResult)
        {
            return await database.InsertOrReplaceAsync(dbLock, EventMeetingPointResult)
                  .ConfigureAwait(false);
        }

        public async Task DeleteByEventId(List<int> ids)
        {
            // An empty list skips the query, since IN () is not valid SQL. The ids are ints, so
            // the joined text holds only digits, minus signs and commas.
            if (ids.Count > 0)
            {
                await database.ExecuteAsync(dbLock, "DELETE FROM [MeetingPointsResultModel] WHERE event_id IN (" + String.Join(",", ids) + ")")
                    .ConfigureAwait(false);
            }
        }

        public async Task EmptyTable()
        {
            await database.DeleteAllAsync<MeetingPointsResultModel>(lockObj: dbLock).ConfigureAwait(false);
        }
    }
}
