/*
 * Builds and holds one event's schedule, split by day. Program items and meetings are fetched,
 * grouped by calendar date, and given one tab per program date. One date is picked for display,
 * and its items become a sorted list of blocks. All reloads go through LoadData. The first load
 * restores the saved tag filter and view state from Preferences under keys built from Event.id, so
 * Event must be set before any load. Picking a tab sets SelectedDate and reloads.
 * UpdateSelectStatus warns about overlapping choices, sends the selection to the server, copies
 * the returned ids into AllSchedule and routes errors through ProcessException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using rallavio.Util;
using System.Resources;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Views;
using System.Linq;
using Microsoft.Maui.Storage;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.Threading;
using FFImageLoading.Helpers;
using System.Net;
using SQLite;
using System.Linq.Expressions;
using rallavio.data;
using rallavio.data.service;
using rallavio.Views.NewScheduleList;

namespace rallavio.ViewModels
{
    /// <summary>
    /// Owns the date tabs, the block list for the selected date and the current filter model.
    /// Dispose releases every BlockModel in the list held at that moment.
    /// </summary>
    public class ScheduleViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Shows the error, warning and confirm dialogs. It is set only in the constructor.
        /// </summary>
        private IDialogService DialogService;

        /// <summary>
        /// Stored from the constructor. The fetch and select methods below get their service from
        /// AppSessionUtil instead, and GetProgramRecord declares a local of the same name that
        /// hides this field.
        /// </summary>
        private IEvnezaService zalrarelService;

        /// <summary>
        /// ALL, PERSONAL and TASKS_ONLY can be saved as the default state. TAGS builds its filter
        /// from SelectedFilter. UNINITIALIZED tells _LoadData that no load has run yet. States are
        /// saved to Preferences as their int values, so reordering or inserting members changes
        /// what a saved value maps to.
        /// </summary>
        public enum ViewState
        {
            ALL,
            PERSONAL,
            TASKS_ONLY,
            TAGS,
            QUERY,
            UNINITIALIZED
        }


        /// <summary>
        /// LoadData routes every load through this requester.
        /// </summary>
        public DataRequester DataRequester { get; private set; } = new DataRequester();

        /// <summary>
        /// Tag filter, mapping a category key to the chosen options. It is saved as JSON under
        /// FilterPreferenceKey when TAGS is entered with at least one entry.
        /// </summary>
        private Dictionary<string, List<CategoryOption>> _selectedFilter = new Dictionary<string, List<CategoryOption>>();

        /// <summary>
        /// A null value means no filtering, which is what the ALL state sets. It is rebuilt by the
        /// SelectedFilter setter and by ChangeState.
        /// </summary>
        private ScheduleFilterModel _filterModel = null;

        private ObservableCollection<TabBarViewModel<DateTime>> _tabButtons;
        /// <summary>
        /// Remembers the state before the last change, so ClearFilter can go back to it.
        /// </summary>
        private ViewState _previousState = ViewState.UNINITIALIZED;
        private ViewState _currentState = ViewState.UNINITIALIZED;
        /// <summary>
        /// MinValue means no date has been chosen yet, which makes _LoadData pick one from the
        /// current time.
        /// </summary>
        private DateTime _selectedDate = DateTime.MinValue;

        /// <summary>
        /// Blocks for the selected date only. They are replaced as a whole on each load and
        /// disposed in Dispose.
        /// </summary>
        private List<BlockModel> blockModels;

        /// <summary>
        /// These flags are computed in GetProgramRecord from the whole schedule across all days,
        /// not just the selected date.
        /// </summary>
        private bool _hasSpeakers;
        private bool _hasTasks;
        private bool _hasCategories;
        private bool _hasPersonal;

        public List<Meeting> AllMeetings { get; set; } = new List<Meeting>();

        /// <summary>
        /// Single-slot lock taken while a block list is built in _loadSelectedDate, so overlapping
        /// loads build one at a time.
        /// </summary>
        private readonly SemaphoreSlim eventsBlocksLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Event is not set here. It must be assigned before LoadData, because the preference keys,
        /// dialogs and block creation all read it.
        /// </summary>
        public ScheduleViewModel(IEvnezaService s, IDialogService ds)
        {
            DialogService = ds;
            zalrarelService = s;

            _tabButtons = new ObservableCollection<TabBarViewModel<DateTime>>();
        }

        /// <summary>
        /// force is passed on to both fetch methods as their isRefreshing argument.
        /// </summary>
        public async Task LoadData(bool force=false)
        {
            await DataRequester.Request(async () => await _LoadData(force), 5);
        }
        public Event Event {  get; set; }

        /// <summary>
        /// When set, the program is fetched for that participant, meetings are skipped, and
        /// UpdateSelectStatus refuses changes by returning false.
        /// </summary>
        public EventParticipant OnBehalf { get; set; }

        public Dictionary<string, List<CategoryOption>> SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                // Setting the filter also rebuilds the filter model from the new dictionary,
                // whatever the current state is.
                SetProperty(ref _selectedFilter, value);

                // Replaces any mode-based model that ChangeState built, until the next ChangeState
                // call.
                _filterModel = new ScheduleFilterModel(value);
                OnPropertyChanged(nameof(FilterModel));
            }
        }

        /// <summary>
        /// Read-only from outside. It is null in the ALL state and changes only through
        /// SelectedFilter or ChangeState.
        /// </summary>
        public ScheduleFilterModel FilterModel
        {
            get
            {
                return _filterModel;
            }
        }

        public ScheduleFilterModel RecommendedFilter { get; set; }

        /// <summary>
        /// One tab per date that has program items. RefreshTabs keeps the tabs in ascending date
        /// order.
        /// </summary>
        public ObservableCollection<TabBarViewModel<DateTime>> TabButtonModels
        {
            get
            {
                return _tabButtons;
            }
        }

        // Meant for the UI's tab control navigation bar
        public TabBarViewModel<DateTime> SelectedTabViewModel
        {
            // Linear search for the tab whose Value equals SelectedDate. It returns null before
            // the first load or when no tab matches.
            get
            {
                foreach(TabBarViewModel<DateTime> tbModel in _tabButtons)
                {
                    if(this.SelectedDate == tbModel.Value)
                    {
                        return tbModel;
                    }
                }

                return null;
            }
            set
            {
                // A null assignment is ignored, so a control clearing its selection does not reset
                // the date.
                if (value != null)
                {
                    SelectedDate = value.Value;
                }
            }
        }

        public ViewState PreviousState
        {
            get { return _previousState; }
        }
        public ViewState CurrentState
        {
            get
            {
                return _currentState;
            }
            // The old state becomes PreviousState only if it differs from the stored previous one.
            // Example: current ALL, previous UNINITIALIZED, set TAGS gives previous ALL. Setting
            // TAGS again gives previous TAGS. Setting PERSONAL from there leaves previous at TAGS,
            // because current and previous were equal.
            private set
            {
                if (_currentState != _previousState)
                {
                    _previousState = _currentState;
                }
                SetProperty(ref _currentState, value);
            }
        }

        public DateTime SelectedDate
        {
            get
            {
                return _selectedDate;
            }
            // Updates IsActive on every tab before raising the change, so only tabs equal to the
            // new date show as active. Setting the date does not reload anything; the tab command
            // calls LoadData afterwards.
            set
            {
                foreach(TabBarViewModel<DateTime> b in this._tabButtons) {
                    b.IsActive = b.Value.Equals(value);
                }
                SetProperty(ref _selectedDate, value);
            }
        }

        /// <summary>
        /// Per-event key, so each event keeps its own default state. Reading it needs a non-null
        /// Event.
        /// </summary>
        private string StatePreferenceKey
        {
            get
            {
                return string.Format("event(id={0}).schedule_viewstate", this.Event.id);
            }
        }
        private string FilterPreferenceKey
        {
            get
            {
                return string.Format("event(id={0}).schedule_filter", this.Event.id);
            }
        }


        /// <summary>
        /// Reads the saved int back as a state, or ALL if nothing has been saved for this event.
        /// Only ALL, PERSONAL and TASKS_ONLY are ever saved by ChangeState.
        /// </summary>
        public ViewState DefaultState
        {
            get
            {
                return (ViewState)Preferences.Get(StatePreferenceKey, (int)ViewState.ALL);
            }
        }

        /// <summary>
        /// The last full program response. UpdateSelectStatus edits the is_selected flags of its
        /// items in place.
        /// </summary>
        public EventScheduleResult AllSchedule { get; set; }

        public List<BlockModel> BlockModels 
        { 
            get
            {
                return blockModels;
            }
            // CurrentBlock is derived from this list, so its change is raised as well.
            set
            {
                SetProperty(ref blockModels, value);
                OnPropertyChanged(nameof(CurrentBlock));
            }
        }

        /// <summary>
        /// Recomputed from the block list and the current UTC time on every read; nothing is
        /// cached.
        /// </summary>
        public BlockModel CurrentBlock
        {
            get
            {
                return GetCurrentBlock(blockModels);
            }
        }

        /// <summary>
        /// ShowSpeakersIcon depends on this flag, so its change is raised too.
        /// </summary>
        public bool HasSpeakers { get { return _hasSpeakers; } set { SetBoolProperty(ref _hasSpeakers, value); OnPropertyChanged(nameof(ShowSpeakersIcon)); } }
        /// <summary>
        /// Also requires the event setting show_speakers_list to be greater than zero, so
        /// Event.settings must be set.
        /// </summary>
        public bool ShowSpeakersIcon { get { return _hasSpeakers && Event.settings.show_speakers_list>0; } }
        public bool HasTasks { get { return _hasTasks; } set { SetBoolProperty(ref _hasTasks, value); } }
        public bool HasCategories { get { return _hasCategories; } set { SetBoolProperty(ref _hasCategories, value); } }
        public bool HasPersonal { get { return _hasPersonal; } set { SetBoolProperty(ref _hasPersonal, value); } }

        /// <summary>
        /// Updates the existing tab collection in place instead of rebuilding it, so tabs for dates
        /// that stay keep their objects. Example: tabs [1,3] with dates {1,2,4}. Tab 3 is marked
        /// for removal. Date 2 is inserted before 3, giving [1,2,3]. Date 4 is appended, giving
        /// [1,2,3,4]. Then 3 is removed, leaving [1,2,4].
        /// </summary>
        private void RefreshTabs(IEnumerable<DateTime> dates)
        {
            // Tabs that are no longer needed
            List<TabBarViewModel<DateTime>> removeFromTabs = new List<TabBarViewModel<DateTime>>();

            // Values that already have tabs
            List<DateTime> haveTabs = new List<DateTime>();

            foreach (TabBarViewModel<DateTime> button in _tabButtons)
            {
                if (!dates.Contains(button.Value))
                {
                    removeFromTabs.Add(button);
                }
                else
                {
                    haveTabs.Add(button.Value);
                }
            }

            foreach (DateTime value in dates)
            {
                if (!haveTabs.Contains(value))
                {
                    // tbModel is declared first so the command's lambda can capture it and read
                    // its Value when tapped.
                    TabBarViewModel<DateTime> tbModel = null; tbModel = new TabBarViewModel<DateTime>()
                    {
                        Value = value,
                        Command = new Command(async () => {
                            // A tap selects the date and then reloads with force false.
                            SelectedDate = tbModel.Value;
                            await LoadData();
                        })
                    };

                    //add to the end of the tabButton, if it is not added. 
                    bool added = false;
                    // Inserts before the first tab with a later date. This keeps the order
                    // ascending as long as it already was.
                    for (int i = 0; i < _tabButtons.Count; i++)
                    {
                        if (_tabButtons[i].Value > value)
                        {
                            _tabButtons.Insert(i, tbModel);
                            added = true;
                            break;
                        }
                    }

                    if (!added)
                    {
                        _tabButtons.Add(tbModel);
                    }
                }
            }

            // Removal runs after insertion, and the insert positions above were chosen with the
            // old tabs still present.
            foreach (TabBarViewModel<DateTime> unusedButton in removeFromTabs)
            {
                _tabButtons.Remove(unusedButton);
            }

            OnPropertyChanged(nameof(TabButtonModels));
        }

        /// <summary>
        /// Forces both fetch methods to refresh.
        /// </summary>
        public async Task RefreshCurrentView()
        {
            await LoadData(true);
        }

        private async Task _LoadData(bool force=false)
        {
            int currentUserID = RootModel.Root.CurrentUser.Id;

            DateTime nowUTC;

            // Runs on the first load only. The saved filter is restored before the default state
            // is applied. ChangeState then replaces the filter model built by the setter, and the
            // restored dictionary stays in SelectedFilter for a later TAGS state.
            if (CurrentState == ViewState.UNINITIALIZED)
            {
                // Have we stored a previously entered filter for this event in local storage?
                string storedFilter = Preferences.Get(FilterPreferenceKey, "");
                if (!string.IsNullOrWhiteSpace(storedFilter))
                {
                    SelectedFilter = JsonConvert.DeserializeObject<Dictionary<string, List<CategoryOption>>>(storedFilter);
                }
                await ChangeState(DefaultState);
            }

            // Program items grouped by their start date. Meetings are limited to confirmed ones
            // (state 1).
            Dictionary<DateTime, List<EventSchedule>> eventScheduleOnDate = await GetProgramRecord(this.Event, force);
            Dictionary<DateTime, List<Meeting>> eventMeetingOnDate = await GetMeetingRecord(this.Event, true, force);

            // No dates means the response was missing or empty. The error is shown, and tabs and
            // blocks keep their previous contents.
            if (eventScheduleOnDate.Keys.Count == 0)
            {
                await DialogService.ShowError(Event.GetLocalizedString("msg.message.error.message"), Event.GetLocalizedString("label.error"), Event.GetLocalizedString("label.ok"), null);
                return;
            }

            // Tabs follow program dates only, so a date with meetings but no program items gets no
            // tab.
            RefreshTabs(eventScheduleOnDate.Keys);

            // Select the tab that contains the current time.
            nowUTC = DateTime.UtcNow;
            
            // A date is picked only when none is selected yet. Later loads keep the user's date.
            if (SelectedDate == DateTime.MinValue)
            {

                // Sorts each date into past, today or future relative to now in the event's time
                // zone. Past tracks the earliest date, and future tracks the nearest one.
                Dictionary<DateTime, bool> conferenceDates = new Dictionary<DateTime, bool>();
                
                DateTime minDate = DateTime.MaxValue;
                DateTime now = DateTime.Now;
                DateTime minNowDateFuture = DateTime.MaxValue;
                DateTime maxNowDate = DateTime.MinValue;
                
                foreach (DateTime displayDate in eventScheduleOnDate.Keys)
                {
                    conferenceDates[displayDate] = false;

                    // Every list was created with at least one item in GetProgramRecord, so the
                    // first item's local start offset is always there to read.
                    TimeSpan timezoneOffset = eventScheduleOnDate[displayDate].FirstOrDefault().start_local.Offset;
                    // UTC now plus the event's offset gives the event's wall-clock time, whose
                    // Date is "today" there.
                    DateTime refDateForTimezone = nowUTC + timezoneOffset;

                    if (DateTime.Compare(displayDate, refDateForTimezone.Date) < 0)
                    {
                        if (DateTime.Compare(displayDate, minDate) < 0)
                        {
                            minDate = displayDate;
                        }
                    }
                    else if (DateTime.Compare(displayDate, refDateForTimezone.Date) > 0)
                    {
                        if (DateTime.Compare(displayDate, minNowDateFuture) < 0)
                        {
                            minNowDateFuture = displayDate;
                        }
                    }
                    else
                    {
                        conferenceDates[displayDate] = true;
                        maxNowDate = displayDate;
                    }
                }

                // The loop's own value for today is replaced by DateUtil's result. Any value other
                // than MaxValue is taken as today.
                maxNowDate = DateUtil.GetCurrentDayWithOffset(eventScheduleOnDate);

                // Priority is today, then the nearest future date, then the earliest past date.
                // Example: dates 10, 11 and 12 with today on 11 picks 11. If DateUtil gives
                // MaxValue and 12 is still ahead, 12 is picked. If every date is past, 10 is
                // picked.
                if (maxNowDate != DateTime.MaxValue)
                {
                    SelectedDate = maxNowDate.Date;
                }
                else if (DateTime.Compare(minNowDateFuture, DateTime.MaxValue) != 0)
                {
                    SelectedDate = minNowDateFuture.Date;
                }
                else
                {
                    SelectedDate = minDate.Date;
                }

                // Falls back to the first key in the dictionary's enumeration order.
                if (SelectedDate == DateTime.MinValue.Date || SelectedDate == DateTime.MaxValue.Date)
                {
                    // Another safety check...for non-conferences or partial conferences
                    // don't skip the MinValue.Date or MaxValue.Date
                    SelectedDate = eventScheduleOnDate.FirstOrDefault().Key;
                }
            }

            // eventScheduleOnDate collects events by date
            // currentProgramSchedule looks at the specific date of selectedDate
            // and gets the events associated with that date
            await Task.Yield();
            // The yield and the 1 ms delay hand control back to the caller before the blocks are
            // built.
            await Task.Delay(1);
            await _loadSelectedDate(eventScheduleOnDate, eventMeetingOnDate);
        }

        /// <summary>
        /// SelectedDate must be a key of the program dictionary, because the indexer below reads it
        /// directly.
        /// </summary>
        private async Task _loadSelectedDate(Dictionary<DateTime, List<EventSchedule>> eventScheduleOnDate, Dictionary<DateTime, List<Meeting>> eventMeetingOnDate)
        {
            List<EventSchedule> currentProgramSchedule = eventScheduleOnDate[SelectedDate];
            List<Meeting> currentMeetingSchedule = new List<Meeting>();

            if (OnBehalf == null)
            {
                bool hasSpeakers = false;
                bool isSelected = false;
                foreach (EventSchedule eventScheduleItem in currentProgramSchedule)
                {
                    hasSpeakers |= eventScheduleItem.is_selectable.GetValueOrDefault();
                    isSelected |= eventScheduleItem.is_selected.GetValueOrDefault();
                }
            }

            // Meetings are added only for the user's own view and only if that date has any.
            if (OnBehalf == null && eventMeetingOnDate.ContainsKey(SelectedDate))
            {
                currentMeetingSchedule = eventMeetingOnDate[SelectedDate];
            }

            // A local list, built completely and then assigned once, so the view sees a single
            // change.
            List<BlockModel> blockModels = new List<BlockModel>();

            try
            {
                // The lock is released in finally, so an exception while building blocks does not
                // leave it held.
                await eventsBlocksLock.WaitAsync();
                Console.Out.WriteLine("ScheduleList CreateEventsView enter lock");

                blockModels.AddRange(CreateBlockModels(currentProgramSchedule, Event));

                IEnumerable<BlockModel> meetingBlocks = currentMeetingSchedule.Select(x => new BlockModel(x, Event));

                blockModels.AddRange(meetingBlocks);
            }
            finally
            {
                eventsBlocksLock.Release();
            }

            Console.Out.WriteLine("ScheduleList CreateEventsView exit lock");

            // Assigning through the property raises the BlockModels and CurrentBlock change
            // notifications.
            BlockModels = blockModels;
        }

        /// <summary>
        /// Splits the items into blocks. With filtering on, each display category becomes one
        /// block. Items with round_id above zero are grouped per round. Selectable items with
        /// round_id zero get one block each, as do non-selectable items with round_id zero that are
        /// not round headers. Items with a negative round_id match none of these groups.
        /// </summary>
        public static IEnumerable<BlockModel> CreateBlockModels(List<EventSchedule> scheduleList, Event _event, bool filterDisplayCategoryItems = true)
        {
            List<BlockModel> displayCategoryBlocks = null;

            if (filterDisplayCategoryItems)
            {
                // Items sharing a display category are shown together in one block
                displayCategoryBlocks = scheduleList
                    .Where(x => !string.IsNullOrWhiteSpace(x.display_category))
                    .GroupBy(x => x.display_category.Trim())
                    .Select(group =>
                    {
                        // The group's first item supplies the block's colour, type and times.
                        EventSchedule first = group.First();
                        BlockModel categoryBlock = new BlockModel(first, _event)
                        {
                            Name = group.Key,
                            IsDisplayCategory = true
                        };
                        BlockItem blockItem = new BlockItem()
                        {
                            BlockColor = first.block_color,
                            DisplayCategory = first.display_category,
                            DisplayType = first.display_type
                        };
                        // With show_in_user_timezone, UTC times are converted to device-local
                        // time. Otherwise the start time and end_local are used as stored.
                        blockItem.StartTime = _event.show_in_user_timezone
                            ? first.start_utc.ToLocalTime().ToString("HH:mm")
                            : first.start.ToString("HH:mm");
                        blockItem.EndTime = _event.show_in_user_timezone
                            ? first.end_utc.ToLocalTime().ToString("HH:mm")
                            : first.end_local.ToString("HH:mm");
                        blockItem.EventSchedules = group.ToList();
                        blockItem.BlockModel = categoryBlock;
                        categoryBlock.FirstBlock = blockItem;
                        categoryBlock.BlockItems.Add(blockItem);
                        return categoryBlock;
                    })
                    .ToList();

                // Categorised items are removed here so they do not also appear in round or single
                // blocks.
                scheduleList = scheduleList.Where(x => string.IsNullOrWhiteSpace(x.display_category)).ToList();
            }

            // Evaluated lazily, so the filter runs again for every round group.
            IEnumerable<EventSchedule> rounds = scheduleList.Where(x => x.display_type == "round");

            List<BlockModel> blocks = scheduleList
                .Where(x => x.round_id > 0)
                .GroupBy(x => x.round_id)
                .Select(group =>
                {
                    BlockModel roundBlock = null;
                    foreach (EventSchedule round in rounds)
                    {
                        // A round's header item is the one whose id equals the round_id shared by
                        // the group's members.
                        if (round.id == group.Key)
                        {
                            roundBlock = new BlockModel(round, _event);
                            break;
                        }
                    }

                    if (roundBlock == null)
                    {
                        // No header item was found, so the items form a generic block named with
                        // the workshops title.
                        roundBlock = new BlockModel(group.ToList(), _event) { Name = ScheduleList.WorkshopsTitle };
                    }
                    else
                    {
                        roundBlock.LoadProgramItems(group.ToList(), _event);
                    }
                    return roundBlock;
                })
                .ToList();

            IEnumerable<BlockModel> selectableBlocks = scheduleList
                .Where(x => x.is_selectable.GetValueOrDefault() && x.round_id == 0)
                .Select(x => new BlockModel(x, _event));

            IEnumerable<BlockModel> otherBlocks = scheduleList
                .Where(x => !x.is_selectable.GetValueOrDefault() && x.display_type != "round" && x.round_id == 0)
                .Select(x => new BlockModel(x, _event));

            blocks.AddRange(selectableBlocks);
            blocks.AddRange(otherBlocks);
            if (displayCategoryBlocks != null)
            {
                blocks.AddRange(displayCategoryBlocks);
            }

            // The sort key is StartTime followed by Order padded to five digits, e.g. Order 7
            // becomes "00007". Blocks with the same StartTime therefore sort by Order.
            return blocks.OrderBy(x => x.StartTime + x.Order.ToString("D5"));
        }

        // Called when filter is set and cleared, it changes the state of the
        // ViewModel
        public async Task Reset()
        {
            await ChangeState(DefaultState);
            await LoadData();
        }

        // Alter visual buttonstates
        public Task ChangeState(ViewState newState)
        {
            CurrentState = newState;

            if (newState == ViewState.ALL)
            {
                _filterModel = null;
            }
            else if(newState == ViewState.TAGS)
            {
                _filterModel = new ScheduleFilterModel(SelectedFilter);
            }
            else
            {
                _filterModel = new ScheduleFilterModel();

                if (newState == ViewState.PERSONAL)
                {
                    _filterModel.CurrentMode = ScheduleFilterModel.FilterMode.PERSONAL;
                }else if (newState == ViewState.TASKS_ONLY)
                {
                    _filterModel.CurrentMode = ScheduleFilterModel.FilterMode.TASKS_ONLY;
                }else if (newState == ViewState.QUERY)
                {
                    _filterModel.CurrentMode = ScheduleFilterModel.FilterMode.QUERY;
                }
            }

            // Only these three states are saved as the default, so TAGS and QUERY never persist
            // across sessions.
            if (newState == ViewState.ALL || newState == ViewState.PERSONAL || newState == ViewState.TASKS_ONLY)
            {
                Preferences.Set(StatePreferenceKey, (int)CurrentState);
            }

            // An empty filter is never written, so clearing the tags leaves the last saved filter
            // in place.
            if(newState == ViewState.TAGS && SelectedFilter.Count > 0)
            {
                Preferences.Set(FilterPreferenceKey, JsonConvert.SerializeObject(SelectedFilter));
            }

            OnPropertyChanged(nameof(FilterModel));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Goes back to the state before the last change unless that was TAGS or UNINITIALIZED, in
        /// which case the saved default is used. It does not reload; the caller must do that.
        /// </summary>
        public Task ClearFilter()
        {
            if (PreviousState != ViewState.TAGS && PreviousState != ViewState.UNINITIALIZED)
            {
                ChangeState(PreviousState);
            }
            else
            {
                ChangeState(DefaultState);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an empty dictionary when the response or its body is null. It also sets
        /// AllSchedule and the four Has flags from the whole result.
        /// </summary>
        private async Task<Dictionary<DateTime, List<EventSchedule>>> GetProgramRecord(Event currentEvent, bool isRefreshing = false)
        {
            Dictionary<DateTime, List<EventSchedule>> eventScheduleOnDate = new Dictionary<DateTime, List<EventSchedule>>();

            EvnezaService zalrarelService = AppSessionUtil.getEvnezaService();

            APIResponse<EventScheduleResult> eventScheduleResponse = null;
            if(OnBehalf != null)
            {
                eventScheduleResponse = await zalrarelService.GetEventProgramOnBehalfAsync(currentEvent.id, OnBehalf.user_id, OnBehalf.participant_id);
            }
            else
            {
                eventScheduleResponse = await zalrarelService.GetEventProgramAsync(currentEvent, isRefreshing);
            }
            AllSchedule = eventScheduleResponse?.Response;

            if(AllSchedule == null)
            {
                // Return empty dictionary
                return eventScheduleOnDate;
            }

            foreach (EventSchedule eventScheduleDataElement in AllSchedule.Result)
            {
                // The key is the date of the item's start.
                DateTime displayDate = eventScheduleDataElement.start.Date;
                if (!eventScheduleOnDate.ContainsKey(displayDate))
                {
                    eventScheduleOnDate[displayDate] = new List<EventSchedule>();
                }

                eventScheduleOnDate[displayDate].Add(eventScheduleDataElement);
            }

            bool hasSpeaker = false;
            bool hasTask = false;
            bool hasPersonal = false;
            foreach (var day in eventScheduleOnDate.Values)
            {
                foreach (var item in day)
                {
                    hasTask |= item.is_task;
                    // Counts only items that are selectable and explicitly not selected. A null
                    // is_selected does not count.
                    hasPersonal |= item.is_selectable == true && item.is_selected == false;
                    foreach (var speaker in item.speakers)
                    {
                        if (speaker.listed)
                        {
                            hasSpeaker = true;
                            // Leaves only the speaker loop; the remaining items are still scanned
                            // for tasks and personal items.
                            break;
                        }
                    }
                }
            }

            HasSpeakers = hasSpeaker;
            // A null category list yields false.
            HasCategories = AllSchedule.Categories?.Count > 0;
            HasTasks = hasTask;
            HasPersonal = hasPersonal;

            return eventScheduleOnDate;
        }

        /// <summary>
        /// Returns an empty map when acting on behalf of someone. Otherwise meetings are grouped by
        /// start date, skipping any whose state is not 1 when confirmedOnly is set.
        /// </summary>
        private async Task<Dictionary<DateTime, List<Meeting>>> GetMeetingRecord(Event _event,  bool confirmedOnly = false, bool isRefreshing = false)
        {
            if (OnBehalf != null)
            {
                return new Dictionary<DateTime, List<Meeting>>();
            }
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            Dictionary<DateTime, List<Meeting>> dateMap = new Dictionary<DateTime, List<Meeting>>();

            List<Meeting> meetings = await evnezaService.GetMeetingsAsync(_event.id, isRefreshing);

            foreach (Meeting meeting in meetings)
            {
                DateTime key = meeting.start.Date;
                if (confirmedOnly && meeting.state != 1)
                {
                    continue;
                }
                if (dateMap.ContainsKey(key))
                {
                    List<Meeting> mDataElement = dateMap[key];
                    mDataElement.Add(meeting);
                    dateMap[key] = mDataElement;
                }
                else
                {
                    List<Meeting> mDataElement = new List<Meeting>();
                    mDataElement.Add(meeting);
                    dateMap.Add(key, mDataElement);
                }
            }

            return dateMap;
        }

        private void GetRecommendedFilterModel()
        {
            // Loads the recommended filter into the categories only when it exists and has
            // entries.
            if (AllSchedule?.recommended_filter != null)
            {
                if (AllSchedule?.recommended_filter.Count > 0)
                {
                    FilterCategoryValues.LoadIntoFilter(this.AllSchedule?.recommended_filter, this.AllSchedule.Categories);
                }

            }
        }

        /// <summary>
        /// First looks for a block on the selected date that started less than 10 minutes ago,
        /// taking the first match in list order. Example: at 10:05 UTC, a block from 10:00 matches
        /// and one from 09:50 does not. Display-category blocks are always skipped.
        /// </summary>
        private BlockModel GetCurrentBlock(List<BlockModel> blocks)
        {
            //Checking blocks of event schedules first 10 minutes, if there is anything is running.  
            BlockModel currentBlockModel = blocks.Where(
                    x => {
                        TimeSpan tSpan = DateTime.UtcNow - x.StartDateUtc;
                        return tSpan.TotalMinutes >= 0 && tSpan.TotalMinutes < 10
                            && (this.SelectedDate == x.StartDate.Date) && !x.IsDisplayCategory;
                        }
                ).FirstOrDefault();

            if (currentBlockModel != null)
            {
                return currentBlockModel;
            }

            //If there is no schedules running, we just take the first block that is coming up after 10 minutes. 
            return blocks.Where(
                    x => DateTime.Compare(x.StartDateUtc, DateTime.UtcNow) >= 0
                         && (this.SelectedDate == x.StartDate.Date) && !x.IsDisplayCategory
                    ).OrderBy(x => x.StartDateUtc).FirstOrDefault();
        }

        /// <summary>
        /// Each line starts with a newline, so several sessions stack in the warning text, e.g.
        /// "\n09:00-10:00 Keynote".
        /// </summary>
        protected string FormatSessionName(EventSchedule eventSchedule)
        {
            if (this.Event.show_in_user_timezone)
            {
                return "\n" + string.Format("{0:HH:mm}-{1:HH:mm} {2}", eventSchedule.start_utc.ToLocalTime(), eventSchedule.end_utc.ToLocalTime(), eventSchedule.name);
            }
            else
            {
                return "\n" + string.Format("{0:HH:mm}-{1:HH:mm} {2}", eventSchedule.start, eventSchedule.end, eventSchedule.name);
            }

        }

        /// <summary>
        /// Updates a selection status
        /// </summary>
        /// <param name="isSelected"></param>
        /// <param name="programItem"></param>
        /// <returns>The selection state reported by the server</returns>
        public virtual async Task<bool> UpdateSelectStatus(bool isSelected, EventSchedule programItem)
        {
            // On-behalf views never call the server and always report false.
            if (OnBehalf != null)
            {
                // Avoid programItem not being refreshed on tap
                await Task.Yield();
                return false;
            }
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            bool isChangeStatus = false;
            ExceptionDispatchInfo CapturedException = null;
            ExceptionDispatchInfo CapturedWebException = null;
            int isCapacityReached = 0;
            try
            {
                // Potentially make a client-side warning
                if (isSelected && AllSchedule?.Result != null)
                {
                    foreach (EventSchedule item in AllSchedule?.Result)
                    {
                        if (item.is_selectable!=null && (bool)item.is_selectable && item.is_selected!=null && (bool)item.is_selected
                            && item.Overlaps(programItem))
                        {
                            String sessionName = this.FormatSessionName(item);

                            // Sub-items listed in implied are added to the same message when they
                            // also overlap the new item.
                            if (item.implied != null) // implies the presence of one or more sub-items
                            {
                                foreach (int impliedSessionID in item.implied)
                                {
                                    EventSchedule impliedSession = AllSchedule?.Result?.Where(X => X.id == impliedSessionID).FirstOrDefault();

                                    if (impliedSession != null && impliedSession.Overlaps(programItem))
                                    {
                                        sessionName += this.FormatSessionName(impliedSession);
                                    }
                                }
                            }

                            string message = Event.GetLocalizedString("message.overlapping-choice-start") + sessionName + "\n" + Event.GetLocalizedString("message.overlapping-choice-end");

                            bool proceed = await DialogService.ShowConfirm(message, Event.GetLocalizedString("label.warning"), Event.GetLocalizedString("label.continue"), Event.GetLocalizedString("label.back"));

                            // Each overlapping item gets its own confirm dialog. Declining any one
                            // returns false before the server is called.
                            if (!proceed)
                            {
                                return false;
                            }
                        }
                    }
                }


                EventScheduleSelectResult eventSelectionState = await evnezaService.SelectProgram(isSelected, programItem);
                // The return value is the server's selected flag, not the requested one.
                isChangeStatus = eventSelectionState.selected;
                // Both id lists are applied to the shared schedule service first and then mirrored
                // into AllSchedule.
                await EventScheduleService.Instance.UpdateSelectState(eventSelectionState.deselected); //color update affected
                await EventScheduleService.Instance.UpdateSelectState(eventSelectionState.selected_ids, true); //color update affected

                // update event data
                foreach (int deselectedId in eventSelectionState.deselected)
                {
                    foreach (EventSchedule eventItem in AllSchedule.Result)
                    {
                        if (eventItem.id == deselectedId)
                        {
                            eventItem.is_selected = false;
                        }
                    }
                }
                foreach (int selectedId in eventSelectionState.selected_ids)
                {
                    foreach (EventSchedule eventItem in AllSchedule.Result)
                    {
                        if (eventItem.id == selectedId)
                        {
                            eventItem.is_selected = true;
                        }
                    }
                }

                // Selecting anything marks that personal items exist.
                if (isSelected)
                {
                    this.HasPersonal = true;
                }
            }
            catch (ProgramItemCapacityException)
            {
                isCapacityReached = 1;
            }
            catch (WebException webEx)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(webEx);
            }
            catch (Exception ex)
            {
                CapturedException = ExceptionDispatchInfo.Capture(ex);
            }
            // A capacity error shows its own dialog. Network and other errors go to
            // ProcessException after the try block, so no exception leaves this method.
            if (isCapacityReached == 1)
            {
                await DialogService.ShowError(Event.GetLocalizedString("message.capacity-reached"), Event.GetLocalizedString("label.error"), Event.GetLocalizedString("label.ok"), null);
            }
            await ProcessException(CapturedException, CapturedWebException);
            return isChangeStatus;
        }

        /// <summary>
        /// At most one dialog is shown: network errors take priority, then other errors, which are
        /// also logged to the error tracker. The result is false on every path.
        /// </summary>
        public async Task<bool> ProcessException(
            ExceptionDispatchInfo CapturedNormalException = null,
            ExceptionDispatchInfo CapturedWebException = null)
        {
            bool any = false;
            Exception CaughtException = CapturedNormalException?.SourceException;
            if (CaughtException is TaskCanceledException)
            {
                // Skip to the inner exception if one is available, it carries the actual cause
                if (CaughtException?.InnerException != null)
                {
                    CaughtException = CaughtException.InnerException;
                }
            }
            WebException webException = ZALRARELContentPage.UnravelException(CaughtException);
            if (webException != null)
            {
                // Clearing this keeps a wrapped network error from also being reported and logged
                // as an unknown error.
                CapturedNormalException = null;
            }
            if (CapturedWebException != null || webException != null)
            {
                if (CapturedWebException != null)
                {
                    webException = CapturedWebException.SourceException as WebException;
                }

                string errorMessage = MessageUtil.getValue("message.networkerror");
                // A plain connection failure shows only the generic text. Other statuses append
                // the exception message.
                if (webException != null && webException.Status != WebExceptionStatus.ConnectFailure)
                {
                    errorMessage += "\n\n" + webException.Message;
                }

                await DialogService.ShowError(errorMessage, MessageUtil.getValue("label.error"), MessageUtil.getValue("label.ok"), null);
            }
            else if (CapturedNormalException != null)
            {
                await DialogService.ShowError(MessageUtil.getValue("message.unknownerror") +
                        "\n\n" + CaughtException?.Message, MessageUtil.getValue("label.error"), MessageUtil.getValue("label.ok"), null);

                Dictionary<string, string> properties = new Dictionary<string, string> { { "where", this.GetType().Name } };
                App.ErrorTracker.LogException(CapturedNormalException.SourceException, true, properties);

            }
            return any;
        }

        /// <summary>
        /// Disposes only the blocks currently held. The lists and tabs themselves are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            if (blockModels != null)
            {
                foreach (BlockModel blockModel in blockModels)
                {
                    blockModel.Dispose();
                }
            }
        }
    }
}
