using System.Collections.ObjectModel;

namespace rallavio;

/// <summary>
/// App-wide state shared by the screens: the signed-in user, the user's events (one instance per
/// event id, kept up to date in place) and the notifications with their unread counts.
/// </summary>
public class RootModel : BindableBase
{
    public static RootModel Root { get; } = new RootModel();

    private SessionUser _currentUser;
    public SessionUser CurrentUser { get => _currentUser; set => SetProperty(ref _currentUser, value); }

    public ObservableCollection<Event> Events { get; } = new ObservableCollection<Event>();

    public List<Notification> Notifications { get; private set; } = new List<Notification>();

    private int _notificationCount;
    public int NotificationCount { get => _notificationCount; set => SetProperty(ref _notificationCount, value); }

    public HashSet<int> OnlineUserIds { get; } = new HashSet<int>();

    public Dictionary<int, Dictionary<string, List<CategoryOption>>> GlobalFilterStateByEventId { get; } = new Dictionary<int, Dictionary<string, List<CategoryOption>>>();

    /// <summary>
    /// Adds new events, drops those no longer listed and, with copyData, refreshes the kept
    /// instances from the new data.
    /// </summary>
    public Task UpdateEvents(IEnumerable<Event> events, bool copyData = true)
    {
        var list = events.ToList();
        foreach (var gone in Events.Where(e => !list.Any(n => n.id == e.id)).ToList())
            Events.Remove(gone);
        foreach (var ev in list)
        {
            var existing = Events.FirstOrDefault(e => e.id == ev.id);
            if (existing == null)
            {
                Events.Add(ev);
                ApplyNotifications(ev);
            }
            else if (copyData && existing != ev)
                existing.CopyData(ev);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the shared instance for the event: the known one refreshed from ev, or ev itself
    /// once added.
    /// </summary>
    public Task<Event> AddOrUpdateEvent(Event ev)
    {
        var existing = Events.FirstOrDefault(e => e.id == ev.id);
        if (existing == null)
        {
            Events.Add(ev);
            ApplyNotifications(ev);
            return Task.FromResult(ev);
        }
        if (existing != ev)
            existing.CopyData(ev);
        return Task.FromResult(existing);
    }

    public Task ProcessUpdates(Updates updates)
    {
        if (updates == null)
            return Task.CompletedTask;
        Notifications = updates.Notifications ?? new List<Notification>();
        NotificationCount = Notifications.Count(n => n.Read == null);
        foreach (var ev in Events)
            ApplyNotifications(ev);
        return Task.CompletedTask;
    }

    private void ApplyNotifications(Event ev)
    {
        ev.Notifications = Notifications.FindAll(n => n.Content.event_id == ev.id);
        var unread = ev.Notifications.FindAll(n => n.Read == null);
        ev.UnreadChatCount = unread.Count(n => n.Content.message_type == PushMessageInfo.NEW_CHAT_MESSAGE);
        ev.UnreadQACount = unread.Count(n => n.Content.message_type == PushMessageInfo.NEW_ANSWER);
        ev.UnreadNotificationCount = unread.Count(n => n.Content.message_type == PushMessageInfo.EVENT_MESSAGE || n.Content.message_type == PushMessageInfo.TASK_UPDATE);
    }

    public void Clear()
    {
        Events.Clear();
        Notifications = new List<Notification>();
        NotificationCount = 0;
        OnlineUserIds.Clear();
        GlobalFilterStateByEventId.Clear();
    }
}
