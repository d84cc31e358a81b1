using rallavio.Util;

namespace rallavio;

/// <summary>
/// Meeting slots split into day tabs: SetSlots makes one tab per day (event time, or the user's
/// when the event says so) and shows the slots of SelectedDay in SlotGrid.
/// </summary>
public abstract class MeetingSlotsViewModel : BindableBase
{
    protected readonly EvnezaService service;
    protected readonly IDialogService dialogService;
    List<MeetingSlot> slots = new List<MeetingSlot>();
    DateTime? selectedDay;
    MeetingSlot selectedSlot;

    protected MeetingSlotsViewModel(EvnezaService s, IDialogService ds)
    {
        service = s;
        dialogService = ds;
    }

    public Event Event { get; set; }
    public MeetingSlotGridViewModel SlotGrid { get; } = new MeetingSlotGridViewModel();
    public List<TabBarViewModel<DateTime>> DayButtonModels { get; private set; } = new List<TabBarViewModel<DateTime>>();
    public bool NoSlotsError { get; private set; }

    public DateTime? SelectedDay
    {
        get => selectedDay;
        set
        {
            SetProperty(ref selectedDay, value);
            foreach (var button in DayButtonModels)
            {
                button.IsActive = button.Value == value;
            }
            SlotGrid.MeetingSlots = slots.Where(s => Day(s) == value).ToList();
        }
    }

    public MeetingSlot SelectedSlot
    {
        get => selectedSlot;
        set
        {
            SetProperty(ref selectedSlot, value);
            SlotGrid.SelectedSlot = value;
            OnPropertyChanged("CanSubmit");
        }
    }

    DateTime Day(MeetingSlot slot) => Event.show_in_user_timezone ? slot.start_utc.ToLocalTime().Date : slot.Start.Date;

    protected void SetSlots(List<MeetingSlot> meetingSlots, DateTime? preferredDay)
    {
        slots = meetingSlots;
        var days = slots.Select(Day).Distinct().OrderBy(d => d).ToList();
        DayButtonModels = days.Select(day => new TabBarViewModel<DateTime> { Value = day, Command = new Command(() => SelectedDay = day) }).ToList();
        NoSlotsError = slots.Count == 0;
        OnPropertyChanged(nameof(NoSlotsError));
        SelectedDay = preferredDay.HasValue && days.Contains(preferredDay.Value.Date) ? preferredDay.Value.Date : days.FirstOrDefault();
        OnPropertyChanged(nameof(DayButtonModels));
    }
}

/// <summary>
/// Picks a time for a meeting with the invited people: their common free slots per day and the
/// event's meeting points. A tapped slot becomes SelectedSlot.
/// </summary>
public class CreateInviteViewModel : MeetingSlotsViewModel
{
    public CreateInviteViewModel(EvnezaService s, IDialogService ds) : base(s, ds)
    {
        SlotGrid.SelectCommand = new Command(slot => SelectedSlot = slot as MeetingSlot);
    }

    public List<EventParticipant> Invited { get; set; }
    public MeetingPointsResult MeetingPoints { get; private set; }
    public bool CanSubmit => SelectedSlot != null;

    /// <summary>
    /// With a scheduleContextId, the first day holding a slot of that programme item is shown.
    /// </summary>
    public async Task LoadData(int scheduleContextId)
    {
        var slots = await service.GetMeetingAvailabilityAsync(Event.id,
            Invited.Where(p => p.speaker_id == 0).Select(p => p.user_id).ToList(),
            Invited.Where(p => p.speaker_id > 0).Select(p => p.speaker_id).ToList());
        MeetingPoints = await service.GetEventMeetingPointAsync(Event.id);
        var contextSlot = slots.FirstOrDefault(s => scheduleContextId > 0 && s.Program_id == scheduleContextId);
        SetSlots(slots, contextSlot == null ? SelectedDay : (Event.show_in_user_timezone ? contextSlot.start_utc.ToLocalTime().Date : contextSlot.Start));
    }
}

/// <summary>
/// The user's own slots; tapping a free slot blocks it for meetings, tapping a blocked one frees it.
/// </summary>
public class ManageMeetingAvailabilityViewModel : MeetingSlotsViewModel
{
    public ManageMeetingAvailabilityViewModel(EvnezaService s, IDialogService ds) : base(s, ds)
    {
        SlotGrid.SelectCommand = new Command(async slot => await ToggleBlocked((MeetingSlot)slot));
    }

