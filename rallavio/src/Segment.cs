using SQLite;

namespace rallavio;

[StoreAsText]
public enum SegmentName { Events, Event, Questions, Meetings, Chats, Schedule, MeetingLocations, News, Sponsors, Participants }

/// <summary>
/// When one segment (of one event, or app-wide with EventId 0) was last fetched and last changed
/// on the server; one row per segment and event.
/// </summary>
public class SegmentInfo
{
    [PrimaryKey]
    public string Key { get => SegmentName + "_" + EventId; set { } }
    public SegmentName SegmentName { get; set; }
    public int EventId { get; set; }
    public DateTime last_fetch_server { get; set; }
    public DateTime last_update_server { get; set; }
    public DateTime new_update_server { get; set; }
    public bool Stale => new_update_server > last_update_server;
}
