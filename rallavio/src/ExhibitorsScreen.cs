/*
 * Shows an event's exhibitor list, or the children of a parent promotional item, with search,
 * category filter chips and a favorites toggle. AfterPush calls RefreshData, which fetches the
 * exhibitors and merges in sponsors. Unless a custom filter is active, RefreshData then lets
 * RecreateFilterState decide which list to show, and getPageContent rebuilds the grouped list view
 * from scratch. Filter selections live in the static FilterState, which every instance shares and
 * OnDisappearing writes back to; SelectedFiltersDic holds the page's own selection and is often
 * assigned the very same dictionary object. Chip taps, the chip-bar close control and the
 * empty-state button all go back through PerformFilterMultiselection, which ends in
 * RecreateFilterState again.
 */
using System;
using System.Net;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using rallavio.Util;
using rallavio.Views;
using Sentry;
using rallavio.Views.Components;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;

namespace rallavio
{
    /// <summary>
    /// Page behind IExhibitorsScreen; zalrarelContentPage hands out this same instance typed as its
    /// base page.
    /// </summary>
    public class ExhibitorsScreen : ZALRARELContentPage, IExhibitorsScreen
    {
        private Event zalrarelEvent;
        private PromotionalItem parentItem;

        private readonly StackLayout navigationLayout;
        StackLayout stl1;
        StackLayout _exhibitorsEmptyScreenLayout;
        /// <summary>
        /// Set by ClearAllFilters; while true, RecreateFilterState skips the server's
        /// recommended_filter, so a filter the user cleared is not put back on the next refresh.
        /// </summary>
        bool overrideRecommendation = false;
        /// <summary>
        /// Mirrors the favorites toggle; every list computation reads it, and it is passed on to
        /// the map screen.
        /// </summary>
        public bool FavoriteFilterOn { get; protected set; }
        FilterLayout _selectedFilterLayout;
        WrapLayout _selectedFilterBtnWrapLayout;
        /// <summary>
        /// Static, so the selection is shared by every ExhibitorsScreen and outlives a single page;
        /// OnDisappearing writes SelectedFiltersDic into it and RecreateFilterState reads it back.
        /// Several assignments make it and SelectedFiltersDic the same object, so clearing one then
        /// clears both.
        /// </summary>
        public static  Dictionary<string, List<CategoryOption>> FilterState =
            new Dictionary<string,  List<CategoryOption>>();
        /// <summary>
        /// True when FilterState is null or has no categories; a category whose option list is
        /// empty still counts as a filter, e.g. a single key "Sector" mapped to an empty list gives
        /// false.
        /// </summary>
        private bool isFilterClear
        {
            get
            {
                return FilterState?.Select(X => X.Value)?.Any() != true;
            }
        }
        ParentStackLayout wrapperLayout;
        public List<Exhibitor> AllExhibitors { get; protected set; }

        public ExhibitorsResult ExhibitorsResult { get; protected set; }
        ExhibitorList exhibitors;
        public Dictionary<string, List<CategoryOption>> SelectedFiltersDic { get; set; }
        public ObservableCollection<Grouping<string, Exhibitor>> ExhibitorList { get; set; }
        SearchBar _searchBar;
        private readonly string filterKeyword;
        Grid _buttonGrid;
        /// <summary>
        /// Set by PerformCustomFilter; while true, RefreshData leaves the shown list alone instead
        /// of calling RecreateFilterState, and the favorites toggle drops the custom filter before
        /// acting.
        /// </summary>
        bool _customFilter;
        /// <summary>
        /// The strip currently in column 1 of _buttonGrid, kept so ShowFilterButton can remove it
        /// before adding its replacement.
        /// </summary>
        StackLayout _filterButtonStrip;

