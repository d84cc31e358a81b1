/*
 * Describes one attachment as read by Newtonsoft.Json. The JsonProperty attributes map JSON keys
 * that start with digits, which cannot be C# names, onto the URL properties.
 */
using Newtonsoft.Json;

namespace rallavio
{
    public class Attachment
    {
        [JsonProperty("1600_url")] public string URL1600 {get; set;}
        [JsonProperty("220_url")] public string URL220 { get; set; }
        [JsonProperty("64_url")] public string URL64 { get; set; }
        public string media_url { get; set; }
        public string full_url { get; set; }
        public int id { get; set; }
        public string mimetype { get; set; }
        public string uid { get; set; }
        public string status { get; set; }
    }
}
