/*
 * Caches the paging counters and filter data of one participant-list response per event as a
 * SQLite row. Counts and offsets are copied as numbers. Timing, categories and the recommended
 * filter are stored as JSON text.
 */
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventParticipantResultModel
    {
        /// <summary>
        /// Keyed by event id, so the table holds at most one such summary per event.
        /// </summary>
        [SQLite.PrimaryKey]
        public int event_id { get; set; }

        public int count { get; set; }

        public int total_offset { get; set; }

        public string start_at { get; set; }

        public int total_count { get; set; }

        public string timing { get; set; }

        public int offset { get; set; }

        public string categories { get; set; }

        public string recommended_filter { get; set; }

        public EventParticipantResultModel()
        {

        }
        public EventParticipantResultModel(EventParticipantResult RestData, int EventId, string queryParamValue)
        {
            event_id = EventId;
            count = RestData.count;
            total_count = RestData.total_count;
            offset = RestData.offset;
            total_offset = RestData.total_offset;
            timing = JsonConvert.SerializeObject(RestData.timing);
            categories = JsonConvert.SerializeObject(RestData.categories);
            recommended_filter = JsonConvert.SerializeObject(RestData.recommended_filter);
        }
    }
}
