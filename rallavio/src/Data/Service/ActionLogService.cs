using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallavio.data.service
{
    /// <summary>
    /// Records that a named action happened for an event and object. LogAction keeps at most one
    /// row per Action, EventId and ObjectId.
    /// </summary>
    public class ActionLogService : EvneZaDatabase
    {
        private static ActionLogService _instance;

        public static ActionLogService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ActionLogService();
                }

                return _instance;
            }
        }

        protected ActionLogService() { }

        /// <summary>
        /// Get all action logs available.
        /// </summary>        
        /// <returns></returns>
        public async Task<List<ActionLogModel>> GetAll()
        {
            return await readOnlyDatabase.QuerySaveAsync<ActionLogModel>("SELECT * FROM [ActionLogModel]").ConfigureAwait(false);
        }

        /// <summary>
        /// Get all actions available to a particular EventId
        /// </summary>
        /// <param name="event_id"></param>
        /// <returns></returns>
        public async Task<List<ActionLogModel>> GetActionByEvent(int event_id)
        {
            return await readOnlyDatabase.QuerySaveAsync<ActionLogModel>("SELECT * FROM [ActionLogModel] WHERE EventId = ?", event_id).ConfigureAwait(false);
        }

        /// <summary>
        /// Get a boolean result of if the action specified is in the Table or not.
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="event_id"></param>
        /// <param name="object_id"></param>
        /// <returns></returns>
        public async Task<bool> GetActionByName(string actionName, int event_id = 0, int object_id = 0)
        {
            // The defaults of 0 for event and object match only rows stored with those values. A
            // row logged under a real event id is not found unless that id is passed.
            return (await readOnlyDatabase.QuerySaveAsync<ActionLogModel>("SELECT * FROM [ActionLogModel] WHERE Action = ? AND EventId = ? AND ObjectId= ?", actionName, event_id, object_id).ConfigureAwait(false)).Any();
        }


        /// <summary>
        /// populate values by just sending action Name and evenId
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="event_id"></param>
        /// <returns></returns>
        public async Task<int> LogAction(string actionName, int event_id)
        {
            // ObjectId is left unset here, so entries from this overload are keyed by action name
            // and event only.
            return await LogAction(new ActionLogModel
            {
                Action = actionName,
                EventId = event_id,
                Date_Updated = DateTime.UtcNow
            }).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Log action constructed ActionLog
        /// </summary>
        /// <param name="act"></param>
        /// <returns></returns>
        public async Task<int> LogAction(ActionLogModel act)
        {
            // When a row with the same Action, EventId and ObjectId exists, only its Date_Updated
            // is refreshed. All other fields of act are ignored in that case.
            var inLog = (await readOnlyDatabase.QuerySaveAsync<ActionLogModel>("SELECT * FROM [ActionLogModel] WHERE Action = ? AND EventId = ? AND ObjectId = ?", act.Action, act.EventId, act.ObjectId).ConfigureAwait(false)).FirstOrDefault();

            if(inLog != null)
            {
                //already in log update it:
                inLog.Date_Updated = act.Date_Updated;                
                return await database.UpdateAsync(dbLock, inLog).ConfigureAwait(false);
            }

            return await database.InsertAsync(dbLock, act).ConfigureAwait(false);
        }

        /// <summary>
        /// Insert a list of LogActions
        /// </summary>
        /// <param name="acts"></param>
        /// <returns></returns>
        public Task<int> InsertAllAsync(List<ActionLogModel> acts)
        {
            // Unlike LogAction, no existing rows are checked. Every item is inserted inside one
            // transaction, and res holds the count from InsertAll.
            return Task.Run(async () =>
            {
                var res = 0;
                await database.RunInTransactionSaveAsync(dbLock, db =>
                {
                    res = db.InsertAll(acts);
                }).ConfigureAwait(false);

                return res;
            }
            );
        }

        /// <summary>
        /// Clears the LogAction table
        /// </summary>
        /// <returns></returns>
        public async Task<int> EmptyTable()
        {
            return await database.DeleteAllAsync<ActionLogModel>(dbLock).ConfigureAwait(false);
        }

    }
}
