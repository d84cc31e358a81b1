/*
 * Wraps one schedule entry as a bindable row for the schedule list. Its owning BlockModel fills it
 * with display text and flags, each setter raises PropertyChanged for the bound properties that
 * read it, and the colors and icon visibility are computed from those flags on each read.
 * Assigning EventSchedule subscribes to that schedule's PropertyChanged, so a change to its
 * is_selected is copied into IsSelected. When the item goes from selected to unselected, the
 * owner's FixState is called to settle the block's selection. Items can be chained through
 * NextItem so a row can tell whether a later row is shown, and Dispose detaches the schedule
 * subscription.
 */
using rallavio.Util;
using System;
using System.ComponentModel;
using System.Windows.Input;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;

namespace rallavio.Views.NewScheduleList
{
    public class BlockItem : INotifyPropertyChanged, IDisposable
    {
        #region private fields

        /// <summary>
        /// Only assigned through the EventSchedule setter, so the PropertyChanged subscription
        /// always matches the schedule held here.
        /// </summary>
        private EventSchedule _eventSchedule;
        private int _id;
        private int? _order;
        private string _name;
        private string _startTime;
        private string _endTime;
        private string _speakers;
        private string _location;
        /// <summary>
        /// This and the other visibility flags are combined by the IsVisible getter, which the UI
        /// binds to instead of this raw value.
        /// </summary>
        private bool _isSelected;
        private bool _isFull;
        private bool _isFavorite;
        private bool _isSelectable;
        private bool _isVisible;
        private string _display_category;
        private string _display_type;
		private string _block_color;
        #endregion

        public BlockItem()
        {
        }

        public BlockModel BlockModel { get; set; }
        public BlockItem NextItem { get; set; }

        public bool NextItemVisible
        {
            // Walks the NextItem chain and returns true at the first visible item, or false when
            // the chain ends. For example, with A→B(hidden)→C(visible), A's value is true, and
            // with A→B(hidden)→null it is false.
            get
            {
                BlockItem nextItem = NextItem;
                while (nextItem != null)
                {
                    if (nextItem.IsVisible)
                    {
                        return nextItem.IsVisible;
                    }
                    nextItem = nextItem.NextItem;
                }
                return false;
            }  
        }

        public EventSchedule EventSchedule
        {
            get { return _eventSchedule; }

            // Unsubscribes from the old schedule before storing the new one, so the item never
            // listens to two schedules and a replaced schedule stops driving IsSelected. Assigning
            // null, as Dispose does, only unsubscribes.
            set
            {
                if (_eventSchedule != null)
                {
                    _eventSchedule.PropertyChanged -= _eventSchedule_PropertyChanged;
                }
                _eventSchedule = value;
                if (_eventSchedule != null)
                {
                    _eventSchedule.PropertyChanged += _eventSchedule_PropertyChanged;
                }
            }
        }

        private void _eventSchedule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The old value is captured first so that only a true-to-false change calls FixState.
            // A null is_selected counts as false, and other property names leave IsSelected
            // untouched, so they never reach FixState.
            var oldValue = IsSelected;
            if (e.PropertyName == nameof(EventSchedule.is_selected))
                IsSelected = _eventSchedule.is_selected.GetValueOrDefault();

            if (BlockModel != null && oldValue && !IsSelected)
                this.BlockModel.FixState(this);
        }

        public List<EventSchedule> EventSchedules { get; set; }

        public bool HasNoDetail { get; set; }

        /// <summary>
        /// Always false here; subclasses can override it, and the color, text and plus-icon getters
        /// branch on it.
        /// </summary>
        public virtual bool IsEmpty { get { return false; } }

        public bool HasLocation
        {
            get
            {
                return !string.IsNullOrEmpty(this.Location);
            }
        }

        public bool HasSpeakers
        {
            get
            {
                // Speakers are hidden for the "speeddate" display type even when a speaker string
                // is present.
                return !string.IsNullOrEmpty(this.Speakers) && DisplayType != "speeddate";
            }
        }

        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        public int? Order
        {
            get { return _order; }
            set
            {
                _order = value;
                OnPropertyChanged(nameof(Order));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string StartTime
        {
            get { return _startTime; }
            set
            {
                _startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }

        public string EndTime
        {
            get { return _endTime; }
            set
            {
                _endTime = value;
                OnPropertyChanged(nameof(EndTime));
            }
        }

        public string Speakers
        {
            get { return _speakers; }
            set
            {
                _speakers = value;
                OnPropertyChanged(nameof(Speakers));
            }
        }

        public string Location
        {
            get { return _location; }
            set
            {
                _location = value;
                OnPropertyChanged(nameof(Location));
            }
        }

        /// <summary>
        /// Starts as true, so an item counts as matching until a filter is applied.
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
                // IsVisible is also notified because its getter reads _inFilter.
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Each of these derived properties reads _isSelected, so each must be notified for
                // the bindings to refresh.
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(PlusIconVisibility));
                OnPropertyChanged(nameof(LeftColumnColor));
                OnPropertyChanged(nameof(DetailColumnColor));
                OnPropertyChanged(nameof(TextColor));
                OnPropertyChanged(nameof(NextIconVisibility));
                OnPropertyChanged(nameof(NextItemVisible));
            }
        }

        public bool IsFull
        {
            get { return _isFull; }
            set
            {
                _isFull = value;
                OnPropertyChanged(nameof(IsFull));
            }
        }

        public bool IsFavorite
        {
            get { return _isFavorite; }
            set
            {
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
                // IsVisible is notified because a favorite counts as visible while it is in the
                // filter.
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                _isSelectable = value;
                OnPropertyChanged(nameof(IsSelectable));
            }
        }

