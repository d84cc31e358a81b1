/*
 * Carries a code with its event id and name, single-use and used flags, a nullable added flag, an
 * error string and a summary.
 */
using Newtonsoft.Json;

namespace rallavio.Models
{
	public class EventPreview
	{
		public string code { get; set; }
		public string name { get; set; }
		public int event_id { get; set; }
		public bool is_single_use { get; set; }
		public bool used { get; set; }
		public int id { get; set; }
		public bool? added { get; set; }
		public string error { get; set; }
		public EventPreviewSummary summary { get; set; }
	}
}
