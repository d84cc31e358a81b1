/*
 * Describes a push or notification and how to compare two of them. message_type and event_id take
 * an explicitly assigned value first and otherwise read it from data. One Matches checks the
 * message against an event, a type and an optional detail value; the other compares it with
 * another message entry by entry.
 */
using Newtonsoft.Json;

namespace rallavio;

/// <summary>
/// A push or notification. A push from the device carries everything in data (message_type,
/// event_id, modal and the detail ids such as chatId or newsId); a server notification may set
/// message_type and event_id beside it.
/// </summary>
public class PushMessageInfo
{
    public const int NEW_CHAT_MESSAGE = 1;
    public const int EVENT_MESSAGE = 2;
    public const int MEETING_INVITE = 3;
    public const int MEETING_CONFIRM_OR_REJECT = 4;
    public const int NEW_ANSWER = 5;
    public const int TASK_UPDATE = 6;
    public const int EVENT_ADDED = 7;
    public const int SILENT_UPDATE = 8;

    /// <summary>
    /// These stay null until assigned, which makes the getters below fall back to data.
    /// </summary>
    private int? _message_type, _event_id;

    public int message_type { get => _message_type ?? Int("message_type"); set => _message_type = value; }
    public int event_id { get => _event_id ?? Int("event_id"); set => _event_id = value; }
    public Dictionary<string, object> data { get; set; }

    [JsonProperty("message")]
    public string LocalMessage { get; set; }

    public int news_id => Int("newsId");
    public bool modal => data != null && data.TryGetValue("modal", out var v) && v != null && Convert.ToBoolean(v);

    /// <summary>
    /// Returns 0 when data is null, the key is absent or its value is null. Convert.ToInt32 also
    /// accepts a boxed long or a numeric string, so "42" gives 42.
    /// </summary>
    private int Int(string key) => data != null && data.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v) : 0;

    public bool Matches(int event_id, int message_type, string detail_field = null, string detail_id = null)
    {
        if (this.event_id != event_id || this.message_type != message_type)
            return false;
        if (detail_field == null)
            return true;
        // Compares as text, so a stored number 12 matches a detail_id of "12".
        return data != null && data.TryGetValue(detail_field, out var v) && v?.ToString() == detail_id;
    }

    public bool Matches(PushMessageInfo other)
    {
        // The data counts must agree first, so with equal counts it is enough to look up each key
        // of this data in other. Values are compared by ToString.
        if (other.event_id != event_id || other.message_type != message_type || other.data?.Count != data?.Count)
            return false;
        return data == null || data.All(d => other.data.TryGetValue(d.Key, out var v) && v?.ToString() == d.Value?.ToString());
    }
}

public delegate void PushReceivedEventHandler(PushMessageInfo info);
