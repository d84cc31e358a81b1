/*
 * Gives the meeting-invite push type an enum value and names the two return-key kinds.
 */
namespace rallavio;

public static class Enums
{
    public enum NotificationType { Meeting = PushMessageInfo.MEETING_INVITE }
}

public enum ReturnButtonType { Search, Go }