        ActivityIndicator active;
        public ZALRARELContentPage zalrarelContentPage { get { return this; } }
        /// <summary>
        /// Builds the static layout only; no data is loaded here. The list appears once AfterPush
        /// runs RefreshData, and until then stl1 holds only the spinning activity indicator.
        /// </summary>
        public ExhibitorsScreen(Event _event, PromotionalItem parent = null)
        {
            HideSoftInputOnTapped = true;
            SelectedFiltersDic = new Dictionary<string, List<CategoryOption>>();
            ExhibitorList = new ObservableCollection<Grouping<string, Exhibitor>>();
            zalrarelEvent = _event;
            parentItem = parent;

            NavigationPage.SetHasNavigationBar(this, false);

            ContentView mapButton = null;

            // The map shortcut appears only for events with a map and only on the top-level list,
            // not when the page lists the children of a parent item.
            if (_event.has_map && parentItem == null)
            {
                var mapSrc = new ColorizedImage
                {
                    HeightRequest = EventTab.MainNavigationBarImageSize,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(10),
                    Color = Colors.White,
                    VerticalOptions = LayoutOptions.Center

                };

                mapSrc.Source = "Plattegrond_icon.png";
                mapSrc.StyleId = ButtonUtil.MAP_ICON;

                var mapTap = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // When PopTo returns null, a new map screen is pushed, carrying the
                        // current favorites state.
                        if (await App.PopTo<EventMapScreen>(true) == null)
                        {
                            await Navigation.PushAsync(new EventMapScreen(zalrarelEvent, true, null, FavoriteFilterOn));
                        }
                    })
                };
                mapSrc.GestureRecognizers.Add(mapTap);

