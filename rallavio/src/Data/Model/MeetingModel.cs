/*
 * Converts a Meeting into a flat SQLite row and back. The constructor serializes nested objects
 * with Json.NET and writes both local times in EventModel's pattern, which carries the offset.
 * Populate undoes each step onto an existing Meeting. A field added to Meeting needs a column here
 * and a line in both methods, or it is lost on the round trip.
 */
using System.Globalization;
using Newtonsoft.Json;
using SQLite;
using static rallavio.data.model.EventModel;

namespace rallavio;

/// <summary>
/// Local SQLite row of a meeting, keyed by the server's id. The initiator, invitees and location
/// are kept as JSON text; the local times as text, so their offset survives.
/// </summary>
public class MeetingModel
{
    [PrimaryKey]
    public int id { get; set; }
    public int event_id { get; set; }
    public int initiator_id { get; set; }
    public string initiator { get; set; }
    public string name { get; set; }
    public string details { get; set; }
    public DateTime start { get; set; }
    public DateTime end { get; set; }
    public DateTimeOffset start_utc { get; set; }
    public DateTimeOffset end_utc { get; set; }
    public string start_local { get; set; }
    public string end_local { get; set; }
    public string invited { get; set; }
    public string location { get; set; }
    public int? location_id { get; set; }
    public int? question_id { get; set; }
    public bool blocked { get; set; }
    public bool cancelled { get; set; }
    public string Cancel_Reason { get; set; }
    public bool can_cancel { get; set; }
    public string virtualroom_url { get; set; }
    public string virtualroom_code { get; set; }

    /// <summary>
    /// Parameterless constructor that sqlite-net uses to create rows when reading.
    /// </summary>
    public MeetingModel() { }

    public MeetingModel(Meeting m)
    {
        id = m.id;
        event_id = m.event_id;
        initiator_id = m.initiator_id;
        // A null initiator is stored as the JSON text null and reads back as null in Populate; the
        // same holds for invited and location.
        initiator = JsonConvert.SerializeObject(m.initiator);
        name = m.name;
        details = m.details;
        start = m.start;
        end = m.end;
        start_utc = m.start_utc;
        end_utc = m.end_utc;
        // Invariant culture keeps the stored text the same on every device, so the invariant
        // ParseExact in Populate can read it back.
        start_local = m.start_local.ToString(DATETIME_FORMAT_WITH_TZ, CultureInfo.InvariantCulture);
        end_local = m.end_local.ToString(DATETIME_FORMAT_WITH_TZ, CultureInfo.InvariantCulture);
        invited = JsonConvert.SerializeObject(m.invited);
        location = JsonConvert.SerializeObject(m.location);
        location_id = m.location_id;
        question_id = m.question_id;
        blocked = m.blocked;
        cancelled = m.cancelled;
        Cancel_Reason = m.Cancel_Reason;
        can_cancel = m.can_cancel;
        virtualroom_url = m.virtualroom_url;
        virtualroom_code = m.virtualroom_code;
    }

    /// <summary>
    /// Fills the Meeting it is given instead of creating one, so code holding that object sees the
    /// stored values; every field is overwritten.
    /// </summary>
    public void Populate(Meeting m)
    {
        m.id = id;
        m.event_id = event_id;
        m.initiator_id = initiator_id;
        m.initiator = JsonConvert.DeserializeObject<User>(initiator);
        m.name = name;
        m.details = details;
        m.start = start;
        m.end = end;
        m.start_utc = start_utc;
        m.end_utc = end_utc;
        // ParseExact throws when the stored text does not match DATETIME_FORMAT_WITH_TZ exactly.
        m.start_local = DateTimeOffset.ParseExact(start_local, DATETIME_FORMAT_WITH_TZ, CultureInfo.InvariantCulture);
        m.end_local = DateTimeOffset.ParseExact(end_local, DATETIME_FORMAT_WITH_TZ, CultureInfo.InvariantCulture);
        m.invited = JsonConvert.DeserializeObject<List<Invited>>(invited);
        m.location = JsonConvert.DeserializeObject<Location>(location);
        m.location_id = location_id;
        m.question_id = question_id;
        m.blocked = blocked;
        m.cancelled = cancelled;
        m.Cancel_Reason = Cancel_Reason;
        m.can_cancel = can_cancel;
        m.virtualroom_url = virtualroom_url;
        m.virtualroom_code = virtualroom_code;
    }
}
