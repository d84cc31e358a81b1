/*
 * Defines the event list collection, a generic timestamped result wrapper, a weak-reference lookup
 * of live collections by segment and event, and SQLite row types for action logs and key/byte
 * storage. EventCollection plugs into its base class by setting a segment, an event id and an
 * async fetch delegate that asks the service for the current user's events. ActionLogModel
 * converts to and from EventActionLog so logs can be stored as rows and rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FFImageLoading.Maui;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using rallavio.Util;
using SQLite;

namespace rallavio
{
	#region Collections
	public class EventCollection : ResponseCollection<Event>
	{
		public EventCollection() : base()
		{
			SegmentName = SegmentName.Events;
			EventId = 0; // 0 for segments without event_id
			// The delegate ignores its argument, and ConfigureAwait(false) lets the result resume
			// off the UI thread, so code that touches UI with it must marshal back.
			FetchFuncAsync = async ec => {
				var service = AppSessionUtil.getEvnezaService();

				var r = await service.CurrentUserEventsAsync(false).ConfigureAwait(false);
				return r;
			};
		}
	}
    #endregion

    #region Generic
    //Common response and callback stuff
    public class ResultResponse<T>
	{
		public DateTime Fetch_Time { get; set; }
		public List<T> Result { get; set; }
	}

	#endregion


	public class ResponseCollectionTracker
	{
		//Collection instances can be tracked here

		public static void RegisterInstance(IResponseCollection c)
		{
			//Right now it just acts as a dummy since we only store
			//one collection for each segment
		}

		public static IEnumerable<IResponseCollection> GetActiveCollections(SegmentName segment, int eventId)
		{
			var ret = new List<IResponseCollection>();
			// Tuple keys compare by value, so a newly built pair finds an existing entry; an
			// unknown pair returns an empty list, never null.
			if (!_tracker.TryGetValue(new Tuple<SegmentName, int>(segment, eventId), out var active))
				return ret;
			foreach (var target in active)
			{
				// Collected targets are skipped but not removed, so dead references stay in the
				// stored list.
				if (target.IsAlive && target.Target != null)
					ret.Add((IResponseCollection)target.Target);
			}
			return ret;
		}

		private static Dictionary<Tuple<SegmentName, int>, List<System.WeakReference>> _tracker = new Dictionary<Tuple<SegmentName, int>, List<System.WeakReference>>();
	}
#region data_models

	public class ActionLogModel
	{

		public ActionLogModel() { }

		public ActionLogModel(int eventId, EventActionLog act)
		{
			EventId = eventId;
			Action = act.Action;
			Date_Updated = act.Date_Updated;
			ObjectId = act.Object_Id;
		}

		public EventActionLog ToEventActionLog()
		{
			// Id is not carried over, so a log turned back into a model through the two-argument
			// constructor starts with Id 0 and gets a new auto-increment key on insert.
			return new EventActionLog()
			{
				Action = this.Action,
				Date_Updated = this.Date_Updated,
				Object_Id = this.ObjectId,
				Event_Id = this.EventId
			};
		}

		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		/// <summary>
		/// The three Indexed attributes share one name and form a single composite index ordered
		/// EventId, Action, ObjectId, which suits queries that filter by event first.
		/// </summary>
		[Indexed("action_index", 1)]
		public int EventId { get; set; }
		[Indexed("action_index", 2)]
		public string Action { get; set; }
		[Indexed("action_index", 3)]
		public int ObjectId { get; set; }
		public DateTime Date_Updated { get; set; }

	}

	public class LocalStorageItem
	{
		public LocalStorageItem()
		{
		}
		public string Key { get; set; }
		public byte[] Value { get; set; }
	}

	public class SelteLioStoredData
	{

		public SessionUser user { get; set; }
	}
    #endregion data_models

}
