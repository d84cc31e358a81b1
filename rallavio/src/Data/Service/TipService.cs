/*
 * Tracks which tip segments have been marked, per event, in the TipInfo table. Reads go through
 * readOnlyDatabase, and writes go through database guarded by dbLock.
 */
using rallavio.data.model;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallavio.data.service
{
    public class TipService: EvneZaDatabase
    {
        public TipService()
            : base() { }

        public async Task<List<TipInfo>> GetAll()
        {
            string sql = "SELECT * FROM [TipInfo]";
            return await readOnlyDatabase.QuerySaveAsync<TipInfo>(sql).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when at least one row matches. The segment is compared by its ToString
        /// name, and event_id defaults to 0.
        /// </summary>
        public async Task<bool> GetTipInfoByName(SegmentName segmentName, int event_id = 0)
        {
            string sql = "SELECT * FROM [TipInfo] WHERE SegmentName = ? AND EventId = ?";
            return (await readOnlyDatabase.QuerySaveAsync<TipInfo>(sql, segmentName.ToString(), event_id).ConfigureAwait(false)).Any();
        }

        public async Task<int> MarkTip(SegmentName segmentName, int event_id)
        {
            // Each call inserts a new row and returns the result of InsertAsync.
            return await database.InsertAsync(dbLock, new TipInfo() { SegmentName = segmentName, EventId = event_id }).ConfigureAwait(false);
        }

        public async Task EmptyTable()
        {
            // After this, GetTipInfoByName returns false for every segment until MarkTip runs
            // again.
            await database.DeleteAllAsync<TipInfo>(dbLock).ConfigureAwait(false);
        }
    }
}