    public DataRequester DataRequester { get; } = new DataRequester();

    public async Task LoadData()
    {
        await DataRequester.Request(async () => SetSlots(await service.GetMeetingAvailabilityAsync(Event.id), SelectedDay), 5);
    }

    async Task ToggleBlocked(MeetingSlot slot)
    {
        try
        {
            if (slot.Self_blocked > 0)
            {
                var meetings = await service.GetMeetingsAsync(Event.id, true);
                var block = meetings.FirstOrDefault(m => m.blocked && m.start_utc == slot.start_utc);
                if (block != null)
                    await service.DeleteMeetingAsync(block);
            }
            else if (slot.Self_available > 0 && slot.Self_busy == 0 && !slot.mendatory_session)
                await service.BlockMeetingSlotAsync(Event, slot);
            else
                return;
        }
        catch (Exception)
        {
            await dialogService.ShowError(Event.GetLocalizedString("message.networkerror"), Event.GetLocalizedString("label.error"), Event.GetLocalizedString("label.ok"), null);
        }
        await LoadData();
    }
}

/// <summary>
/// Declining a meeting: Reject_code is the chosen reason (1 not available, 2 not interested,
/// 3 other, 4 propose another time), Reason the user's own words, required for "other".
/// </summary>
public class RejectViewModel : BindableBase
{
    int reject_code;
    string reason;

    public Event Event { get; set; }
    public Meeting Meeting { get; set; }

    public Dictionary<int, string> Reasons { get; } = new Dictionary<int, string>
    {
        { 1, "label.unavailable.at.that.time" }, { 2, "label.not.interested" }, { 3, "label.other" }, { 4, "label.reschedule" }
    };

    public Dictionary<int, string> Reasons_Subheading { get; } = new Dictionary<int, string>
    {
        { 1, "label.unavailable.at.that.time.description" }, { 2, "label.not.interested.description" },
        { 3, "label.other.description" }, { 4, "label.reschedule.description" }
    };

    public Dictionary<int, string> Reasons_icon { get; } = new Dictionary<int, string>
    {
        { 1, "calendar_icon.png" }, { 2, "ic_cancel.png" }, { 3, "eventchat.png" }, { 4, "eventschedules.png" }
    };

    public int Reject_code
    {
        get => reject_code;
        set
        {
            SetProperty(ref reject_code, value);
            OnPropertyChanged(nameof(Reject_text));
            OnPropertyChanged(nameof(RejectHeaderString));
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public string Reason
    {
        get => reason;
        set
        {
            SetProperty(ref reason, value);
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public bool is_reschedule_flow => Reject_code == 4;
    public bool CanSubmit => Reject_code > 0 && Reject_code != 4 && (Reject_code != 3 || !string.IsNullOrWhiteSpace(Reason));
    public string Reject_text => Reasons.TryGetValue(Reject_code, out var key) ? Event.GetLocalizedString(key) : null;
    public string RejectHeaderString => Reject_text ?? Event.GetLocalizedString("label.reject");
    public string RejectButtonLabel => Event.GetLocalizedString("label.reject");
}

/// <summary>
/// The messages of a chat, newest first: a flat list for one event, or groups per event
/// (MixMessageItems). A change is signalled by the property name; the page then sets the list anew.
/// </summary>
public class ChatDetailViewModel : BindableBase
{
    public List<ChatMessage> MessageItems { get; private set; }
    public List<EventWithChatMessages> MixMessageItems { get; private set; }

    public void InsertMessageList(List<ChatMessage> messages)
    {
        MessageItems = messages;
        OnPropertyChanged(nameof(MessageItems));
    }

    public void InsertMessageList(List<EventWithChatMessages> groups)
    {
        MixMessageItems = groups;
        OnPropertyChanged(nameof(MixMessageItems));
    }

    public void InsertMessageItem(ChatMessage message)
    {
        if (MixMessageItems == null)
        {
            MessageItems ??= new List<ChatMessage>();
            MessageItems.Insert(0, message);
            OnPropertyChanged(nameof(MessageItems));
            return;
        }
        if (MixMessageItems.FirstOrDefault()?.zalrarelEventId == message.eventId)
            MixMessageItems[0].Insert(0, message);
        else
            MixMessageItems.Insert(0, new EventWithChatMessages(message) { zalrarelEventId = message.eventId });
        OnPropertyChanged(nameof(MixMessageItems));
    }
}
