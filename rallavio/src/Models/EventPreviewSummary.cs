/*
 * Data record summarizing an event for previews: id, name, images, a data type code, and start and
 * end times, each also kept in a UTC variant.
 */
using System;
using SQLite;

namespace rallavio.Models
{
    public class EventPreviewSummary
    {
        public string logo_url { get; set; }
        public string name { get; set; }
        public int data_type { get; set; }
        public string icon_url { get; set; }
        public int id { get; set; }
        public DateTime start { get; set; }
        public DateTime end { get; set; }
        public DateTime start_utc { get; set; }
        public DateTime end_utc { get; set; }
      
    }
}
