/*
 * Stores and fetches event schedule entries and their result rows through one shared service
 * instance built on EvneZaDatabase. Reads use readOnlyDatabase, and writes use database with
 * dbLock. Schedules are listed per event or per date, sorted by start time and then by the `order`
 * column. They can be saved or updated singly or in bulk, and can have their is_selected flag
 * changed for a set of ids. Deleting by event removes result rows before schedule rows.
 */
using rallavio.data.model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallavio.data.service
{
    public class EventScheduleService : EvneZaDatabase
    {
        static EventScheduleService _instance;
        /// <summary>
        /// The instance is created on first access and reused after that.
        /// </summary>
        public static EventScheduleService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventScheduleService();
                }
                return _instance;
            }
        }
        protected EventScheduleService() { }
        #region Intems List.
        public async Task<List<EventScheduleResultModel>> GetScheduleResult(int EventId)
        {
            return await readOnlyDatabase.QuerySaveAsync<EventScheduleResultModel>($"SELECT * FROM [{nameof(EventScheduleResultModel)}] WHERE event_id = ?", EventId).ConfigureAwait(false);
        }

        public async Task<int> SaveModel(EventScheduleResultModel EventScheduleResultModel)
        {
            // Inserts the result row, or replaces an existing row that has the same key.
            return await database.InsertOrReplaceAsync(dbLock, EventScheduleResultModel).ConfigureAwait(false);
        }

        public async Task<List<EventScheduleModel>> GetSchedules(int EventId)
        {
            // The order column is quoted with backticks because order is an SQL keyword.
            return await readOnlyDatabase.QuerySaveAsync<EventScheduleModel>($"SELECT * FROM [{nameof(EventScheduleModel)}] WHERE event_id = ? ORDER BY start ASC, `order` ASC ", EventId).ConfigureAwait(false);
        }

        public async Task<List<EventScheduleModel>> GetSchedule(int ScheduleId)
        {
            return await readOnlyDatabase.QuerySaveAsync<EventScheduleModel>($"SELECT * FROM [{nameof(EventScheduleModel)}] WHERE id = ?", ScheduleId).ConfigureAwait(false);
        }

        public async Task<List<EventScheduleModel>> GetScheduleOnDate(int event_id, string selecedDate)
        {
            // The date string is used as the LIKE pattern as given, with no wildcard added here,
            // so the caller supplies any % needed to match start values by prefix; entries with
            // the same start are ordered by `order` and then by name.
            return await readOnlyDatabase.QuerySaveAsync<EventScheduleModel>($"SELECT * FROM [{nameof(EventScheduleModel)}] WHERE event_id = ? and start LIKE ? ORDER BY start ASC, `order` ASC, name ASC", event_id, selecedDate).ConfigureAwait(false);
        }

        /// <summary>
        /// Save all event schedules
        /// </summary>
        /// <param name="EventSchedules"></param>
        /// <returns></returns>
        public async Task<int> SaveEventSchedulesAll(IList<EventScheduleModel> EventSchedules)
        {
            // Rows whose keys already exist are replaced, and new keys are inserted.
            return await database.InsertOrReplaceAllAsync(dbLock, EventSchedules).ConfigureAwait(false);
        }

        /// <summary>
        /// Get event schedules by primary key
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<List<EventScheduleModel>> GetSchedulesByPK(int id)
        {
            // Matches on the id column, the same filter that GetSchedule uses.
            return await readOnlyDatabase.QuerySaveAsync<EventScheduleModel>($"SELECT * FROM [{nameof(EventScheduleModel)}] WHERE id = ? ", id).ConfigureAwait(false);
        }

        public async Task<int> UpdateModel(EventScheduleModel EventScheduleModel)
        {
            return await database.UpdateAsync(dbLock, EventScheduleModel).ConfigureAwait(false);
        }

        public async Task<int> UpdateModel(List<EventScheduleModel> EventScheduleModel)
        {
            int res = 0;
            // All updates run in one transaction, and res takes the count returned by UpdateAll
            // once the await finishes.
            await database.RunInTransactionSaveAsync(dbLock, (db) =>
            {
                res = db.UpdateAll(EventScheduleModel, false);
            }).ConfigureAwait(false);
            return res;
        }

        public async Task UpdateSelectState(List<int> programIds, bool newSelectState = false)
        {
            // The default false clears the selection for the given ids.
            var newStateAsInt = (newSelectState) ? 1 : 0;
            var query = "UPDATE EventScheduleModel SET is_selected = ? WHERE id IN (";
            var queryEnd = "";
            var parameters = new List<object>();
            parameters.Add(newStateAsInt);
            // Writes one placeholder per id, separated by commas. For ids [4, 9, 11] set to true
            // the SQL ends IN (?, ?, ?) and the parameters are 1, 4, 9, 11.
            for (int i = 0; i < programIds.Count; i++)
            {
                if (i == programIds.Count - 1)
                {
                    queryEnd += "?";
                }
                else
                {
                    queryEnd += "?, ";
                }
                parameters.Add(programIds[i]);
            }
            query += queryEnd + ")";

            await database.ExecuteAsync(dbLock, query, parameters.ToArray()).ConfigureAwait(false);
        }

        #endregion

        #region CLEAR records
        /// <summary>
        /// Clear event schedule
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task DeleteByEventId(int id)
        {
            // Ids of zero or below skip both deletes.
            if (id > 0)
            {
                // Result rows are removed first, then schedule rows, as separate statements.
                await database.ExecuteAsync(dbLock, $"DELETE FROM [{nameof(EventScheduleResultModel)}] WHERE event_id = ?", id).ConfigureAwait(false);
                await database.ExecuteAsync(dbLock, $"DELETE FROM [{nameof(EventScheduleModel)}] WHERE event_id = ?", id).ConfigureAwait(false);
            }
        }

        public async Task EmptyTable()
        {
            // Clears both schedule tables for every event.
            await database.DeleteAllAsync<EventScheduleResultModel>(dbLock).ConfigureAwait(false);
            await database.DeleteAllAsync<EventScheduleModel>(dbLock).ConfigureAwait(false);
        }
        #endregion
    }
}
