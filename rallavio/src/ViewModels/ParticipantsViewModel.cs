/*
 * Loads an event's participant list for the selected tab or filter and exposes it as grouped
 * sections for binding. Each state change goes through ChangeState, Reset or UpdateListWithFilter:
 * these set CurrentState and then call LoadData, which runs _LoadData through DataRequester.
 * _LoadData picks the service call from CurrentState and refreshes Categories and
 * Recommended_Filter from the result. It then narrows the Favorites and Active views on the client
 * from AllParticipants and publishes VisibleParticipants. CurrentState also drives each tab's
 * IsActive flag, and the RECOMMENDED tab becomes visible only once a load returns a recommended
 * filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using rallavio.Util;
using static rallavio.Util.AppUtil;

namespace rallavio.ViewModels
{
    public class ParticipantsViewModel : BindableBase
    {
        IDialogService DialogService;
        IEvnezaService zalrarelService;

        public DataRequester DataRequester { get; private set; } = new DataRequester();

        /// <summary>
        /// Tabs in display order. FILTER, SEARCH and UNINITIALIZED have no tab, so
        /// SelectedTabViewModel returns null in those states.
        /// </summary>
        List<TabBarViewModel<ViewState>> _tabButtons;

        TabBarViewModel<ViewState> _selectedTab;

        IEnumerable _participants;

        /// <summary>
        /// Starts as UNINITIALIZED so that the first _LoadData switches to DefaultState.
        /// </summary>
        ViewState _currentState = ViewState.UNINITIALIZED;

        /// <summary>
        /// Holds the selected options for each category key. _selectedFilterOptions is a flat copy
        /// that the SelectedFilter setter keeps in step with it.
        /// </summary>
        Dictionary<string, List<CategoryOption>> _selectedFilter = new Dictionary<string, List<CategoryOption>>();
        ObservableCollection<CategoryOption> _selectedFilterOptions = new ObservableCollection<CategoryOption>();

        bool _hasVisibleResults;

        /// <summary>
        /// The last full list from a non-contacts load. The Favorites and Active views filter this
        /// list instead of asking the server.
        /// </summary>
        public List<EventParticipant> AllParticipants { get; set; } = new List<EventParticipant>();  

        public enum ViewState { ALL, RECOMMENDED, ACTIVE, FAVORITES, MY_CONTACTS, FILTER, SEARCH, UNINITIALIZED } 

        public ParticipantsViewModel(IEvnezaService s, IDialogService ds)
        {
            DialogService = ds;
            zalrarelService = s;
            _tabButtons = new List<TabBarViewModel<ViewState>>
            {
                new TabBarViewModel<ViewState>()
                {
                    Value = ViewState.ALL,
                    Command = new Command(() => ChangeState(ViewState.ALL))
                },
                new TabBarViewModel<ViewState>()
                {
                    Value = ViewState.RECOMMENDED,
                    IsVisible = false,
                    Command = new Command(() => ChangeState(ViewState.RECOMMENDED))
                },
                new TabBarViewModel<ViewState>()
                {
                    Value = ViewState.ACTIVE,
                    Command = new Command(() => ChangeState(ViewState.ACTIVE))
                },
                new TabBarViewModel<ViewState>()
                {
                    Value = ViewState.FAVORITES,
                    Command = new Command(() => ChangeState(ViewState.FAVORITES))
                },
                new TabBarViewModel<ViewState>()
                {
                    Value = ViewState.MY_CONTACTS,
                    Command = new Command(() => ChangeState(ViewState.MY_CONTACTS))
                }
            };
        }

        /// <summary>
        /// force reaches only the general participants request, and RefreshCurrentView is the
        /// caller that passes true.
        /// </summary>
        public async Task LoadData(bool force = false)
        {
            await DataRequester.Request(async () => 
            {
                await _LoadData(force);
            }, 5);
        }
        
        public Event Event { get; set; }

        public List<TabBarViewModel<ViewState>> TabButtonModels
        {
            get { return _tabButtons; }
        }

        public TabBarViewModel<ViewState> SelectedTabViewModel
        {
            get
            {
                foreach(var b in _tabButtons)
                {
                    if (CurrentState == b.Value)
                    {
                        return b;
                    }
                }
                return null;
            }
            set
            {
                // A null selection is ignored, so the current state is kept.
                if (value != null)
                {
                    CurrentState = value.Value;
                }
            }
        }

        public ViewState CurrentState
        {
            get
            {
                return _currentState;
            }

            private set {
                // Every tab's IsActive is updated before the change notification, so bound tabs
                // already show the new state when CurrentState is raised.
                foreach(var b in _tabButtons)
                {
                    b.IsActive = value == b.Value;
                }
                SetProperty(ref _currentState, value);
            }
        }

        public ViewState DefaultState
        {
            get {
                return HasRecommendedFilter ? ViewState.RECOMMENDED : ViewState.ALL;
            }
        }

        public bool HasRecommendedFilter
        {
            // Null-conditional: a null list yields null, and null > 0 is false.
            get { return Recommended_Filter?.Count > 0; }
        }

        public bool HasFilter 
        {  
            get { return Categories?.Count > 0; }
        }

        public List<Category> Categories { get; set; }

        public List<FilterCategoryValues> Recommended_Filter { get; set; }

        public Dictionary<string,List<CategoryOption>> SelectedFilter 
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                SetProperty(ref _selectedFilter, value);
                // The same ObservableCollection is cleared and refilled instead of replaced, so
                // bound views get collection change events. For example, {size:[S,M], color:[Red]}
                // gives S, M, Red in dictionary enumeration order.
                _selectedFilterOptions.Clear();
                foreach (var category in _selectedFilter)
                {
                    var options = category.Value;
                    foreach(var option in options)
                    {
                        _selectedFilterOptions.Add(option);
                    }
                }
                OnPropertyChanged("SelectedFilterOptions");
            }
        }

        public IEnumerable<CategoryOption> SelectedFilterOptions
        {
            get
            {
                return _selectedFilterOptions;
            }
        }

        public string Query { get; set; }

        public IEnumerable VisibleParticipants
        { 
            get { return _participants; }

            private set { SetProperty(ref _participants, value); } 
        }

        public bool HasVisibleResults
        {
            // Set at the end of _LoadData, which raises the change notification itself.
            get { return _hasVisibleResults; }
        }

        private void RefreshTabs()
        {
            foreach (var tab in _tabButtons)
            {
                if (tab.Value == ViewState.RECOMMENDED)
                {
                    // Only the RECOMMENDED tab's visibility depends on load results.
                    tab.IsVisible = HasRecommendedFilter;
                }
            }
            OnPropertyChanged("TabButtonModels");
        }

        public async Task RefreshCurrentView() 
        {
            await LoadData(true);
        }

        private async Task _LoadData(bool force = false)
        {
            // On the first load Recommended_Filter is still unset, so DefaultState resolves to
            // ALL.
            if (CurrentState == ViewState.UNINITIALIZED)
            {
                CurrentState = DefaultState;
            }
            ParticipantsFilter filter = ParticipantsFilter.query;

            // Event must be assigned before any load, because it is read here without a null
            // check.
            bool include_hidden = this.Event.CanViewHiddenParticipants;

            EventParticipantResult all;

            if (CurrentState == ViewState.FILTER ||  CurrentState == ViewState.RECOMMENDED)
            {
                // The filter cannot be built without categories, so a plain query is fetched first
                // just to obtain the categories and the recommended filter.
                if (!HasFilter)
                {
                    all = await zalrarelService.GetEventParticipantsAsync(Event.id, filter, string.Empty, true, null, include_hidden);
                    Categories = all.categories;
                    Recommended_Filter = all.recommended_filter;
                }

                // RECOMMENDED turns the server's recommended values into per-category options,
                // while FILTER uses the user's SelectedFilter. The boolean passed below tells the
                // service which of the two it is.
                Dictionary<string, List<CategoryOption>> selectedFilters = CurrentState == ViewState.RECOMMENDED ? FilterCategoryValues.LoadIntoFilter(Recommended_Filter, Categories) : SelectedFilter;

                all = await zalrarelService.GetEventParticipantsAsyncMultipleSelection(Event.id, ParticipantsFilter.category, selectedFilters, "", false, (CurrentState == ViewState.RECOMMENDED ), include_hidden);
            }
            else if (CurrentState == ViewState.MY_CONTACTS)
            {
                all = await zalrarelService.GetMyEventContactParticipantsAsync(Event.id);
                // Contacts results are shown with hidden cleared on each entry.
                foreach (var p in all.Result)
                {
                    p.hidden = false;
                }
            }
            else
            {
                all = await zalrarelService.GetEventParticipantsAsync(Event.id, filter, Query, force, null, include_hidden);
            }

            List<EventParticipant> participants;
            // A contacts result replaces neither AllParticipants nor the categories, so both keep
            // the values from the previous load.
            if (CurrentState == ViewState.MY_CONTACTS)
            {
                participants = all.Result;
            }
            else
            {
                Categories = all.categories;
                Recommended_Filter = all.recommended_filter;
                OnPropertyChanged("Categories");
                OnPropertyChanged("HasFilter");
                OnPropertyChanged("Recommended_Filter");
                OnPropertyChanged("HasRecommendedFilter");
                RefreshTabs();

                AllParticipants = all.Result;
                participants = AllParticipants;
            }
            // Favorites and Active are client-side subsets of the full list just loaded. Active
            // keeps participants whose user_id is above zero.
            if (CurrentState == ViewState.FAVORITES)
            {
                participants = AllParticipants.Where(p => p.Is_favorite).ToList();
            }
            else if (CurrentState == ViewState.ACTIVE)
            { 
                participants = AllParticipants.Where(p => p.user_id > 0).ToList();
            }

            // Stored without notification; HasVisibleResults is raised after VisibleParticipants
            // is set.
            _hasVisibleResults = participants.Count > 0;
            if (CurrentState == ViewState.RECOMMENDED)
            {

                // Recommended view: highest matchScore first, ties broken by StatusSort, then
                // split into sections keyed by ScoreGroup, each with a localized header.
                VisibleParticipants = participants.OrderByDescending(u => u.matchScore).ThenBy(u => u.StatusSort).GroupBy(u => u.ScoreGroup).Select(uGroup => new Grouping<string, EventParticipant>(Event.GetLocalizedString(uGroup.Key), uGroup));
            } else
            {
                // Other views sort by SortString and split into sections by NameSort, whose value
                // becomes the header.
                VisibleParticipants = participants.OrderBy(u => u.SortString).GroupBy(u => u.NameSort).Select(uGroup => new Grouping<string, EventParticipant>(uGroup.Key, uGroup));
            }
            OnPropertyChanged("HasVisibleResults");
        }

        public Task Reset()
        {
            CurrentState = DefaultState;
            return LoadData(false);
        }

        public Task ChangeState(ViewState newState)
        {
            CurrentState = newState;
            return LoadData(false);
        }

        internal Task LoadRecommendedFilter()
        {
            return ChangeState(ViewState.RECOMMENDED);
        }

        internal Task UpdateListWithFilter(Dictionary<string, List<CategoryOption>> selectedFiltersDic)
        {
            SelectedFilter = selectedFiltersDic;
            // An empty selection returns to ALL instead of showing an empty filter view.
            CurrentState = SelectedFilter.Count > 0  ? ViewState.FILTER : ViewState.ALL; 
            return LoadData(false);
        }
    }
}
