/*
 * Groups schedule entries, or a single meeting, into one block of the schedule list, with one
 * BlockItem per entry, and owns the selection, filter and expand state for those items. The
 * schedule constructors copy times from the first entry through InitBlockDateTimes, then
 * LoadProgramItems builds the items and sets the first values of HasSelectedSessions and
 * CanSelectMore. SelectItem, UnSelectItems and FixState keep each item's IsSelected and IsVisible
 * in step with its EventSchedule.is_selected. Items call FixState back when their schedule is
 * unselected. Filtering sets each item's InFilter and counts the items it excludes, colors are
 * worked out from the items' colors and selection, and Dispose disposes every item and drops the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Data.Common;
using System.Windows.Input;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Acr.UserDialogs;

using rallavio.Util;

namespace rallavio.Views.NewScheduleList
{
    public class BlockModel : INotifyPropertyChanged, IDisposable
    {
        #region Private values
        private string _round_choice_label;
        private Color _blockColor;
        /// <summary>
        /// Backing field for FirstBlock. It is public, so code elsewhere can also write it
        /// directly.
        /// </summary>
        public BlockItem _firstBlock;
        private bool _expanded;

        private ScheduleFilterModel _filter;
        private int _filteredOut;

        private bool _selectSession;

        #endregion
        
        #region Public values
        public Event CurrentEvent { get; private set; }

        public int Id { get; set; }

        public int Order { get; set; }

        public string Name { get; set; }

        public bool IsRound { get; set; }

        public bool IsDisplayCategory { get; set; }

        public string Round_choice_label
        {
            get
            {
                // When no label has been set (null, empty or whitespace), a localized default is
                // returned. This is the tap-to-select text when workshop selection is on and at
                // least one item is selectable, otherwise the session-overview text. CurrentEvent
                // and BlockItems must be set when this is read.
                if (String.IsNullOrWhiteSpace(_round_choice_label))
                {
                    if (CurrentEvent.settings.workshop_selection && BlockItems.Any(x => x.IsSelectable))
                    {
                        return CurrentEvent.GetLocalizedString("label.tap-to-select-workshop");
                    }
                    else
                    {
                        return CurrentEvent.GetLocalizedString("label.session-overview");
                    }
                }
                else return _round_choice_label;
            }
            set { _round_choice_label = value; }
        }

        /// <summary>
        /// Starts as true, so the block counts as matching until a filter on a round block says
        /// otherwise.
        /// </summary>
        private bool _inFilter = true;
        public bool InFilter
        {
            get
            {
                return _inFilter;
            }
            set
            {
                _inFilter = value;
                OnPropertyChanged(nameof(InFilter));
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Only reflects InFilter, which is why the InFilter setter also notifies IsVisible.
        /// </summary>
        public bool IsVisible => InFilter;

        public string StartTime { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime StartDateUtc { get; set; }

        public string EndTime { get; set; }

        public DateTime EndDate { get; set; }

        public DateTime EndDateUtc { get; set; }

        public Color BlockColor
        {
            get
            {
                // Without an explicit color, the first item decides. Its color string is parsed if
                // present, otherwise PrimaryColor is used for non-round blocks and SecondaryColor
                // for rounds. A block with no items gets PrimaryColor. BlockItems must not be null
                // while no color is set.
                if (_blockColor == null)
                {
                    var blockItem = BlockItems.FirstOrDefault();
                    if (blockItem != null)
                    {
                        return (!String.IsNullOrWhiteSpace(blockItem.BlockColor) ? ViewUtil.parseColor(blockItem.BlockColor)
                                                                                   : ((!IsRound) ? ScheduleList.PrimaryColor : ScheduleList.SecondaryColor));
                    }
                    return ScheduleList.PrimaryColor;
                }
                return _blockColor;
            }
            set
            {
                _blockColor = value;
                OnPropertyChanged(nameof(BlockColor));
                // BackgroundColor is notified because it reads BlockColor.
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }

        public Color BackgroundColor
        {
            get
            {
                // Precedence is: a meeting block is white; else the first selected item's
                // ComputedBlockColor; else BlockColor; then the later item-based fallbacks.
                if (Meeting != null)
                    return Colors.White;

                if (this.BlockItems != null)
                {
                    if (this.BlockItems.Any(x => x.IsSelected))
                    {
                        // Takes the first selected item in collection order. For example, with A
                        // unselected and red and B selected and green, the result is green.
                        return this.BlockItems.Where(x => x.IsSelected).First().ComputedBlockColor;
                    }
                }
                
                var block_color = this.BlockColor;
                if (block_color != null)
                {
                    return block_color;
                }

                if (this.BlockItems != null && this.BlockItems.Count > 0)
                {
                    if (this.BlockItems.All(x => !String.IsNullOrEmpty(x.BlockColor)))
                    {
                        return ViewUtil.parseColor(this.BlockItems.First().BlockColor);
                    }
                }

                if (this.BlockItems != null)
                {
                    if (this.BlockItems.All(x => x.IsSelectable))
                    {
                        return ScheduleList.SecondaryColor;
                    }
                }
                
                return ScheduleList.PrimaryColor;
            }
        }

        public Color TextColor
        {
            get
            {
                // Meeting blocks use the configured meeting color for text.
                if (Meeting != null)
                    return Configuration.MEETING_BACKGROUND_COLOR;

                // When every item is a break, the text takes the background color. All() returns
                // true on an empty collection, so an empty block takes this branch too.
                if (this.BlockItems != null && this.BlockItems.All(x => x.DisplayType == "break"))
                {
                    return this.BackgroundColor;
                }
                return Colors.White;
            }
        }

        /// <summary>
        /// LoadProgramItems replaces this collection as a whole, and Dispose sets it to null.
        /// </summary>
        public ObservableCollection<BlockItem> BlockItems { get; set; }

        public BlockItem FirstBlock { 
            get { 
                return _firstBlock; 
            } 
            set { 
                _firstBlock = value; 
            } 
        }

        public Meeting Meeting { get; set; }

        private string formatSpeakers(List<Speaker> speakers)
        {
            // Returns null for no speakers or for more than five. Blank names are skipped, and
            // each remaining name gets a ", " prefix that is cut off at the end. For example,
            // names "X", " ", "Y" build ", X, Y", which becomes "X, Y". When every name is blank,
            // an empty string is returned.
            if (speakers == null || speakers.Count == 0)
                return null;

            if (speakers.Count > 5)
                return null;

            string str = string.Empty;
            foreach (var speaker in speakers)
            {
                if (string.IsNullOrWhiteSpace(speaker.name))
                    continue;
                    
                str += $", {speaker.name}";
            }

            return str.Length > 2 ? str.Substring(2) : str;
        }

        private string FormatInvited(List<Invited> invited, User initiator)
        {
            // The initiator is listed first, then each invited user, so invited must not be null.
            // More than five people gives null. The current user is left out by Id, so with an
            // initiator and two invitees, one of them the current user, the result is the other
            // two full names.
            var users = new List<UserInfo>();
            users.Add(initiator);
            users.AddRange(invited.Select(x => x.user));

            if (users.Count == 0)
                return null;

            if (users.Count > 5)
                return null;

            var currentUser = AppSessionUtil.getEvnezaService().CurrentUser;
            return String.Join(", ", users.Where(x => x.Id != currentUser.Id).Select(x => x.Fullname));
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Builds a block from one entry. order must have a value, because Nullable.Value throws
        /// when it is null.
        /// </summary>
        public BlockModel(EventSchedule firstItem, Event currentEvent)
        {
            CurrentEvent = currentEvent;

            Id = firstItem.id;
            Order = firstItem.order.Value;
            Name = firstItem.name;
            // Only the "round" display type marks the block as a round, which changes the fallback
            // color in BlockColor.
            IsRound = (firstItem.display_type == "round");
            Round_choice_label = firstItem.round_choice_label;

            InitBlockDateTimes(firstItem, currentEvent);

            if (!string.IsNullOrWhiteSpace(firstItem.block_color))
            {
                // Stored through the setter so the BlockColor getter returns it instead of
                // deriving a color from the items.
                BlockColor = ViewUtil.parseColor(firstItem.block_color);
            }

            LoadProgramItems(new List<EventSchedule>() { firstItem }, currentEvent);
        }

        /// <summary>
        /// Builds a block from a list of entries. The first entry supplies Order and the times, so
        /// the list must not be empty, and Id and Name are not set here.
        /// </summary>
        public BlockModel(List<EventSchedule> programItems, Event currentEvent)
        {
            CurrentEvent = currentEvent;

            var eventSchedule = programItems[0];

            Order = eventSchedule.order.Value;
            IsRound = (programItems.Count > 0);
            InitBlockDateTimes(eventSchedule, currentEvent);

            LoadProgramItems(programItems, currentEvent);
        }

        public void LoadProgramItems(List<EventSchedule> programItems, Event currentEvent)
        {
            // Builds one item per entry, in list order. EventSchedule is assigned after IsSelected
            // in the initializer, so the selection handler is attached only once the first values
            // are in place.
            this.BlockItems = new ObservableCollection<BlockItem>(programItems.Select(x =>
            {
                var item = new BlockItem
                {
                    BlockColor = x.block_color,
                    DisplayCategory = x.display_category,
                    DisplayType = x.display_type,
                    IsTask = x.is_task,
                    Location = x.location,
                    Name = x.name,
                    IsFull = x.is_full.GetValueOrDefault(),
                    Speakers = formatSpeakers(x.speakers),
                    StartTime = !currentEvent.show_in_user_timezone ? x.start.ToString("HH:mm") : x.start_utc.ToLocalTime().ToString("HH:mm"),
                    EndTime = !currentEvent.show_in_user_timezone ? x.end?.ToString("HH:mm") ?? "" : x.end_utc.ToLocalTime().ToString("HH:mm"),
                    IsSelectable = x.is_selectable.GetValueOrDefault(),
                    IsSelected = x.is_selected.GetValueOrDefault(),
                    IsFavorite = x.is_favorite,
                    BlockModel = this,
                    EventSchedule = x,
                    Order = x.order,
                    Id = x.id,
                    HasNoDetail = x.HasNoDetail,
                };

                return item;
            }));
            // FirstBlock is null when the list is empty.
            FirstBlock = BlockItems.FirstOrDefault();
            HasSelectedSessions = BlockItems.FirstOrDefault(x => x.IsSelected) != null;
            this.OnPropertyChanged(nameof(HasSelectedSessions));

            // Works only after the items exist, because it compares unselected items against the
            // selected ones.
            this.CanSelectMore = CanSelectMoreItems();

            this.OnPropertyChanged(nameof(HasSelectedSessions));

        }

        #endregion

        #region Filter functions

        public bool Expanded
        {
            get { return _expanded; }
            set
            {
                _expanded = value;
                this.OnPropertyChanged(nameof(Expanded));
                // FilteredOut is notified as well as Expanded, so bindings that read the count
                // refresh when the block expands or collapses.
                this.OnPropertyChanged(nameof(FilteredOut));
            }
        }

        public ScheduleFilterModel Filter
        {
            set
            {
                _filter = value;
                // Assigning a filter applies it to the items straight away, and assigning null
                // clears filtering.
                ApplyFilter(_filter);
                OnPropertyChanged(nameof(Filter));
            }
            get
            {
                return _filter;
            }
        }

        public int FilteredOut
        {
            get { return _filteredOut; }
            set { _filteredOut = value; }
        }

        public int InFilterCount
        {
            get
            {
                // Uses the count stored by the last ApplyFilter. For example, 5 items with 2
                // excluded gives 3.
                return BlockItems.Count - _filteredOut;
            }
        }

        public bool HasSelectedSessions { get; set; }

        public bool CanSelectMore
        {
            get { return _selectSession; }
            set { _selectSession = value; }
        }

        public void ApplyFilter(ScheduleFilterModel filter)
        {
            int count = 0;
            // A null filter resets the items through ClearFilter and leaves count at 0, so
            // FilteredOut becomes 0.
            if (filter == null)
            {
                ClearFilter();
            }
            else
            {
                foreach (BlockItem bi in BlockItems)
                {
                    // Items without an EventSchedule, such as the meeting row, keep their InFilter
                    // and are not counted.
                    if (bi.EventSchedule != null)
                    {
                        bi.InFilter = filter.matches(bi.EventSchedule);
                        count += ((bi.InFilter) ? 0 : 1);
                    }
                }
            }
            FilteredOut = count;
            OnPropertyChanged(nameof(FilteredOut));
            OnPropertyChanged(nameof(InFilterCount));

            // Only round blocks test the filter against the block itself. Non-round blocks keep
            // their current InFilter.
            if (IsRound)
                InFilter = (filter == null || filter.matches(this));
        }

        private void ClearFilter()
        {
            foreach (BlockItem bi in BlockItems)
            {
                bi.InFilter = true;
                // When collapsed, the raw visible flag is reset, so IsVisible then shows only
                // selected items and favorites.
                if (!Expanded)
                {
                    bi.IsVisible = false;
                }
            }
            InFilter = true;
        }
        #endregion

        #region Commands

        public ICommand ToggleSelection => new Command(() =>
        {
            // Flips the expand state, then recomputes the selection flags before the items'
            // visibility is toggled.
            Expanded = !Expanded;
            HasSelectedSessions = BlockItems.FirstOrDefault(x => x.IsSelected) != null;
            CanSelectMore = CanSelectMoreItems();
            OnPropertyChanged(nameof(HasSelectedSessions));
            OnPropertyChanged(nameof(CanSelectMore));

            // Empty placeholder rows are left out of the visibility toggle.
            foreach (var blockItem in BlockItems.Where(x => !(x is EmptyBlockItem)))
            {
                // Each item's raw flag is set to the inverse of the IsVisible getter. An
                // unselected, non-favorite item with a false raw flag becomes true and is shown. A
                // selected item gets a false raw flag but stays visible through its selection.
                blockItem.IsVisible = !blockItem.IsVisible;
                blockItem.OnPropertyChanged(nameof(BlockItem.NextItemVisible));
            }
        });

        public void FixState(BlockItem bi)
        {
            // Called by an item whose schedule has just been unselected. If any item is still
            // selected, the first one is selected again through SelectItem; otherwise
            // UnSelectItems runs on the calling item.
            var selectedBi = BlockItems.FirstOrDefault(x => x.IsSelected);
            if (selectedBi != null)
                SelectItem.Execute(selectedBi);
            else
                UnSelectItems.Execute(bi);
        }

        public ICommand SelectItem => new Command<object>((blockItem) =>
        {
            // The parameter must be a BlockItem, because the cast throws on any other type.
            var selectedBlockItem = (BlockItem)blockItem;

            foreach (var item in BlockItems)
            {
                if (item.EventSchedule != null)
                {
                    // Resyncs every schedule-backed item from its schedule's is_selected, which
                    // must not be null, and shows only the selected ones.
                    item.IsSelected = item.EventSchedule.is_selected.Value;
                    item.IsVisible = item.IsSelected;
                }
            }
            // The chosen item is then forced selected and visible, whatever its schedule said.
            selectedBlockItem.IsSelected = true;
            selectedBlockItem.IsVisible = true;

            if (selectedBlockItem.EventSchedule != null)
            {
                // Writes the choice back to the schedule, so the next resync keeps this item
                // selected.
                selectedBlockItem.EventSchedule.is_selected = true;
            }

            // Selecting collapses the block, and the selection flags are recomputed for the new
            // state.
            Expanded = false;
            HasSelectedSessions = BlockItems.FirstOrDefault(x => x.IsSelected) != null;
            CanSelectMore = CanSelectMoreItems();

            OnPropertyChanged(nameof(BlockColor));
            OnPropertyChanged(nameof(BackgroundColor));
            OnPropertyChanged(nameof(Expanded));
            OnPropertyChanged(nameof(CanSelectMore));
            OnPropertyChanged(nameof(HasSelectedSessions));
        });

        public ICommand UnSelectItems => new Command<object>((obj) =>
        {
            // The item's EventSchedule must not be null, because it is written below.
            var blockItem = (BlockItem)obj;

            // IsSelected is cleared before the schedule is written, so the item's handler sees no
            // true-to-false change and does not call FixState again.
            blockItem.IsSelected = false;
            blockItem.IsVisible = false;
            blockItem.EventSchedule.is_selected = false;

            foreach (var item in BlockItems)
            {
                if (item.EventSchedule != null)
                {
                    item.IsSelected = item.EventSchedule.is_selected.Value;
                    item.IsVisible = item.IsSelected;
                }
            }

            FirstBlock = BlockItems.FirstOrDefault();
            OnPropertyChanged(nameof(FirstBlock));

            // With nothing selected, CanSelectMore is forced to false instead of being recomputed.
            if (BlockItems.FirstOrDefault(x => x.IsSelected) == null)
            {
                this.CanSelectMore = false;
                this.OnPropertyChanged(nameof(this.CanSelectMore));
            }

            HasSelectedSessions = BlockItems.FirstOrDefault(x => x.IsSelected) != null;
            this.OnPropertyChanged(nameof(HasSelectedSessions));

            // Unselecting collapses the block, and the colors are notified because they depend on
            // selection.
            Expanded = false;
            OnPropertyChanged(nameof(BlockColor));
            OnPropertyChanged(nameof(BackgroundColor));
        });

        #endregion

        /// <summary>
        /// Builds a block for a meeting with a single item. That item has no EventSchedule, so
        /// filtering and the selection commands skip it. meeting.location must not be null. Id,
        /// Order, HasSelectedSessions and CanSelectMore keep their default values.
        /// </summary>
        public BlockModel(Meeting meeting, Event currentEvent)
        {
            this.CurrentEvent = currentEvent;
            this.StartDate = meeting.start;
            this.EndDate = meeting.end;
            this.StartDateUtc = meeting.start_utc.DateTime;
            this.EndDateUtc = meeting.end_utc.DateTime;
            this.StartTime = !currentEvent.show_in_user_timezone ? meeting.start.ToString("HH:mm") : meeting.start_utc.ToLocalTime().ToString("HH:mm");
            this.EndTime = !currentEvent.show_in_user_timezone ? meeting.end.ToString("HH:mm") : meeting.end_utc.ToLocalTime().ToString("HH:mm");

            this.Meeting = meeting;

            BlockItems = new ObservableCollection<BlockItem>();
            var item = new BlockItem
            {
                BlockColor = null,
                BlockModel = this,
                Location = meeting.location.name,
                Name = meeting.name,
                StartTime = !currentEvent.show_in_user_timezone ? meeting.start.ToString("HH:mm") : meeting.start_utc.ToLocalTime().ToString("HH:mm"),
                EndTime = !currentEvent.show_in_user_timezone ? meeting.end.ToString("HH:mm") : meeting.end_utc.ToLocalTime().ToString("HH:mm"),
                Speakers = this.FormatInvited(meeting.invited, meeting.initiator),

            };

            
            BlockItems.Add(item);
            this.FirstBlock = item;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool CanSelectMoreItems()
        {
            // This query is deferred, so it is evaluated again inside each AnyOverlap call against
            // the current selection.
            var selectedItems = BlockItems.Where(x => x.IsSelected).Where(y=>y.EventSchedule != null);
            // Returns true when at least one unselected, schedule-backed item overlaps no selected
            // item. For example, with 10:00–11:00 selected, a 10:30–11:30 item overlaps but an
            // 11:00–12:00 item does not, so the result is true. With nothing selected, any
            // unselected schedule-backed item is enough.
            if (BlockItems.Where(x => !x.IsSelected).Where(y => y.EventSchedule != null).Where(x => !x.AnyOverlap(selectedItems)).Count() > 0)
            {
                return true;
            }
            return false;
        }

        public void InitBlockDateTimes(EventSchedule eventSchedule, Event currentEvent)
        {
            StartDate = eventSchedule.start;
            StartDateUtc = eventSchedule.start_utc.DateTime;

            // EndDate is set only when the entry has an end, so a missing end leaves the earlier
            // value in place.
            if (eventSchedule.end != null)
                EndDate = eventSchedule.end.Value;
            EndDateUtc = eventSchedule.end_utc.DateTime;

            if (currentEvent.show_in_user_timezone)
            {
                // Times are formatted with the event's culture. In user time zone mode the UTC
                // times are converted to device local time first.
                StartTime = string.Format(currentEvent.GetCultureInfo(), "{0:HH:mm}", eventSchedule.start_utc.ToLocalTime());
                EndTime = string.Format(currentEvent.GetCultureInfo(), "{0:HH:mm}", eventSchedule.end_utc.ToLocalTime());
            }
            else
            {
                StartTime = string.Format(currentEvent.GetCultureInfo(), "{0:HH:mm}", eventSchedule.start);
                // When end is null, string.Format writes the null argument as an empty string, so
                // EndTime becomes "".
                EndTime = string.Format(currentEvent.GetCultureInfo(), "{0:HH:mm}", eventSchedule.end);
            }
        }

        public void Dispose()
        {
            // FirstBlock is also in BlockItems, so that item is disposed twice. BlockItem.Dispose
            // only sets EventSchedule to null, so the second call repeats that step.
            FirstBlock?.Dispose();
            FirstBlock = null;

            if (BlockItems != null)
            {
                foreach (var item in BlockItems)
                {
                    item.Dispose();
                }
            }
            // Clearing the collection means the getters that read BlockItems without a null check
            // should not be used after Dispose.
            this.BlockItems = null;
        }
    }
}
