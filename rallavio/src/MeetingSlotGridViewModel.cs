/*
 * Turns a sequence of meeting slots into a list of per-slot tile view models for a bindable grid,
 * and tracks which slot is selected. Assigning MeetingSlots rebuilds the tile list. Each tile gets
 * its own SelectCommand, which forwards the tile's MeetingSlot to the grid's SelectCommand. Unless
 * another command has been assigned, that grid command stores the slot in SelectedSlot. Each tile
 * derives a State from its slot's counters and flags, and State chooses the tile's Color and
 * IconFile from static lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio
{
    public class MeetingSlotGridViewModel : BindableBase
    {
        /// <summary>
        /// This is the same list instance each time, refilled in place; List&lt;T&gt; raises no
        /// change events, so bindings learn of a rebuild only through the Slots property
        /// notification.
        /// </summary>
        public IList<MeetingSlotViewModel> Slots => _slots;

        public MeetingSlot SelectedSlot
        {
            get { return _selectedSlot; }
            set
            {
                SetProperty(ref _selectedSlot, value);
            }
        }

        public IEnumerable<MeetingSlot> MeetingSlots
        {
            get { return _meetingSlots; }
            set {
                _meetingSlots = value;

                // Tiles are rebuilt from scratch on every assignment, and assigning null leaves
                // Slots empty.
                _slots.Clear();
                if (_meetingSlots != null)
                    foreach (var slot in _meetingSlots)
                    {
                        var vm = new MeetingSlotViewModel(slot);
                        // SelectCommand is read when the tile command runs, not here, so a command
                        // assigned later still receives taps; each tile passes its own
                        // MeetingSlot.
                        vm.SelectCommand = new Util.DebounceCommand(() => {
                            SelectCommand.Execute(vm.MeetingSlot);
                        });
                        _slots.Add(vm);
                    }

                // Both names are raised, because Slots changes its contents without changing the
                // reference it returns.
                OnPropertyChanged(nameof(MeetingSlots));
                OnPropertyChanged(nameof(Slots));
            }
        }

        IEnumerable<MeetingSlot> _meetingSlots;
        IList<MeetingSlotViewModel> _slots = new List<MeetingSlotViewModel>();
        
        Command _command;
        public Command SelectCommand
        {
            get {
                // When no command has been assigned, the getter supplies one that sets
                // SelectedSlot from the parameter, which becomes null if it is not a MeetingSlot.
                if (_command == null)
                    return new Command(obj =>
                    {
                        SelectedSlot = obj as MeetingSlot;
                    });
                return _command;
            }
            set {
                SetProperty(ref _command, value);
            }
        }

        MeetingSlot _selectedSlot;
    }



    public class MeetingSlotViewModel : BindableBase
    {
        /// <summary>
        /// Each member needs an entry in both _colors and _icons, since Color and IconFile index
        /// them directly.
        /// </summary>
        public enum StateOptions
        {
            SpeeddateAvailable,
            Available,
            SelfTaken,
            SelfBlocked,
            SelfBusy,
            OtherBusy,
            Unavailable,
            SelfTakenSpeeddate,
            SelfBusySpeeddate,
            SelfBusyMeeting,
            MandatorySession,
            NoMeetingPoint

        }
        public MeetingSlot MeetingSlot { get; private set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTimeOffset Start_Utc { get; set; }
        public DateTimeOffset End_Utc { get; set; }

        public StateOptions State { 
            get => _state;
            set {
                // Notifications fire only on an actual change, and Color and IconFile are raised
                // too because both are computed from _state.
                var original = _state;
                _state = value;
                if (_state != original)
                {
                    OnPropertyChanged(nameof(State));
                    OnPropertyChanged(nameof(Color));
                    OnPropertyChanged(nameof(IconFile));
                }
            } 
        }

        static Dictionary<StateOptions, Color> _colors = new Dictionary<StateOptions, Color>()
        {
            { StateOptions.SpeeddateAvailable , Color.FromRgb(50, 200, 30) },
            { StateOptions.Available , Color.FromRgb(50, 200, 30) },
            { StateOptions.SelfTaken , Color.FromRgb(200, 0, 0) },
            { StateOptions.SelfBusyMeeting , Color.FromArgb("#ff9900") },
            { StateOptions.SelfBlocked , Color.FromRgb(200, 0, 0) },
            { StateOptions.SelfBusy , Color.FromArgb("#ff9900") },
            { StateOptions.OtherBusy , Color.FromArgb("#ff9900") },
            { StateOptions.Unavailable , Color.FromRgb(200, 0, 0) },
            { StateOptions.NoMeetingPoint , Color.FromRgb(200, 0, 0) },
            { StateOptions.MandatorySession , Color.FromRgb(200, 0, 0) },
            { StateOptions.SelfBusySpeeddate , Color.FromArgb("#ff9900") },
            { StateOptions.SelfTakenSpeeddate , Color.FromRgb(200, 0, 0) },
        };

        /// <summary>
        /// A null entry means the state shows no icon.
        /// </summary>
        private static Dictionary<StateOptions, string> _icons = new Dictionary<StateOptions, string>()
        {
            { StateOptions.Available , null },
            { StateOptions.SpeeddateAvailable , "speeddate_icon.png" },
            { StateOptions.SelfTaken , "eventmeeting.png" },
            { StateOptions.SelfBlocked , "white_clear_icon.png" },
            { StateOptions.SelfBusyMeeting , "eventmeeting.png" },
            { StateOptions.SelfBusy , "eventschedules.png" },
            { StateOptions.OtherBusy , null },
            { StateOptions.Unavailable , null },
            { StateOptions.NoMeetingPoint , null },
            { StateOptions.SelfBusySpeeddate , "speeddate_icon.png" },
            { StateOptions.SelfTakenSpeeddate , "speeddate_icon.png" },
            { StateOptions.MandatorySession , "eventschedules.png" }
        };
        /// <summary>
        /// This throws KeyNotFoundException for any state that has no entry in the table.
        /// </summary>
        public string IconFile => _icons[_state];
            
        

        public Color Color => _colors[_state];

        /// <summary>
        /// The default is Available, so an Update that resolves to Available raises no
        /// notifications.
        /// </summary>
        StateOptions _state = StateOptions.Available;

        public MeetingSlotViewModel(MeetingSlot slot)
        {
            Update(slot);
        }

        /// <summary>
        /// The first matching rule wins. For example, Self_blocked 0, mendatory_session false,
        /// Self_busy 2 and Type "meeting" give SelfBusyMeeting, whatever the availability counts
        /// are. Type is compared case-sensitively with "speeddate" and "meeting".
        /// </summary>
        public void Update(MeetingSlot slot)
        {
            Start = slot.Start;
            End = slot.End;
            Start_Utc = slot.start_utc;
            End_Utc = slot.end_utc;
            MeetingSlot = slot;
            if (slot.Self_blocked > 0) // blocked
                State = StateOptions.SelfBlocked;
            else if (slot.mendatory_session)
                State = StateOptions.MandatorySession;
            else if (slot.Self_busy > 0) // self busy
                if (slot.Type == "speeddate")
                    State = StateOptions.SelfBusySpeeddate;
                else if (slot.Type == "meeting")
                    State = StateOptions.SelfBusyMeeting;
                else
                    State = StateOptions.SelfBusy;
            else if (slot.Self_available == 0)
                State = slot.Type == "speeddate" ? StateOptions.SelfTakenSpeeddate : StateOptions.SelfTaken;
            else if (slot.Others_available == 0) // available for others
                State = StateOptions.Unavailable;
            else if (slot.Location_ids.Count == 0) // no meeting point
                State = StateOptions.NoMeetingPoint;
            else if (slot.Others_busy > 0) // other busy
                State = StateOptions.OtherBusy;
            else if (slot.Type == "speeddate")
                State = StateOptions.SpeeddateAvailable;
            else // free
                State = StateOptions.Available;
        }


        /// <summary>
        /// The grid assigns this when it builds the tile; until then it is null.
        /// </summary>
        public ICommand SelectCommand { get; set; }
  
    }

}
