/*
 * Shows an event's meetings filtered by tab. The constructor builds four tab models, each of which
 * switches CurrentState through ChangeState, and the CurrentState setter marks only the matching
 * tab active. LoadData runs _LoadData through DataRequester. _LoadData fetches the meetings, works
 * out whether the user has open requests, picks a default tab on the first load, filters by the
 * current state and publishes the result grouped by day in VisibleMeetings. Event must be set
 * before loading, since its id and time-zone flag are read.
 */
using System.Collections;

namespace rallavio.ViewModels
{
    public class MeetingsViewModel : BindableBase
    {
        /// <summary>
        /// UNINITIALIZED has no tab; it marks that no load has chosen a state yet, so the first
        /// load picks DefaultState.
        /// </summary>
        public enum ViewState { ALL, REQUESTS, CONFIRMED, SENT, UNINITIALIZED }

        private List<TabBarViewModel<ViewState>> _tabButtons;

        private TabBarViewModel<ViewState> _selectedTab;

        private ViewState _currentState = ViewState.UNINITIALIZED;

        private IEnumerable _meetings;

        private bool _hasVisibleResults;

        private IDialogService DialogService;

        private IEvnezaService zalrarelService;

        public Event Event { get; set; }


        public List<TabBarViewModel<ViewState>> TabButtonModels
        {
            get
            {
                return this._tabButtons;
            }
        }

        /// <summary>
        /// Found by matching CurrentState against the tab values, so it is null while the state is
        /// UNINITIALIZED. Setting null is ignored.
        /// </summary>
        public TabBarViewModel<ViewState> SelectedTabViewModel
        {
            get
            {
                foreach (TabBarViewModel<ViewState> tabButtonViewModel in this._tabButtons)
                {
                    if (this.CurrentState == tabButtonViewModel.Value)
                    {
                        return tabButtonViewModel;
                    }
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    this.CurrentState = value.Value;
                }
            }
        }

        public List<Meeting> AllMeetings { get; set; } = [];

        public DataRequester DataRequester { get; private set; } = new DataRequester();
        /// <summary>
        /// Every tab's IsActive is updated before the change is raised. Exactly one tab is active
        /// for a tab state, and none is for UNINITIALIZED.
        /// </summary>
        public ViewState CurrentState
        {
            get
            {
                return this._currentState;
            }
            private set
            {
                foreach (TabBarViewModel<ViewState> tabButtonViewModel in this._tabButtons)
                {
                    tabButtonViewModel.IsActive = (value == tabButtonViewModel.Value);
                }
                this.SetProperty<ViewState>(ref this._currentState, value, nameof(this.CurrentState));
            }
        }

        /// <summary>
        /// Reads HasOpenRequests from the most recent load, so before any load it yields CONFIRMED.
        /// </summary>
        public ViewState DefaultState
        {
            get
            {
                if (this.HasOpenRequests)
                {
                    return ViewState.REQUESTS;
                }
                return ViewState.CONFIRMED;
            }
        }

        public IEnumerable VisibleMeetings
        {
            get
            {
                return this._meetings;
            }
            private set
            {
                this.SetProperty<IEnumerable>(ref this._meetings, value, nameof(this.VisibleMeetings));
            }
        }

        public bool HasOpenRequests { get; set; }

        public Meeting NextMeeting { get; set; }

        public bool HasVisibleResults
        {
            get
            {
                return this._hasVisibleResults;
            }
        }

        public MeetingsViewModel(IEvnezaService s, IDialogService ds)
        {
            this.DialogService = ds;
            this.zalrarelService = s;
            // The order here is the order of TabButtonModels, with ALL last.
            this._tabButtons = new List<TabBarViewModel<ViewState>>()
    {
        new TabBarViewModel<ViewState>
        {
            Value = ViewState.REQUESTS,
            Command = new Command(() =>
            {
                this.ChangeState(ViewState.REQUESTS);
            })
        },
        new TabBarViewModel<ViewState>
        {
            Value = ViewState.CONFIRMED,
            Command = new Command(() =>
            {
                this.ChangeState(ViewState.CONFIRMED);
            })
        },
        new TabBarViewModel<ViewState>
        {
            Value = ViewState.SENT,
            Command = new Command(() =>
            {
                this.ChangeState(ViewState.SENT);
            })
        },
        new TabBarViewModel<ViewState>
        {
            Value = ViewState.ALL,
            Command = new Command(() =>
            {
                this.ChangeState(ViewState.ALL);
            })
        }
    };
        }

