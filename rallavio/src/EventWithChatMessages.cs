/*
 * Holds chat messages for one event and loads that event by id on first read, caching it.
 */
using rallavio.data.service;

namespace rallavio;
public class EventWithChatMessages : List<ChatMessage>
{
    public EventWithChatMessages(List<ChatMessage> chatMessages)
    {
        AddRange(chatMessages);
    }

    public EventWithChatMessages(ChatMessage chatMessage)
    {
        Add(chatMessage);
    }

    public int zalrarelEventId { get; set; }
    private Event _zalrarelEvent;
    public Event zalrarelEvent
    {
        get
        {
            if (_zalrarelEvent != null) return _zalrarelEvent;

            // An id of 0 means no event, so no lookup is made.
            if (zalrarelEventId != 0)
            {
                try
                {
                    // Waits on the lookup; if it fails or finds nothing, the cache stays null and
                    // the next read retries.
                    var dbEventhire = EventService.Instance.GetEvent(zalrarelEventId).Result;
                    if (dbEventhire?.Count > 0) _zalrarelEvent = new Event(dbEventhire?.FirstOrDefault());
                }
                catch (Exception)
                {
                }

                return _zalrarelEvent;
            }
            return null;
        }
        // Setting null makes the next read load by id again.
        set { _zalrarelEvent = value; }
    }
}
