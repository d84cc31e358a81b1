/*
 * Models one entry in the schedule list as a bindable object whose property changes notify the UI
 * through PropertyChanged. Whether an entry shows depends on the category filter, its own
 * visibility flag and whether it is selected. Its colors come from an override string first, then
 * from BlockModel, then from ScheduleList defaults. Selection follows the is_selected flag of the
 * attached EventSchedule and calls BlockModel.FixState when the entry becomes deselected. Entries
 * are chained through NextItem, so an entry can look ahead for a later visible one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Windows.Input;
using System.ComponentModel;
using rallavio.Util;
using rallavio.Views.NewScheduleList;

namespace rallavio {
    //Class defining blocks of the network schedule
    public class BlockItem : INotifyPropertyChanged {

        /*
         * Property wrapper for the EVENT_SCHEDULE obtained from event_schedule.json
         */
        private EventSchedule _eventSchedule;
        /// <summary>
        /// Each assignment subscribes a handler to the new schedule. The handler copies is_selected
        /// into IsSelected, treating null as false. oldSelected is read before that copy, so
        /// FixState runs only on a selected-to-deselected change. Changes to other property names
        /// leave IsSelected as it was, so they never reach FixState.
        /// </summary>
        public EventSchedule EventSchedule {
            get { return _eventSchedule; }
            set {
                _eventSchedule = value;
                _eventSchedule.PropertyChanged += delegate (object sender, PropertyChangedEventArgs e) {
                    bool oldSelected = IsSelected;
                    if (e.PropertyName == "is_selected") {
                        IsSelected = _eventSchedule.is_selected ?? false;
                    }
                    if (BlockModel != null && oldSelected && !IsSelected) {
                        BlockModel.FixState(this);
                    }
                };
            }
        }
        public BlockModel BlockModel { get; set; }
        public BlockItem NextItem { get; set; }
        /// <summary>
        /// Walks forward along the NextItem chain and returns true at the first visible entry. It
        /// returns false when the chain ends without one, including when NextItem is null.
        /// </summary>
        public bool NextItemVisible {
            get {
                var it = NextItem;
                while (it != null) {
                    if (it.IsVisible) {
                        return it.IsVisible;
                    }
                    it = it.NextItem;
                }
                return false;
            }
        }

        //All timeBlock items 
        public List<EventSchedule> EventSchedules { get; set; }

        public bool HasNoDetail { get; set; }
        /// <summary>
        /// Always false here, which keeps the plus icon logic, detail column color and text color
        /// on their non-empty branches.
        /// </summary>
        public virtual bool IsEmpty {
            get { return false; }
        }
        public bool HasLocation { get { return !String.IsNullOrEmpty(this.Location); } }
        /// <summary>
        /// A "speeddate" display type hides speakers even when the Speakers text is filled in.
        /// </summary>
        public bool HasSpeakers { get { return !String.IsNullOrEmpty(Speakers) && DisplayType != "speeddate"; } }

        private int _id;
        private int? _order;
        private string _name;
        private string _startTime;
        private string _endTime;
        private string _speakers;
        private string _location;

        public int Id { get { return _id; } set { _id = value; OnPropertyChanged("Id"); } }
        public int? Order { get { return _order; } set { _order = value; OnPropertyChanged("Order"); } }
        public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }
        public string StartTime { get { return _startTime; } set { _startTime = value; OnPropertyChanged("StartTime"); } }
        public string EndTime { get { return _endTime; } set { _endTime = value; OnPropertyChanged("EndTime"); } }
        public string Speakers { get { return _speakers; } set { _speakers = value; OnPropertyChanged("Speakers"); } }
        public string Location { get { return _location; } set { _location = value; OnPropertyChanged("Location"); } }

        /*
         * Determines if item should be visible based on category filter
         */
        bool _inFilter = true;
        /// <summary>
        /// Also raises IsVisible, because the IsVisible getter reads _inFilter.
        /// </summary>
        public bool InFilter { get { return _inFilter; } set { _inFilter = value; OnPropertyChanged("InFilter"); OnPropertyChanged("IsVisible");  } }

        /*
         * Determines if item is selected by the user
         */
        bool _isSelected = false;
        /// <summary>
        /// Raises every computed property whose getter reads _isSelected, so bound views refresh
        /// together. It also raises NextItemVisible, although that value is computed from later
        /// entries.
        /// </summary>
        public bool IsSelected {
            get { return _isSelected; }
            set {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
                OnPropertyChanged("IsVisible");
                OnPropertyChanged("PlusIconVisibility");
                OnPropertyChanged("LeftColumnColor");
                OnPropertyChanged("DetailColumnColor");
                OnPropertyChanged("TextColor");
                OnPropertyChanged("NextIconVisibility");
                OnPropertyChanged("NextItemVisible");
            }
        }

        /*
         * Determines if maximum amount of participants have participated in a workshop
         */
        bool _isFull = false;
        public bool IsFull { get { return _isFull; } set { _isFull = value; OnPropertyChanged("IsFull"); } }

        /*
         * Determines if userr can select block
         */
        bool _isSelectable = false;
        public bool IsSelectable { get { return _isSelectable; } set { _isSelectable = value; OnPropertyChanged("IsSelectable"); } }

        /*
         * Determines if block should be visible to the user based on selection status and whether the item is in the filter
         */
        bool _isVisible = false;
        /// <summary>
        /// The getter can differ from the value last set: for example, set false while selected
        /// reads true, and set true while filtered out and unselected reads false. A selected entry
        /// therefore stays visible whatever the filter says.
        /// </summary>
        public bool IsVisible { get { return (_isVisible && _inFilter) || _isSelected; } set { _isVisible = value; OnPropertyChanged("IsVisible"); } }

        /*
         * Category string (e.g. meetings, social events) and type string (e.g. info, workshop, paneldebate) wrappers from event_schedule.json
         */
        private string _display_category;
        public string DisplayCategory { get { return _display_category; } set { _display_category = value; OnPropertyChanged("DisplayCategory"); } }

        // check if this Schedule overlaps with any selected Schedule
        internal bool AnyOverlap(IEnumerable<BlockItem> selectedItems)
        {
            // Treats schedules as half-open ranges, so touching ends do not count as an overlap.
            // For example, this entry at 10–11 and a selected entry at 11–12 give start >= end, so
            // no overlap is found. An empty sequence returns false. Every entry involved needs a
            // non-null EventSchedule.
            foreach (var selected in selectedItems)
            {
                if (!(this.EventSchedule.start >= selected.EventSchedule.end) && !(this.EventSchedule.end <= selected.EventSchedule.start))
                    return true;
            }

            return false;
        }

        string _display_type;
        public string DisplayType { get { return _display_type; } set { _display_type = value; OnPropertyChanged("DisplayType"); } }

        /*
         * Property used for overriding the color used in the UI
         */
        string _block_color = null;
        /// <summary>
        /// Also raises ComputedBlockColor, whose getter reads _block_color.
        /// </summary>
        public string BlockColor { get { return _block_color; } set { _block_color = value; OnPropertyChanged("BlockColor"); OnPropertyChanged("ComputedBlockColor"); } }

        /// <summary>
        /// The non-blank override string wins, then the BlockModel color, then the primary color.
        /// </summary>
        public Color ComputedBlockColor {
            get {
                Color c = ScheduleList.PrimaryColor;
                if (!string.IsNullOrWhiteSpace(_block_color))
                    c = ViewUtil.parseColor(_block_color);
                else if (BlockModel != null)
                    c = BlockModel.BlockColor;
                return c;
            }
        }

        /// <summary>
        /// A BlockModel with a Meeting forces white, ahead of even the BlockColor override.
        /// Selectable entries without an override use the BlockModel background, or the secondary
        /// color when there is no BlockModel.
        /// </summary>
        public Color BackgroundColor {
            get {
                if (BlockModel?.Meeting != null)
                    return Color.White;
                if (!string.IsNullOrWhiteSpace(BlockColor))
                    return ViewUtil.parseColor(BlockColor);
                else if (IsSelectable)
                    return BlockModel == null ? ScheduleList.SecondaryColor : BlockModel.BackgroundColor;
                else
                    return ScheduleList.PrimaryColor;
            }
        }

        /// <summary>
        /// Each read builds a new command. It only sets IsSelected on this entry and does not write
        /// to EventSchedule.
        /// </summary>
        public ICommand Select {
            get {
                return new Command(() => {
                    IsSelected = true;
                });
            }
        }

        /// <summary>
        /// Hands off to the BlockModel's own toggle command inside a DebounceCommand, so BlockModel
        /// must be set by the time the command runs.
        /// </summary>
        public ICommand ToggleSelection {
            get {
                return new DebounceCommand(() => {
                    BlockModel.ToggleSelection.Execute(null);
                });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies nothing and raises the event only when at least one handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /*
         * Determines visibility state of the plus (+) icon in UI
         */
        public bool PlusIconVisibility {
            // Empty entries return before BlockModel is read. Otherwise the icon needs three
            // things: the current event is joined, the entry is selectable, and workshop selection
            // is enabled. It then shows only while the entry is neither selected nor full.
            get {
                if (IsEmpty)
                    return false;

                if (BlockModel.CurrentEvent.joined && IsSelectable && BlockModel.CurrentEvent.settings.workshop_selection)
                {
                    if(!IsSelected && !IsFull)
                        return true;
                    else
                        return false;
                }
                return false;
            }
        }

        /*
         * Color of the first (left) column in UI
         */
        public Color LeftColumnColor {
            // Selected or unselectable entries get a white column. Otherwise the color follows the
            // same order as ComputedBlockColor.
            get {
                if (IsSelected || !IsSelectable)
                    return Color.White;
                Color color = ScheduleList.PrimaryColor;
                if (!string.IsNullOrWhiteSpace(_block_color))
                    color = ViewUtil.parseColor(_block_color);
                else if (BlockModel != null)
                    color = BlockModel.BlockColor;
                return color;
            }
        }

        /*
         * Color of the second (right) column in UI
         */
        public Color DetailColumnColor {
            // Only empty entries fill the detail column with the block color, using the same order
            // as ComputedBlockColor. Every other entry gets white.
            get {
                if (IsEmpty) {
                    Color color = ScheduleList.PrimaryColor;
                    if (!string.IsNullOrWhiteSpace(_block_color))
                        color = ViewUtil.parseColor(_block_color);
                    else if (BlockModel != null)
                        color = BlockModel.BlockColor;
                    return color;
                } else {
                    return Color.White;
                }
            }
        }

        /// <summary>
        /// White text goes with the colored detail column that empty entries get. Other entries use
        /// the header color.
        /// </summary>
        public Color TextColor {
            get {
                if (IsEmpty)
                    return Color.White;
                return AppUtil.HEADER_SCHEDULE_LIST_COLOR;
            }
        }

        /*
         * Visibility state of the next (>) icon in UI
         */
        public bool NextIconVisibility {
            // The arrow hides when there is no detail to open or once the entry is selected.
            get {
                if (HasNoDetail || IsSelected)
                    return false;
                else
                    return true;
            }
        }
    }
}