        public async Task LoadData(bool force = false)
        {
            await this.DataRequester.Request(async () =>
            {
                await this._LoadData(force);
            }, 5);
        }

        private void RefreshTabs()
        {
        }



        public async Task RefreshCurrentView()
        {
            await this.LoadData(true);
        }

        private async Task _LoadData(bool force = false)
        {
            int user_id = RootModel.Root.CurrentUser.Id;

            List<Meeting> meetings = await this.zalrarelService.GetMeetingsAsync(this.Event.id);
            this.RefreshTabs();
            this.AllMeetings = meetings;

            bool hasRequests = false;

            // A meeting counts as an open request only when someone else started it and
            // requires_action holds for the user. The loop stops at the first such meeting.
            foreach (Meeting m in meetings)
            {
                if (m.initiator_id != user_id && m.requires_action(user_id))
                {
                    hasRequests = true;
                    break;
                }
            }
            this.HasOpenRequests = hasRequests;
            OnPropertyChanged(nameof(HasOpenRequests));

            // Only the first load picks the tab; later loads keep the state already chosen.
            if (CurrentState == ViewState.UNINITIALIZED)
            {
                CurrentState = this.DefaultState;
            }

            List<Meeting> visibleMeetings;

            // REQUESTS keeps others' meetings still in state 0 that need the user's action.
            // CONFIRMED keeps state 1, SENT keeps meetings the user started, and ALL or any other
            // state keeps everything. Every filter except REQUESTS also drops blocked meetings.
            switch (CurrentState)
            {
                case ViewState.REQUESTS:
                    {
                        visibleMeetings = this.AllMeetings
                            .Where(m => m.initiator_id != user_id && m.state == 0 && m.requires_action(user_id))
                            .ToList();
                        break;
                    }
                case ViewState.CONFIRMED:
                    {
                        visibleMeetings = this.AllMeetings
                            .Where
                            (
                                m => m.state == 1 &&
                                !m.blocked
                            ).ToList()
                            ;
                        break;
                    }
                case ViewState.SENT:
                    {
                        visibleMeetings = this.AllMeetings
                            .Where
                            (
                                m => m.initiator_id == user_id &&
                                !m.blocked
                            ).ToList()
                            ;
                        break;
                    }
                default:
                    {
                        visibleMeetings = this.AllMeetings.FindAll(m => !m.blocked);
                        break;
                    }
            }

            this._hasVisibleResults = (visibleMeetings.Count > 0);
            // The earliest-starting visible meeting that has not ended yet, compared in UTC; null
            // when none remain.
            this.NextMeeting = visibleMeetings
                .Where(x => x.end_utc.CompareTo(DateTime.UtcNow) >= 0)
                .OrderBy(x => x.start_utc)
                .FirstOrDefault();

            // Sorting before grouping keeps the days in date order, because groups follow the
            // first appearance of each key. The key is the local long date of start_utc when the
            // event shows user time zones, otherwise the long date of start. For example, three
            // meetings on two days give two groups, each keyed by its date string.
            this.VisibleMeetings = (from m in visibleMeetings
                                    orderby m.start
                                    group m by (this.Event.show_in_user_timezone ? m.start_utc.ToLocalTime().ToString("D") : m.start.ToLongDateString()) into uGroup
                                    select new Grouping<string, Meeting>(uGroup.Key, uGroup));
            // Raised last because _hasVisibleResults is written through the field, which raises
            // nothing by itself.
            OnPropertyChanged(nameof(HasVisibleResults));
        }

        /// <summary>
        /// DefaultState uses the request flag from the previous load, not the one this reload will
        /// compute.
        /// </summary>
        public Task Reset()
        {
            this.CurrentState = this.DefaultState;
            return this.LoadData(false);
        }

        /// <summary>
        /// The state is set before reloading so that the reload filters by the new tab.
        /// </summary>
        public Task ChangeState(ViewState newState)
        {
            this.CurrentState = newState;
            return this.LoadData(false);
        }

        internal Task LoadRequests()
        {
            return this.ChangeState(ViewState.REQUESTS);
        }
    }
}
