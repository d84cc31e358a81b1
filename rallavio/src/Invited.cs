/*
 * Models a meeting invitee with its state and cancel reason, a meeting assignee, a wrapper for a
 * slot list, and the invitee state codes.
 */
namespace rallavio;

public class Invited
{
    public int user_id { get; set; }
    public User user { get; set; }
    public int state { get; set; }
    public InvitedCancelReason? reason { get; set; }
    public string reason_text { get; set; }
    public Meeting Meeting { get; set; }
    /// <summary>
    /// Json.NET skips a property whose ShouldSerialize method returns false, so the back reference
    /// to Meeting is never written out.
    /// </summary>
    public bool ShouldSerializeMeeting() => false;

    public EventParticipant ToEventParticipant() => new EventParticipant(user);
}

public class Assignee
{
    public EventParticipant participant { get; set; }
    public string display_name { get; set; }
    public string role { get; set; }
    public string start_time { get; set; }
    public string end_time { get; set; }
}

public class MeetingSlotResponse
{
    public List<MeetingSlot> Result { get; set; }
}

public static class ParticipantMeetingState
{
    public const int REJECTED = -1;
    public const int CONFIRMED = 1;
}

public enum InvitedCancelReason { NotAvailable = 1, NotInterested = 2, Other = 3 }