                // The background is the primary colour with its luminosity lowered by 0.1 and
                // clamped at zero: a luminosity of 0.6 gives 0.5, one of 0.05 gives 0.
                mapButton = new ContentView
                {
                    BackgroundColor = _event.PrimaryColor
                                            .WithLuminosity(Math.Max(0, _event.PrimaryColor.GetLuminosity() - 0.1f)),
                    HeightRequest = EventTab.MainNavigationBarSize,
                    WidthRequest = EventTab.MainNavigationBarSize,
                    Content = mapSrc
                };
            }
            NavigationPage.SetHasNavigationBar(this, false);
            // The title is the parent item's name when there is one, else the event's exhibitors
            // label.
            navigationLayout = (new NavigationUtil()).Navigate(true, _event.PrimaryColor, parentItem?.Name ?? _event.settings.exhibitors_label, mapButton);

            stl1 = new StackLayout
            {
                Padding = new Thickness(0, 7, 0, 0),
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Spacing = 15,
            };

            active = new ActivityIndicator
            {
                IsRunning = true,
                Margin = 10,
            };

            stl1.Children.Add(active);

            // FilterLayout is used by child index: child 0 is the wrap panel holding one chip per
            // selected option, child 1 is the close control that clears the whole selection. The
            // layout is in the page only while chips are shown; SetFilterDesign inserts it and the
            // removal paths take it out.
            _selectedFilterLayout = new FilterLayout();
            _selectedFilterBtnWrapLayout = (WrapLayout)_selectedFilterLayout.Children[0];
            _selectedFilterBtnWrapLayout.Margin = new Thickness(15, 0, 15, 0);
            var _selectedFilterCloseBtn = (View)_selectedFilterLayout.Children[1];
            _selectedFilterLayout.Margin = new Thickness(2, 12, 13, 0);
            // Closing the chip bar clears both filter dictionaries before the next line computes
            // its list from the now empty FilterState. Because ClearAllFilters also sets
            // overrideRecommendation, RecreateFilterState then falls through to the unfiltered or
            // favorites-only list instead of reapplying a recommended filter.
            _selectedFilterCloseBtn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(() =>
                {
                    RemoveSelectedFilterLayout();
                    PerformFilterMultiselection(SelectedFiltersDic, ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
                })
            });



            // Children start as exactly three: navigation bar, search area, list container.
            // SetFilterDesign relies on that count to insert the chip bar once, at index 2 between
            // the search area and the list.
            wrapperLayout = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 2,
                Children = { navigationLayout, CreateSearchArea(), stl1 }
            };
            Content = wrapperLayout;
        }

        /// <summary>
        /// Takes the chip bar out of the page and resets all filter state. It dereferences the
        /// exhibitors view, so getPageContent must have created the list at least once before this
        /// runs.
        /// </summary>
        void RemoveSelectedFilterLayout()
        {
            _selectedFilterBtnWrapLayout.Children.Clear();
            wrapperLayout.Children.Remove(_selectedFilterLayout);
            // The old list source is cleared so stale results are not shown until the next
            // getPageContent or search.
            exhibitors.ItemsSource = null;
            ClearAllFilters();
        }
        /// <summary>
        /// Clears the static and page dictionaries and blocks the recommended filter from coming
        /// back; both Clear calls act on one object when the two are aliased.
        /// </summary>
        void ClearAllFilters()
        {
            overrideRecommendation = true;
            FilterState?.Clear();
            SelectedFiltersDic?.Clear();
        }
        /// <summary>
        /// Builds the strip beside the search bar and swaps it into the grid. It runs from
        /// CreateSearchArea and again after every successful fetch in RefreshData, so each time a
        /// new strip with a fresh favorites button replaces the old one.
        /// </summary>
        protected void ShowFilterButton()
        {
            var stl = new StackLayout
            {
                Padding = new Thickness(10, 5, 10, 5),
                Spacing = 10,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromRgb(242, 242, 242),
                MinimumHeightRequest = 46,
                VerticalOptions = LayoutOptions.Fill
            };

            // The filter icon appears only once the loaded result has at least one tag category;
            // on the constructor-time call ExhibitorsResult is still null, so only the favorites
            // button is shown.
            if (ExhibitorsResult?.tags?.Count > 0)
            {
                var btn = new Microsoft.Maui.Controls.Image
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Source = "ic_filter.png"
                };

                stl.Children.Add(btn);

                var tapCondition = new TapGestureRecognizer();
                tapCondition.Command = new DebounceCommand(async () =>
                {
                    await this.Navigation.PushAsync(new ExhibitorListFilterScreen(this, zalrarelEvent));
                });
                btn.GestureRecognizers.Add(tapCondition);
            }

            var btnFavorites = new FavoriteButton
            {
                Padding = new Thickness(5, 0, 5, 0)
            };
            // Toggling favorites recomputes the list from AllExhibitors rather than from what is
            // on screen, so the cases below cover each combination of filter and favorites state.
            btnFavorites.Clicked += (sender, e) =>
            {
                var btn = sender as FavoriteButton;
                if (btn != null)
                {
                    // A custom filter is dropped first; RemoveSelectedFilterLayout also clears
                    // FilterState, so the cases below then see no filter.
                    if (_customFilter)
                    {
                        RemoveSelectedFilterLayout();
                        _customFilter = false;
                    }
                    btn.Selected = !btn.Selected;

                    FavoriteFilterOn = btn.Selected;

                    var fal = AllExhibitors;
                    if (fal == null) return;

                    // No category filter and favorites on: keep only entries that are both
                    // favorite and exhibitor. With favorites off and no filter, fal stays the full
                    // list.
                    if (isFilterClear && FavoriteFilterOn)
                    {
                        fal = new List<Exhibitor>();
                        foreach (var c in AllExhibitors)
                        {
                            if (c?.Is_Favorite == true && c?.Is_exhibitor == true)
                                fal.Add(c);
                        }
                    }
                    else if (!isFilterClear)
                    {
                        // With a category filter, the shared filter helper gets it together with
                        // the new favorites flag.
                        fal = ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn);
                    }
                    getPageContent(fal);
                }
            };
            // A rebuilt strip starts with the page's current favorites state, so replacing the
            // strip does not reset the toggle.
            btnFavorites.Selected = FavoriteFilterOn;
            stl.Children.Add(btnFavorites);

            // The previous strip is removed first so that repeated calls do not pile strips into
            // the same cell.
            if (_filterButtonStrip != null)
                _buttonGrid.Remove(_filterButtonStrip);
            _filterButtonStrip = stl;
            _buttonGrid.Add(stl, 1, 0);
        }
        /// <summary>
        /// Returns the grid holding the search bar in the star-width column and the filter strip in
        /// the auto-width column. ShowFilterButton is called only after _buttonGrid exists, since
        /// it adds into it.
        /// </summary>
        private Grid CreateSearchArea()
        {
            var searchBarHeight = PlatformHelper.OnPlatform(30, 30, 60);

            // SearchBar used to filter the exhibitors.
            _searchBar = new CustomSearchBar
            {
                Placeholder = zalrarelEvent.GetLocalizedString("label.zoken"),
                HeightRequest = searchBarHeight,
                BorderWidth = 1,
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "",
                TextColor = Colors.DarkGray,
                FontSize = 13,
            };

            // Only an emptied search box reacts while typing: it drops the search result and
            // reloads through RefreshData, which redraws the list under the current filters.
            // Non-empty text waits for the search button.
            _searchBar.TextChanged += async (sender, e) =>
            {
                if (String.IsNullOrEmpty(e.NewTextValue))
                {
                    exhibitors.ItemsSource = null;
                    await RefreshData();
                }
            };

            // The text is passed as entered; PerformSearch trims and lowercases it.
            _searchBar.SearchButtonPressed += (sender, e) =>
            {
                PerformSearch(_searchBar.Text);
                _searchBar.HideSoftInputAsync(new CancellationToken());
            };

            _buttonGrid = new Grid
            {
                Margin = new Thickness(0, 1, 0, 0),
                ColumnSpacing = 0,
                ColumnDefinitions =
                    {
                        new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition{Width = new GridLength(1, GridUnitType.Auto)}
                    },
                RowDefinitions =
                    {
                        new RowDefinition{ Height=new GridLength(1, GridUnitType.Auto)}
                    },
                BackgroundColor = Color.FromRgb(242, 242, 242)

            };

            ShowFilterButton();
            _buttonGrid.Add(_searchBar, 0, 0);
            return _buttonGrid;
        }

        /// <summary>
        /// Search does not use the category filter or favorites: it matches against AllExhibitors
        /// and the event's sponsors and shows flat groups instead of per-category groups. Matching
        /// is a case-insensitive substring test on name, location or description.
        /// </summary>
        private void PerformSearch(string query)
        {
            ExhibitorList?.Clear();
            // Example: "  Coffee " becomes "coffee", which matches a location of "Coffee Corner".
            query = query?.Trim()?.ToLower();

            ObservableCollection<Exhibitor> _sponsors = new ObservableCollection<Exhibitor>();
            // Sponsors are searched only on the top-level list, and their group is added below
            // only when the event repeats sponsors on this list.
            if (parentItem == null && query != null)
            {
                foreach (Exhibitor sponsor in zalrarelEvent.sponsors)
                {
                    if(sponsor.Name.ToLower().Contains(query) || 
                        (sponsor.Location != null && sponsor.Location.ToLower().Contains(query)) || 
                        (sponsor.Description != null && sponsor.Description.ToLower().Contains(query)))
                    {
                        _sponsors.Add(sponsor);
                    }
                }
            }
            
            if (_sponsors.Count > 0 && zalrarelEvent.repeat_sponsors_on_exhibitors_list)
            {
                ExhibitorList.Add(new Grouping<string, Exhibitor>(zalrarelEvent.settings.sponsors_label, _sponsors));
            }

            // The local exhibitors query shadows the list-view field, which is why the view is
            // reached as this.exhibitors below.
            if (AllExhibitors != null && query != null)
            {
                // Only entries flagged as exhibitors match; results are ordered by Position, then
                // Name, so positions 1, 1, 2 with names B, A, C come out as A, B, C.
                var exhibitors = AllExhibitors.Where(e =>
                {
                    if (e.Is_exhibitor && (e.Name.ToLower().Contains(query) ||
                        (e.Location != null && e.Location.ToLower().Contains(query)) ||
                        (e.Description != null && e.Description.ToLower().Contains(query))))
                    {
                        return true;
                    }
                    return false;
                }).OrderBy(e => e.Position).ThenBy(e => e.Name);


                var defaultHeaderText = parentItem == null ? zalrarelEvent.settings.exhibitors_label : parentItem.Name;
                if (exhibitors is not null && exhibitors.Count() > 0)
                {
                    ExhibitorList.Add(new Grouping<string, Exhibitor>(defaultHeaderText, new ObservableCollection<Exhibitor>(exhibitors)));
                }
                SetListViewHeader();
                // An empty result unbinds the list; SetListViewHeader just above has already shown
                // the matching empty-state message.
                this.exhibitors.ItemsSource = ExhibitorList.Count > 0 ? ExhibitorList : null;
            }
        }
        /// <summary>
        /// Decides which list to show after a load or a filter change, in priority order: a stored
        /// FilterState, then the server's recommended filter unless the user cleared filters, then
        /// the plain list, narrowed to favorites when that toggle is on.
        /// </summary>
        public void RecreateFilterState()
        {
            // False for a null FilterState as well as an empty one.
            if (FilterState?.Count > 0)
            {
                // Adopts the stored selection, making the page dictionary the same object as the
                // static one.
                SelectedFiltersDic = FilterState;
                if (SelectedFiltersDic?.Count > 0)
                {
                    SetFilterDesign(this.SelectedFiltersDic);
                }
                else
                {
                    _selectedFilterBtnWrapLayout.Children.Clear();
                    wrapperLayout.Children.Remove(_selectedFilterLayout);
                }
                getPageContent(ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
            }
            else if (this.ExhibitorsResult?.recommended_filter != null)
            {
                // A recommended filter becomes a real selection by matching each recommended
                // category name against the loaded tags and keeping the options whose names are
                // listed. Example: recommended name "Sector" with options ["Food"], and a tag
                // "Sector" with options Food and Tech, yields a selection of Sector mapped to
                // [Food].
                if (this.ExhibitorsResult?.recommended_filter.Count > 0
                    && !overrideRecommendation)
                {
                    SelectedFiltersDic.Clear();
                    foreach (FilterCategoryValues recomendedFilter in this.ExhibitorsResult.recommended_filter)
                    {
                        //We need the options of the category as types. The Category class provides a list of CategoryOptions for each Category.
                        foreach (Category category in this.ExhibitorsResult.tags)
                        {
                            if (category.name.Equals(recomendedFilter.name))
                            {
                                // A category with no matching option is left out of the selection.
                                var epoList = category.options.Where(X => recomendedFilter.options.Any(Y => Y == X.name)).ToList();
                                if (epoList?.Count > 0)
                                {
                                    SelectedFiltersDic.Add(recomendedFilter.name, epoList);
                                }

                                // Runs whenever a category name matches, even if nothing was
                                // added, so FilterState ends up as the page dictionary itself.
                                FilterState = SelectedFiltersDic;
                            }
                        }
                    }
                    SetFilterDesign(SelectedFiltersDic);
                    getPageContent(ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
                }
                else
                {
                    // Recommendation overridden or empty: chips are cleared and the bar removed.
                    // The list is the favorites-only subset when no filter is set and favorites
                    // are on, else all exhibitors.
                    SetFilterDesign(SelectedFiltersDic);
                    _selectedFilterBtnWrapLayout.Children.Clear();
                    wrapperLayout.Children.Remove(_selectedFilterLayout);
                    getPageContent(this.isFilterClear && FavoriteFilterOn == true ? (new List<Exhibitor>(this.AllExhibitors.FindAll(c => (c.Is_Favorite == true && c.Is_exhibitor == true)))) : this.AllExhibitors);
                }
            }
            else
            {
                // No stored or recommended filter: same outcome as the branch above, with the
                // favorites subset built by a loop.
                SetFilterDesign(SelectedFiltersDic);
                _selectedFilterBtnWrapLayout.Children.Clear();
                wrapperLayout.Children.Remove(_selectedFilterLayout);

                var fal = AllExhibitors;
                if (isFilterClear && FavoriteFilterOn)
                {
                    fal = new List<Exhibitor>();
                    foreach (var c in AllExhibitors)
                    {
                        if (c.Is_Favorite && c.Is_exhibitor)
                            fal.Add(c);
                    }
                }
                getPageContent(fal);

            }
        }

        /// <summary>
        /// Sponsors get their own group only on the top-level list of events that repeat sponsors
        /// there.
        /// </summary>
        private bool shouldShowSponsorGroup()
        {
            return zalrarelEvent.repeat_sponsors_on_exhibitors_list && parentItem == null;
        }
        /// <summary>
        /// Loads the data once the page has been pushed, before the base handling runs.
        /// </summary>
        public override async Task<bool> AfterPush()
        {
            await RefreshData();

            return await base.AfterPush();
        }

        /// <summary>
        /// Fetches the exhibitors, passing force on to GetExhibitorsAsync (pull-to-refresh passes
        /// true), then redraws. Failures are not thrown: they are captured and handed to
        /// ProcessException, and the loading indicator is hidden either way.
        /// </summary>
        public async Task RefreshData(bool force = false)
        {
            EvnezaService service = AppSessionUtil.getEvnezaService();

            // Clear any existing web exception to prevent complications where we've retried
            CapturedNormalException = null;
            // Both slots are reset so a retry reports only its own failure.
            CapturedWebException = null;

            try
            {
                // A page opened under a parent item asks for that item's children by its Id; the
                // top-level list passes 0.
                ExhibitorsResult = await service.GetExhibitorsAsync(zalrarelEvent.id, filterKeyword, parentItem != null ? parentItem.Id : 0, force);
                // Entries not flagged as exhibitors are dropped from the response here.
                AllExhibitors = ExhibitorsResult.Result.Where(e=>e.Is_exhibitor).ToList();
                // Sponsors are merged in by Id, so one already present as an exhibitor is not
                // added twice; getPageContent later picks them out by Is_sponsor for the sponsor
                // group.
                if (shouldShowSponsorGroup() && zalrarelEvent.sponsors.Count > 0)
                {
                    if (zalrarelEvent?.sponsors != null)
                    {
                        var ids = AllExhibitors.Select(e => e.Id);
                        foreach (var item in zalrarelEvent.sponsors.Where(s => !ids.Contains(s.Id)))
                        {
                            AllExhibitors.Add(item);
                        }
                    }
                }

                // A custom filter's list stays on screen across refreshes.
                if (false == _customFilter)
                {
                    RecreateFilterState();

                }
                // ShowFilterButton runs first in the constructor, before any tags have loaded.
                // This call is the one that can add the filter icon, in a new strip that replaces
                // the previous one in the same grid cell.
                ShowFilterButton();
            }
            catch (Exception ex)
            {
                // Web failures and all other failures are kept in separate slots for
                // ProcessException.
                if (ex is WebException)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(ex);
                }
                else
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                }
            }

            // Hidden here as well as in getPageContent, since a failed load never reaches
            // getPageContent.
            active.IsVisible = false;
            active.IsRunning = false;

            await ProcessException(true, true);
        }

        /// <summary>
        /// Rebuilds the list view from scratch for the given entries: the old view is unbound and
        /// removed, a new one is created with pull-to-refresh, and the entries are grouped into
        /// ExhibitorList. A null argument gives an empty list showing the empty-state header.
        /// </summary>
        private void getPageContent(List<Exhibitor> eventexhibitor)
        {
            if (exhibitors != null)
            {
                exhibitors.ItemsSource = null;
                if (stl1.Children.Contains(exhibitors))
                    stl1.Children.Remove(exhibitors);
            }

            // Pull-to-refresh forces a reload through RefreshData, which, unless a custom filter
            // is active, calls back into this method and replaces this view.
            exhibitors = new ExhibitorList { IsPullToRefreshEnabled = true };
            exhibitors.Refreshing += async (sender, e) =>
            {
                exhibitors.IsRefreshing = true;
                await RefreshData(true);
                exhibitors.IsRefreshing = false;
            };

            // The grouping collection is reused and emptied, not replaced; the new view is handed
            // it below.
            ExhibitorList?.Clear();
            if (eventexhibitor != null)
            {
                // Sponsors come first, as their own group. An entry flagged both sponsor and
                // exhibitor appears here and again in the exhibitor groups.
                var sponsors = eventexhibitor
                            .Where(e=>e != null && e.Is_sponsor);

                if(shouldShowSponsorGroup() && sponsors.Any())
                {
                    ExhibitorList.Add(new Grouping<string,Exhibitor>(zalrarelEvent.settings.sponsors_label, 
                        new ObservableCollection<Exhibitor>(sponsors)));
                }
                // Exhibitors are taken in Position, then Name order, so entries within each group,
                // and the order in which groups are created, follow that order.
                var orderedExhibitors = eventexhibitor.Where(e=>e != null && e.Is_exhibitor).OrderBy(e => e.Position).ThenBy(e => e.Name);
                // Catch-all group for exhibitors without categories, headed by the parent item
                // name or the exhibitors label; it is added after all category groups.
                Grouping<string, Exhibitor> noCategories = new Grouping<string, Exhibitor>(parentItem == null ? zalrarelEvent.settings.exhibitors_label : parentItem.Name, new List<Exhibitor>());
                foreach (Exhibitor c in orderedExhibitors)
                {
                    if (c.Categories != null && c.Categories.Count > 0)
                    {
                        // An exhibitor is added once per category, so one with categories Food and
                        // Drinks is listed under both. Groups are found by key with a linear scan
                        // of ExhibitorList and created on first use, so a category named like the
                        // sponsor label joins the sponsor group.
                        foreach (string cat in c.Categories)
                        {
                            Grouping<string, Exhibitor> group = null;
                            foreach (var catGroup in ExhibitorList)
                            {
                                if (catGroup.Key == cat)
                                {
                                    group = catGroup;
                                    break;
                                }
                            }
                            if (group == null)
                            {
                                group = new Grouping<string, Exhibitor>(cat, new List<Exhibitor>());
                                ExhibitorList.Add(group);
                            }
                            group.Add(c);
                        }
                        // Categorised exhibitors skip the catch-all group.
                        continue;
                    }
                    noCategories.Add(c);
                }

                if (noCategories != null && noCategories.Count > 0)
                {
                    ExhibitorList.Add(noCategories);
                }
            }

            exhibitors.getEventExhibitorListView(ExhibitorList, this.zalrarelEvent);
            // Opening an item resets the selection so the same row can be tapped again.
            exhibitors.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem != null)
                {
                    await AppUtil.OpenPromotionalItem((PromotionalItem)((Exhibitor)e.SelectedItem), this.zalrarelEvent, this.ExhibitorsResult);
                    exhibitors.SelectedItem = null;
                }
            };

            // The empty-state view is created when the new view has no header and becomes that
            // header; SetListViewHeader only sets its text and visibility.
            if (exhibitors.Header == null)
            {

                _exhibitorsEmptyScreenLayout = new InformationView(zalrarelEvent.GetLocalizedString("label.no-exhibitors-listed-at-the-moment"), null, zalrarelEvent);
                var eventinfolayout = new StackLayout { BackgroundColor = AppUtil.LIGHTER_BACKGROUND, Children = { _exhibitorsEmptyScreenLayout }, };
                eventinfolayout.Padding = new Thickness(0, 0, 0, 5);
                exhibitors.Header = eventinfolayout;
            }
            SetListViewHeader();
            stl1.Children.Add(exhibitors);

            //Remove big Loading Indicator
            active.IsVisible = false;
            active.IsRunning = false;
        }

        /// <summary>
        /// Shows the empty-state header only when there are no groups, and picks its message from
        /// whether a filter and a search text are present: both give search-again-without-filter,
        /// filter only gives clear-filter, search only gives clear-search, neither gives the plain
        /// message with no button.
        /// </summary>
        void SetListViewHeader()
        {
            if (this.ExhibitorList?.Count == 0)
            {
                if (SelectedFiltersDic.Count > 0)
                {
                    if (!string.IsNullOrEmpty(_searchBar.Text))
                    {
                        //No data with search + filter
                        SetTextProperties(FilterResult.SearchAgainWithoutFilter);
                    }
                    else
                    {
                        //No data with filter
                        SetTextProperties(FilterResult.NoDataWithFilter);
                    }
                }
                else if (SelectedFiltersDic.Count == 0 && string.IsNullOrEmpty(_searchBar.Text))
                {
                    //No data without filter
                    SetTextProperties(FilterResult.NoDataWithoutFilterAndSearch, false);
                }
                else if (!string.IsNullOrEmpty(_searchBar.Text))
                {
                    SetTextProperties(FilterResult.NoDataWithSerach);
                }
                // Uses the header created by the latest getPageContent.
                _exhibitorsEmptyScreenLayout.IsVisible = true;
            }
            else
            {
                _exhibitorsEmptyScreenLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Fills the empty-state view, whose child 0 is the message label and child 1 the action
        /// button.
        /// </summary>
        private void SetTextProperties(FilterResult participantsResults, bool hasButton = true)
        {
            var label = (Label)_exhibitorsEmptyScreenLayout.Children[0];
            var button = (ZALRARELButton)_exhibitorsEmptyScreenLayout.Children[1];

            button.IsVisible = hasButton;
            // The handler picks its action from the button's current text, compared with the
            // localized strings set in the switch below, so one handler serves all three button
            // kinds.
            button.Clicked += (sender, e) =>
            {
                if (button.Text.Equals(zalrarelEvent.GetLocalizedString("button.clear-filter")))
                {
                    RemoveSelectedFilterLayout();
                    PerformFilterMultiselection(SelectedFiltersDic, ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
                }
                else if (button.Text.Equals(zalrarelEvent.GetLocalizedString("button.clear-search")))
                {
                    _searchBar.Text = "";
                    PerformFilterMultiselection(SelectedFiltersDic, ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
                }
                else if (button.Text.Equals(zalrarelEvent.GetLocalizedString("button.search-again-without-filter")))
                {
                    // Clears the filters, then reruns the same query, which PerformSearch applies
                    // to all exhibitors.
                    RemoveSelectedFilterLayout();
                    PerformSearch(_searchBar.Text);
                }
            };

            switch (participantsResults)
            {
                case FilterResult.NoDataWithFilter:
                    label.Text = zalrarelEvent.GetLocalizedString("label.no-exhibitors-matching-your-filter");
                    button.Text = zalrarelEvent.GetLocalizedString("button.clear-filter");
                    break;
                case FilterResult.NoDataWithSerach:
                    label.Text = zalrarelEvent.GetLocalizedString("label.no-exhibitors-matching-your-query");
                    button.Text = zalrarelEvent.GetLocalizedString("button.clear-search");
                    break;
                case FilterResult.SearchAgainWithoutFilter:
                    label.Text = zalrarelEvent.GetLocalizedString("label.no-exhibitors-matching-your-query");
                    button.Text = zalrarelEvent.GetLocalizedString("button.search-again-without-filter");
                    break;
                case FilterResult.NoDataWithoutFilterAndSearch:
                    label.Text = zalrarelEvent.GetLocalizedString("label.no-exhibitors-listed-at-the-moment");
                    // This case also gets hasButton false from SetListViewHeader, so the button is
                    // hidden as well as blank.
                    button.Text = "";
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Applies a filter selection: draws its chips, then lets RecreateFilterState pick and show
        /// the list. FilterState is overwritten only when the filtered list is non-empty; an empty
        /// result leaves the previous FilterState in place unless the two dictionaries are already
        /// the same object.
        /// </summary>
        public void PerformFilterMultiselection(Dictionary<string, List<CategoryOption>> selectedFilter, List<Exhibitor> exhibitorsList)
        {
            this.SelectedFiltersDic = selectedFilter;
            SetFilterDesign(selectedFilter);
            if (exhibitorsList.Count > 0)
            {
                FilterState = this.SelectedFiltersDic;
            }
            RecreateFilterState();
        }
        /// <summary>
        /// Shows a caller-supplied list as is, with chips for the given selection, bypassing
        /// FilterState and the recommendation logic; the _customFilter flag keeps refreshes from
        /// replacing it. SelectedFiltersDic is not changed here.
        /// </summary>
        public void PerformCustomFilter(Dictionary<string, List<CategoryOption>> selectedFilter, List<Exhibitor> exhibitorsList)
        {
            _customFilter = true;
            SetFilterDesign(selectedFilter);
            getPageContent(exhibitorsList);
        }
        /// <summary>
        /// Redraws the chip bar with one chip per selected option across all categories. The bar is
        /// inserted into the page when there is at least one category, but this method never
        /// removes it.
        /// </summary>
        public void SetFilterDesign(Dictionary<string, List<CategoryOption>> selectedFilter)
        {
            this._selectedFilterBtnWrapLayout.Children.Clear();
            if (selectedFilter != null)
            {
                if (selectedFilter.Count > 0)
                {
                    foreach (KeyValuePair<string, List<CategoryOption>> eventCategoryOption in selectedFilter)
                    {
                        foreach (var epo in eventCategoryOption.Value)
                        {
                            var filterBtn = new FilterButtonLayout(epo.name, epo.color);
                            _selectedFilterBtnWrapLayout.Children.Add(filterBtn);
                            filterBtn.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(() =>
                                {
                                    _selectedFilterBtnWrapLayout.Children.Remove(filterBtn);
                                    // Removes the tapped option from the page selection. An
                                    // emptied category is removed and the loop stops at once,
                                    // since a Dictionary may not be changed while it is being
                                    // enumerated.
                                    foreach (var epol in SelectedFiltersDic)
                                    {
                                        if (epol.Value.Contains(epo))
                                        {
                                            epol.Value.Remove(epo);
                                        }
                                        if (epol.Value.Count <= 0)
                                        {
                                            this.SelectedFiltersDic.Remove(epol.Key);
                                            break;
                                        }
                                    }

                                    // With the last chip gone, the bar leaves the page and
                                    // ClearAllFilters keeps the recommendation from coming back.
                                    if (this.SelectedFiltersDic.Count == 0)
                                    {
                                        this.wrapperLayout.Children.Remove(_selectedFilterLayout);
                                        ClearAllFilters();
                                    }

                                    PerformFilterMultiselection(SelectedFiltersDic, ExhibitorListFilterScreen.GetFilteredExhibitorList(FilterState, AllExhibitors, FavoriteFilterOn));
                                })
                            });
                        }
                        // The count check makes the insert happen once, however many categories
                        // are looped over, and only while the page holds its original three
                        // children.
                        if (wrapperLayout.Children.Count == 3)
                        {
                            wrapperLayout.Children.Insert(2, _selectedFilterLayout);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Saves the page selection to the static FilterState whenever the page is hidden,
        /// including when another screen is pushed over it, so RecreateFilterState can restore the
        /// chips on the next load.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            FilterState = this.SelectedFiltersDic;
        }
    }
}
