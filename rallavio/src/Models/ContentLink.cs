/*
 * Holds a link's target, display text and title as plain settable properties.
 */
using Newtonsoft.Json;

namespace rallavio.Models
{
	public class ContentLink
	{
		public string link { get; set; }

		public string text { get; set; }

		public string title { get; set; }
	}
}
