using SQLite;

namespace rallavio.data.service;

public class SegmentInfoService : EvneZaDatabase
{
	private static SegmentInfoService _instance;
    public static SegmentInfoService Instance
    {
        get
        {
            if (_instance == null)
            {
				_instance = new SegmentInfoService();	
			}
            return _instance;
        }
    }
	protected SegmentInfoService() : base()
	{
	}
	/// <summary>
	/// OHA WATCH OUT!!!
	/// VERY BIG TABLE -> ALWAYS USE LIMIT!!!!!!PLEASE!
	/// </summary>
    public async Task<List<SegmentInfo>> GetAll()
	{
		return await readOnlyDatabase.QuerySaveAsync<SegmentInfo>("SELECT * FROM [SegmentInfo]").ConfigureAwait(false);
	}

	public async Task<SegmentInfo> GetSegmentInfoByName(SegmentName segmentName, int event_id = 0)
	{
		var result = await _GetSegmentInfoByName(segmentName, event_id).ConfigureAwait(false);

        if (result == null)
		{
            // Not saved here. last_update_server is one minute later than new_update_server, while
            // a row stored by the batch methods starts with both at MinValue.
            result = new SegmentInfo
            {
                SegmentName = segmentName,
                EventId = event_id,
                //setting this to minvalue is important to trigger new data!
                new_update_server = DateTime.MinValue,
                last_fetch_server = DateTime.MinValue,
                last_update_server = DateTime.MinValue.AddMinutes(1)
            };
        }
		return result;
	}
	private async Task<SegmentInfo> _GetSegmentInfoByName(SegmentName segmentName, int event_id = 0)
	{
		// The name is matched by its ToString text, and a missing event id matches rows stored
		// with 0.
		var results = await readOnlyDatabase.QuerySaveAsync<SegmentInfo>($"SELECT * FROM [SegmentInfo] WHERE SegmentName = ? AND EventId = ?", segmentName.ToString(), event_id).ConfigureAwait(false);
		return results.FirstOrDefault();
    }

	public async Task<int> SaveOrUpdateSegmentInfo(List<Tuple<SegmentName, int>> segments, DateTime serverFetch)
	{
		//this is run on background thread, so Insert or replace will run into database locked issues. do manually...
		int res = 0;
        
        List<SegmentInfo> inserts = new();
		List<SegmentInfo> updates = new();
        foreach (var item in segments)
        {
            var segmentName = item.Item1;
            var event_id = item.Item2;
			// Lookups run before the transaction, one query per pair. A pair listed twice is
			// looked up twice, so a pair with no row goes into inserts twice.
			var result = await _GetSegmentInfoByName(segmentName, event_id).ConfigureAwait(false);
			if (result == null)
			{
				result = new SegmentInfo
				{
					SegmentName = segmentName,
					last_fetch_server = serverFetch,
                    //setting this to minvalue is important to trigger new data!
                    new_update_server = DateTime.MinValue,
					last_update_server = DateTime.MinValue,
                    EventId = event_id
                };
				inserts.Add(result);
			}
			else
			{
				// Only the fetch time changes on an existing row; the update dates are kept.
				result.last_fetch_server = serverFetch;
                updates.Add(result);
			}
		}
		// Inserts and updates are written together under dbLock in one transaction. res adds up
		// the row counts from both.
		_ = await database.RunInTransactionSaveAsync(dbLock, db =>
        {
			if (inserts.Count > 0)
				res += db.InsertAll(inserts, false);
			if (updates.Count > 0)
				res+= db.UpdateAll(updates, false);
        }).ConfigureAwait(false);

        return res;
    }
    /// <summary>
    /// This is documented as part of a schedule query to check for updates. Using the last_update_server per segmentname we query a webserver for new info
    /// The reason why we store this in the client is to be able to quickly check for changes in data. as this uses minimal bytes and yet provides a segment overview for newest info by datetime
    /// </summary>
    public async Task<int> SaveOrUpdateSegmentInfoLastUpdate(List<Tuple<SegmentName, int, DateTime?>> segments)
	{
		//this is run on background thread, so Insert or replace will run into database locked issues. do manually...
		int res = 0;
        
        List<SegmentInfo> inserts = new();
		List<SegmentInfo> updates = new();
        foreach (var item in segments)
        {
			var segmentName = item.Item1;
			var event_id = item.Item2;
			// A missing server date is stored as MinValue.
			var serverUpdate = item.Item3 == null ? DateTime.MinValue : item.Item3.Value;
			var result = await _GetSegmentInfoByName(segmentName, event_id).ConfigureAwait(false);
			if (result == null)
			{
				result = new SegmentInfo
				{
					SegmentName = segmentName,
					new_update_server = serverUpdate,
					last_update_server = serverUpdate,
					last_fetch_server = DateTime.MinValue,
                    EventId = event_id
                };
				inserts.Add(result);
			}
			else
			{
                // Only new_update_server changes on an existing row; last_update_server keeps its
                // old value. A new row starts with both set to the same date.
                result.new_update_server = serverUpdate;
                updates.Add(result);
			}
		}
        _ = await database.RunInTransactionSaveAsync(dbLock, db =>
        {
			if (inserts.Count > 0)
                res += db.InsertAll(inserts, false);
			if (updates.Count > 0)
                res+= db.UpdateAll(updates, false);
        }).ConfigureAwait(false);

        return res;
    }

	public async Task<int> SaveOrUpdateSegmentInfo(SegmentName segmentName, int event_id, DateTime serverFetch)
	{
		var list = new List<Tuple<SegmentName, int>>();
		list.Add(Tuple.Create(segmentName, event_id));
		return await SaveOrUpdateSegmentInfo(list, serverFetch).ConfigureAwait(false);
	}
	public async Task<int> SaveOrUpdateSegmentInfo(SegmentInfo Model)
		{
			// A single model is written with InsertOrReplaceAsync, so the read-then-write split is
			// not used here.
			return await database.InsertOrReplaceAsync(dbLock, Model).ConfigureAwait(false);
		}

	/// <summary>
	/// Should never be used!! Tis here for debug purposes
	/// </summary>
	public async Task EmptyTable()
	{
		await database.DeleteAllAsync<SegmentInfo>(dbLock).ConfigureAwait(false);
	}
}