        public bool IsVisible
        {
            get
            {
                // A selected item is always shown. Otherwise it must be in the filter and be
                // either flagged visible or a favorite. For example, hidden + favorite + in filter
                // gives true, and the same item out of the filter and unselected gives false. The
                // setter only stores the raw flag, so the getter can still return true after it is
                // set to false.
                return ((_isVisible || _isFavorite) && _inFilter || _isSelected);
            }
            set
            {
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public string DisplayCategory
        {
            get { return _display_category; }
            set
            {
                _display_category = value;
                OnPropertyChanged(nameof(DisplayCategory));
            }
        }

        /// <summary>
        /// Treats times as half-open ranges, so touching ends do not count. For example,
        /// 10:00–11:00 against 11:00–12:00 gives false, while 10:00–11:00 against 10:30–11:30 gives
        /// true. An empty sequence returns false. This item and every item passed in must have a
        /// non-null EventSchedule.
        /// </summary>
        internal bool AnyOverlap(IEnumerable<BlockItem> selectedItems)
        {
            foreach (var selectedItem in selectedItems)
            {
                if (!(this.EventSchedule.start >= selectedItem.EventSchedule.end) && !(this.EventSchedule.end <= selectedItem.EventSchedule.start))
                {
                    return true;
                }
            }
            return false;
        }

        public string DisplayType
        {
            get { return _display_type; }
            set
            {
                _display_type = value;
                OnPropertyChanged(nameof(DisplayType));
            }
        }
        public string BlockColor
        {
            get { return _block_color; }
            set
            {
                _block_color = value;
                OnPropertyChanged(nameof(BlockColor));
                // ComputedBlockColor is notified because it reads _block_color.
                OnPropertyChanged(nameof(ComputedBlockColor));
            }
        }

        public Color ComputedBlockColor
        {
            get
            {
                // Precedence is: the item's own color string, parsed by ViewUtil; else the owner's
                // BlockColor; else ScheduleList.PrimaryColor.
                var color = ScheduleList.PrimaryColor;
                if (!String.IsNullOrWhiteSpace(this._block_color))
                {
                    color = ViewUtil.parseColor(this._block_color);
                }
                else if (BlockModel != null)
                {
                    color = this.BlockModel.BlockColor;
                }
                return color;
            }
        }

        public bool IsTask { get; set; }

        public Color BackgroundColor
        {
            get
            {
                // Rows belonging to a meeting block are white, whatever their color string says.
                if (this.BlockModel?.Meeting != null)
                    return Colors.White;

                if (!String.IsNullOrWhiteSpace(this.BlockColor))
                    return ViewUtil.parseColor(this.BlockColor);
                else if (IsSelectable)
                    return (BlockModel != null) ? BlockModel.BackgroundColor : ScheduleList.SecondaryColor;

                return ScheduleList.PrimaryColor;
            }
        }

        /// <summary>
        /// A new Command is built on every read, and running it marks the item selected through the
        /// IsSelected setter.
        /// </summary>
        public ICommand Select => new Command(() =>
        {
            IsSelected = true;
        });

        public ICommand ToggleSelection => new DebounceCommand(() =>
        {
            // Forwards to the owning block's ToggleSelection, so BlockModel must be set before
            // this runs.
            BlockModel.ToggleSelection.Execute(null);
        });

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so that BlockModel can raise NextItemVisible on items while it toggles them.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Going through the setter removes the PropertyChanged handler, so the schedule no
            // longer holds this item.
            this.EventSchedule = null;

        }

        #region property bindings
        public bool PlusIconVisibility
        {
            get
            {
                // Only show when used is subscribed to session, and not full yet, and not selected yet.
                if (IsEmpty) return false;
                // Shown only when the user has joined the event, the item is selectable and
                // workshop selection is on. Inside that case, selected or full items are still
                // hidden.
                if (BlockModel.CurrentEvent.joined && IsSelectable && BlockModel.CurrentEvent.settings.workshop_selection)
                {
                    if (IsSelected || IsFull) return false;

                    return true;
                }
                return false;
            }
        }

        public Color LeftColumnColor
        {
            get
            {
                // Selected rows and rows that cannot be selected get a white left column, while
                // the rest use the same color precedence as ComputedBlockColor.
                if (IsSelected || !IsSelectable) 
                    return Colors.White;

                var color = ScheduleList.PrimaryColor;
                if (!String.IsNullOrWhiteSpace(this._block_color))
                {
                    color = ViewUtil.parseColor(this._block_color);
                }
                else if (BlockModel != null)
                {
                    color = this.BlockModel.BlockColor;
                }
                return color;
            }
        }

        public Color DetailColumnColor
        {
            get
            {
                // Only empty rows fill the detail column with the block color. Every other row is
                // white.
                if (IsEmpty)
                {
                    var color = ScheduleList.PrimaryColor;
                    if (!String.IsNullOrWhiteSpace(this._block_color))
                    {
                        color = ViewUtil.parseColor(this._block_color);
                    }
                    else if (BlockModel != null)
                    {
                        color = this.BlockModel.BlockColor;
                    }
                    return color;
                }
                return Colors.White;
            }
        }

        public Color TextColor
        {
            get
            {
                // White text is used on empty and task rows, and the header color from AppUtil on
                // the rest.
                if (IsEmpty || IsTask) return Colors.White;
                return AppUtil.HEADER_SCHEDULE_LIST_COLOR;
            }
        }

        public bool NextIconVisibility
        {
            get
            {
                // The next arrow is hidden when there is no detail to open or the item is already
                // selected.
                if (HasNoDetail || IsSelected) return false;
                return true;
            }
        }
        #endregion
    }
}
