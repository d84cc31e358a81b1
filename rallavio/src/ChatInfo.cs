/*
 * Holds one chat as both a bindable view object and a SQLite row. Stored columns are plain
 * properties, the unread count raises change notices, and the message and event lists stay out of
 * the table.
 */
using SQLite;

namespace rallavio;

/// <summary>
/// A chat between two users in one event; also the local SQLite row, keyed by the server's id.
/// </summary>
public class Chat : BindableBase
{
    [PrimaryKey]
    public int id { get; set; }
    public DateTime startedOn { get; set; }
    public string name { get; set; }
    public string surname { get; set; }
    /// <summary>
    /// Joins the two names and trims the result, so a null surname leaves no trailing space: name
    /// "X" with null surname gives "X", and both null give an empty string.
    /// </summary>
    public string fullName => (name + " " + surname).Trim();
    public int? questionId { get; set; }
    public string imageUrl { get; set; }
    public int? partnerId { get; set; }
    public int eventId { get; set; }
    public int? answerId { get; set; }
    public int creatorId { get; set; }
    public int total { get; set; }
    public string company { get; set; }
    public string avatarUrl { get; set; }
    public string question { get; set; }
    public string answer { get; set; }
    public string position { get; set; }

    private int _unread;
    /// <summary>
    /// The only property here that notifies listeners; changing any other property raises no event.
    /// </summary>
    public int unread { get => _unread; set => SetProperty(ref _unread, value); }
    public int anonymous { get; set; }
    public DateTime? lastMessageDate { get; set; }

    /// <summary>
    /// [Ignore] keeps both lists out of the table, so rows read back from SQLite have them null
    /// until code fills them.
    /// </summary>
    [Ignore]
    public List<ChatMessage> messages { get; set; }
    [Ignore]
    public List<int> events_connected { get; set; }
}
