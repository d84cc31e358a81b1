/*
 * Shows up to two event map tabs: a plain map image and an exhibitors map whose points come from
 * the exhibitors service. The constructor builds the page stack, the tab bar and a search and
 * filter strip. AfterPush picks the first tab, and OnAppearing loads exhibitors, with retries,
 * before rebuilding filter state. Category selections pass between pages through the static
 * ExhibitorsScreen.FilterState dictionary, which FilterExhibitor reads to flag points. The chip
 * layout for the current selection sits in the page stack only while a selection exists; removing
 * the last chip clears the filter, its selection and the stored state.
 */
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.ApplicationModel;

using System.Collections.Generic;
using rallavio.Util;
using System.Linq;
using rallavio.Views.Components;
using CommunityToolkit.Maui.Views;
using rallavio.Views;
using System.Net;
using System.Runtime.ExceptionServices;
using static rallavio.Views.Components.MapControl;
using Microsoft.Maui.Graphics;

namespace rallavio;

public partial class EventMapScreen : ZALRARELContentPage, IExhibitorsScreen
{
    /// <summary>
    /// Built by NavigationUtil and kept as the first child of stl.
    /// </summary>
    Microsoft.Maui.Controls.Layout navigationLayout;
    /// <summary>
    /// General map, shown for tab ValueId 0; it stays null when the event has no map_url.
    /// </summary>
    MapControl _mapControl;
    /// <summary>
    /// Exhibitors map, shown for tab ValueId 1; it stays null when the event has no
    /// exhibitors_map_url, and all search, favorite and category filtering acts on it.
    /// </summary>
    MapControl _mapExhibitorsControl;
    ScrollTabBar _scrollBar;
    Microsoft.Maui.Graphics.Color primaryColor;
    private Event zalrarelEvent;

    /// <summary>
    /// Optional item to open on the exhibitors map once points load; InitAllResults first resolves
    /// its top parent through FindParentPosition.
    /// </summary>
    private PromotionalItem _exhibitor = null;

    private StackLayout searchWrapperLayout;
    private FilterLayout _selectedFilterLayout;
    private WrapLayout _selectedFilterBtnWrapLayout;
    /// <summary>
    /// Page root, with children in the order navigation, tab bar, search area, map grid;
    /// SetFilterDesign relies on this count of four to insert the chip layout at index 3.
    /// </summary>
    private ParentStackLayout stl;
    private ColorizedImage _filterButton;
    private List<Exhibitor> _filteredExibitors;
    private CustomSearchBar _searchBar;

    /// <summary>
    /// Read only by AfterPush to choose the exhibitors tab first when that map exists.
    /// </summary>
    private bool startOnExhibitors;
    bool overrideRecommendation = false;

    /// <summary>
    /// False whenever the exhibitors map was not created.
    /// </summary>
    public bool FavoriteFilterOn => _mapExhibitorsControl is MapControl mapControl && mapControl.FavoriteApplied;

    public ExhibitorsResult ExhibitorsResult { get; protected set; }
    public Dictionary<string, List<CategoryOption>> SelectedFiltersDic { get; set; }
    public ZALRARELContentPage zalrarelContentPage => this;
    /// <summary>
    /// Null until InitAllResults has loaded a result.
    /// </summary>
    public List<Exhibitor> AllExhibitors => ExhibitorsResult?.Result;

    public EventMapScreen(Event zalrarelEvent, bool startOnExhibitors = false, PromotionalItem exhibitor = null, bool highlightFavo = false)
	{
        this.HideSoftInputOnTapped = true;
        this.startOnExhibitors = startOnExhibitors;
        SelectedFiltersDic = new Dictionary<string, List<CategoryOption>>();
        _filteredExibitors = new List<Exhibitor>();
		this.zalrarelEvent = zalrarelEvent;
        _exhibitor = exhibitor;

        // Needs zalrarelEvent already set, because the search area reads localized strings from
        // it.
        searchWrapperLayout = CreateSearchArea(highlightFavo);

        primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
        NavigationPage.SetHasNavigationBar(this, false);

        navigationLayout = new NavigationUtil().Navigate(true, primaryColor, null, null, null, null, null);

        Microsoft.Maui.Controls.Grid grid = new Microsoft.Maui.Controls.Grid()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        stl = new ParentStackLayout()
        {
            Spacing = 5,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            Children = { navigationLayout }
        };

        List<ScrollTabBarButton> tabButtons = new List<ScrollTabBarButton>();

        // The map tab and control exist only for a non-empty map_url; ValueId 0 is the value
        // OnTabSelected checks.
        if (!string.IsNullOrEmpty(zalrarelEvent.map_url))
        {
            var mapTabButton = new ScrollTabBarButton(zalrarelEvent.SecondaryColor) { ValueId = 0, Text = zalrarelEvent.GetLocalizedString("label.map") };
            tabButtons.Add(mapTabButton);

            // No ImageSource is set here; OnTabSelected assigns map_url the first time this tab is
            // selected.
            _mapControl = new MapControl()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ImagePointSource = "map_filter.png",
                ImageSelectedSource = "map_point.png",
                ImageStarSource = "map_star.png",
                BackgroundColor = stl.BackgroundColor
            };

            grid.Add(_mapControl);
        }

        if (!string.IsNullOrEmpty(zalrarelEvent.exhibitors_map_url))
        {
            var exhibMapTabButton = new ScrollTabBarButton(zalrarelEvent.SecondaryColor) { ValueId = 1, Text = zalrarelEvent.settings.exhibitors_map_label };
            tabButtons.Add(exhibMapTabButton);


            _mapExhibitorsControl = new MapControl()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ImagePointSource = "map_filter.png",
                ImageSelectedSource = "map_point.png",
                ImageStarSource = "map_star.png",
                BackgroundColor = stl.BackgroundColor
            };

            // Point Data holds the Exhibitor set when InitAllResults builds the points, and it is
            // passed to the detail screen along with the full result.
            _mapExhibitorsControl.TapPointCommand = new DebounceCommand<MapPoint>(async point =>
            {
                await Navigation.PushAsync(new SponsorDetailScreen((PromotionalItem)point.Data, zalrarelEvent, ExhibitorsResult));
            });

            // Keeps the map's favorite mode in step with the favorite button, which starts in the
            // same state.
            _mapExhibitorsControl.FavoriteApplied = highlightFavo;

            grid.Add(_mapExhibitorsControl);
        }

        // Starts disabled; InitAllResults enables it at its end.
        _scrollBar = new ScrollTabBar() { HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false };
        _scrollBar.Tabs = tabButtons;
        _scrollBar.OnTabSelected += OnTabSelected;

        stl.Children.Add(_scrollBar);

        // With neither URL there are no tabs or maps, so a padded label naming the event fills the
        // grid instead.
        if (string.IsNullOrEmpty(zalrarelEvent.map_url) && string.IsNullOrEmpty(zalrarelEvent.exhibitors_map_url))
        {
            var lbl = new Microsoft.Maui.Controls.Label();
            lbl.Text = $"{zalrarelEvent.GetLocalizedString("label.noEventMapFound")} : {zalrarelEvent.name}";
            grid.Children.Add(lbl);
            grid.Padding = new Thickness(15, 0, 0, 0);
        }

        // The cast assumes the FilterLayout holds the chip wrap first and the delete-all button
        // second. The layout is not added to stl here; SetFilterDesign inserts it once a selection
        // exists.
        _selectedFilterLayout = new FilterLayout();
        _selectedFilterBtnWrapLayout = (WrapLayout)_selectedFilterLayout.Children[0];
        Microsoft.Maui.Controls.View _deleteAllBtn = (Microsoft.Maui.Controls.View)_selectedFilterLayout.Children[1];
        _selectedFilterLayout.Margin = new Thickness(16, 12, 13, 0);
        _deleteAllBtn.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new DebounceCommand(() => RemoveSelectedFilterLayout()) });

        // After these two additions stl has four children, which is the state SetFilterDesign
        // tests for.
        stl.Children.Add(searchWrapperLayout);
        stl.Children.Add(grid);

        Content = stl;
    }

    /// <summary>
    /// Chooses tab 1 when there is no general map, or when the caller asked for exhibitors and that
    /// map exists. For example, with both URLs set and startOnExhibitors false, tab 0 is selected
    /// and the search area is hidden, because it only applies to the exhibitors map.
    /// </summary>
    public override async Task<bool> AfterPush()
    {
        if (string.IsNullOrEmpty(zalrarelEvent.map_url) || (!string.IsNullOrEmpty(zalrarelEvent.exhibitors_map_url) && startOnExhibitors))
        {
            _scrollBar.SetTapValue(1);
            searchWrapperLayout.IsVisible = true;
        }
        else
        {
            _scrollBar.SetTapValue(0);
            searchWrapperLayout.IsVisible = false;
        }

        return true;
    }

    /// <summary>
    /// Handler of the delete-all button: drops every chip, takes the chip layout out of the page,
    /// then resets the filter itself.
    /// </summary>
    private void RemoveSelectedFilterLayout()
    {
        _selectedFilterBtnWrapLayout.Children.Clear();
        stl.Children.Remove(_selectedFilterLayout);
        ClearAllFilters();
    }

    /// <summary>
    /// Resets the map's selected point and category filter and, if a search is active, runs it
    /// again so the search flags are recomputed under the reset filter. It then empties the shared
    /// FilterState and the local selection and redraws. The two dictionaries are often the same
    /// object, after the assignments in RecreateFilterState or OnDisappearing.
    /// </summary>
    private void ClearAllFilters()
    {
        // Stops the recommended filter from being reapplied after the user has cleared filters.
        overrideRecommendation = true;
        if (_mapExhibitorsControl != null)
        {
            _mapExhibitorsControl.ResetSelected();
            _mapExhibitorsControl.ResetFilter();
            if (_mapExhibitorsControl.SearchFilterApplied)
            {
                PerformSearch(_searchBar.Text);
            }
        }
        ExhibitorsScreen.FilterState?.Clear();
        SelectedFiltersDic?.Clear();
        _mapExhibitorsControl?.Render();
    }

    /// <summary>
    /// Returns a one-row grid: the search bar takes the star column, and the filter and favorite
    /// buttons share the auto-width column beside it.
    /// </summary>
    private StackLayout CreateSearchArea(bool highlightFavo)
    {
        var controHeight = PlatformHelper.OnPlatform(30, 30, 60);
        var searchBarSize = controHeight;

        _searchBar = new CustomSearchBar()
        {
            Placeholder = zalrarelEvent.GetLocalizedString("label.zoken"),
            HeightRequest = searchBarSize,
            BorderWidth = 1,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Text = "",
            FontSize = 13,
            TextColor = Microsoft.Maui.Graphics.Colors.Black
        };

        // Emptying the text drops the search flags at once; other text changes do nothing until
        // the search button is pressed.
        _searchBar.TextChanged += (object sender, TextChangedEventArgs e) =>
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                _mapExhibitorsControl?.ResetSearchFilter();
                _mapExhibitorsControl?.Render();
            }
        };

        // Runs the search, redraws so the flags take effect, then dismisses the keyboard.
        _searchBar.SearchButtonPressed += (object sender, EventArgs e) =>
        {
            PerformSearch(_searchBar.Text);
            _mapExhibitorsControl?.Render();
            _searchBar.Unfocus();
            ((ITextInput)_searchBar).HideSoftInputAsync(CancellationToken.None);
        };

        // Only dismisses the keyboard; the search flags stay until the text becomes empty.
        _searchBar.OnCancelClicked = () =>
        {
            _searchBar.Unfocus();
            ((ITextInput)_searchBar).HideSoftInputAsync(CancellationToken.None);

        };

        var filterSize = PlatformHelper.OnPlatform(46, 46, 27);
        // Disabled and gray until InitAllResults finishes loading exhibitors.
        _filterButton = new ColorizedImage()
        {
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Source = "ic_filter.png",
            Color = Microsoft.Maui.Graphics.Colors.LightGray,
            IsEnabled = false
        };


        // Keeps the tint in step with IsEnabled: enabled clears the tint (null), disabled shows
        // light gray.
        _filterButton.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == nameof(_filterButton.IsEnabled))
            {
                _filterButton.Color = _filterButton.IsEnabled ? null : Microsoft.Maui.Graphics.Colors.LightGray;
            }
        };

        FavoriteButton favoriteButton = new FavoriteButton()
        {
            Padding = new Thickness(5, 0, 5, 0),
            Selected = highlightFavo
        };

        // Toggles the button and passes the new state to the exhibitors map, which draws only
        // favorites while it is set; FavoriteFilterOn reports the map's value.
        favoriteButton.Clicked += (sender, e) =>
        {
            if (sender is FavoriteButton btn)
            {
                btn.Selected = !btn.Selected;
                if (_mapExhibitorsControl != null)
                {
                    _mapExhibitorsControl.FavoriteApplied = btn.Selected;
                    _mapExhibitorsControl.Render();
                }
            }
        };

        StackLayout filterArea = new StackLayout()
        {
            Padding = new Thickness(10, 5, 10, 5),
            Spacing = 10,
            Orientation = StackOrientation.Horizontal,
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgb(242, 242, 242)
        };

        filterArea.HeightRequest = 46;
        filterArea.Children.Add(_filterButton);
        filterArea.Children.Add(favoriteButton);

        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
        // Debounced so repeated taps do not push several filter screens; this page and the event
        // are passed to the filter screen.
        tapGestureRecognizer.Command = new DebounceCommand(async () =>
        {
            await Navigation.PushAsync(new ExhibitorListFilterScreen(this, zalrarelEvent));
        });

        _filterButton.GestureRecognizers.Add(tapGestureRecognizer);



        Microsoft.Maui.Controls.Grid grid = new Microsoft.Maui.Controls.Grid()
        {
            Margin = new Thickness(0, 1, 0, 0),
            ColumnSpacing = 0,
        };

        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

        grid.BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgb(242, 242, 242);

        grid.Add(_searchBar, 0, 0);
        grid.Add(filterArea, 1, 0);

        StackLayout layout = new StackLayout();
        layout.HorizontalOptions = LayoutOptions.FillAndExpand;
        layout.Children.Add(grid);

        return layout;
    }

    /// <summary>
    /// Rebuilds the selection in three cases. A non-empty shared FilterState is adopted by
    /// reference, its chips are drawn and the points are filtered. Failing that, the result's
    /// recommended filter may seed the selection. Otherwise the chip layout is removed, and the
    /// points keep whatever flags they last had.
    /// </summary>
    public void RecreateFilterState()
    {
        if (ExhibitorsScreen.FilterState?.Count > 0)
        {
            // Filters retrieved
            SelectedFiltersDic = ExhibitorsScreen.FilterState;
            if (SelectedFiltersDic?.Count > 0)
            {
                SetFilterDesign(SelectedFiltersDic);
            }
            else
            {
                _selectedFilterBtnWrapLayout.Children.Clear();
                stl.Children.Remove(_selectedFilterLayout);
            }

            InitMap();

            return;
        }

        if (ExhibitorsResult?.recommended_filter != null)
        {
            // Recommended filters are applied only when the current selection is empty and the
            // user has not cleared filters. Options
            // are matched by name against the event's tag options, and categories with no matching
            // option are left out.
            if (ExhibitorsResult?.recommended_filter.Count > 0 && !SelectedFiltersDic.Any() && !overrideRecommendation)
            {
                SelectedFiltersDic.Clear();

                foreach (var recomendedFilter in ExhibitorsResult.recommended_filter)
                {
                    foreach (var tags in ExhibitorsResult.tags)
                    {
                        if (tags.name.Equals(recomendedFilter.name))
                        {
                            // Keeps the event's option objects whose names appear in the
                            // recommendation. Example: recommended "Sector" with options Food and
                            // Tech, and tag "Sector" offering Food and Drinks, gives [Food] under
                            // "Sector". If nothing matches, the category is not added.
                            List<CategoryOption> optionList = tags.options.Where(X => recomendedFilter.options.Any(Y => Y == X.name)).ToList();
                            if (optionList?.Count > 0)
                            {
                                SelectedFiltersDic.Add(recomendedFilter.name, optionList);
                            }

                            // Shares the same dictionary object, so later edits to
                            // SelectedFiltersDic also change FilterState.
                            ExhibitorsScreen.FilterState = SelectedFiltersDic;
                        }
                    }
                }

                SetFilterDesign(SelectedFiltersDic);

                InitMap();

                return;
            }
        }

        _selectedFilterBtnWrapLayout.Children.Clear();
        stl.Children.Remove(_selectedFilterLayout);
    }

    /// <summary>
    /// Fetches the exhibitor and recurses through parent_id until it reaches one without a parent.
    /// That top parent is returned with VirtualFavorite set from the original child's favorite
    /// flag. An id of zero or less, or a failed fetch, ends the walk and returns null.
    /// </summary>
    protected async Task<Exhibitor> FindParentPosition(int exhibitor_id, bool childHasFavo)
    {
        Exhibitor result = null;

        if (exhibitor_id > 0)
        {
            Exhibitor exhibitor = null;

            try
            {
                exhibitor = await AppSessionUtil.getEvnezaService().GetExhibitorAsync(zalrarelEvent.id, exhibitor_id);
            }
            catch (WebException exception)
            {
                // Failures are stored in the page's captured-exception fields rather than thrown,
                // so the caller only sees a null result.
                CapturedWebException = ExceptionDispatchInfo.Capture(exception);
            }
            catch (Exception exception)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(exception);
            }

            if (exhibitor?.parent_id != null)
            {
                result = await FindParentPosition(exhibitor.parent_id.Value, childHasFavo);
            }
            else
            {
                // it is the top parent
                if (exhibitor != null)
                {
                    exhibitor.VirtualFavorite = childHasFavo;
                }
                
                result = exhibitor;
            }
        }

        return result;
    }

    /// <summary>
    /// Loads only when the exhibitors map exists and has an empty, non-null point list, so
    /// returning to the page does not reload. Up to three attempts are made, waiting one second
    /// after each failure. The captured exceptions are cleared once before the loop, so a failure
    /// followed by a success still leaves the earlier capture for ProcessException.
    /// </summary>
    private async Task InitAllResults()
    {
        if (_mapExhibitorsControl is MapControl mapControl && mapControl?.Points?.Count == 0)
        {
            mapControl.IsLoading = true;
            _filterButton.IsEnabled = false;
            ExhibitorsResult = null;

            CapturedWebException = null;
            CapturedNormalException = null;
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    ExhibitorsResult = await AppSessionUtil.getEvnezaService().GetExhibitorsAsync(zalrarelEvent.id);
                    break;
                }
                catch (WebException exception)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(exception);
                }
                catch (Exception exception)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(exception);
                }

                await Task.Delay(1000);
            }
            await ProcessException();


            // The filter button is hidden when the result has no tags, or when loading failed.
            _filterButton.IsVisible = ExhibitorsResult?.tags?.Count > 0;

            if (ExhibitorsResult != null)
            {
                // Only items marked On_Map with coordinates get points, x from the first
                // coordinate and y from the last. For example, [120, 45] becomes Point(120, 45).
                _mapExhibitorsControl.Points = ExhibitorsResult.Result.Where(w => w.On_Map && w.Coordinates is not null).Select(s => new MapControl.MapPoint() { Text = s.Name, Point = new Microsoft.Maui.Graphics.Point(s.Coordinates.First(), s.Coordinates.Last()), Data = s }).ToList();

                if (_exhibitor != null)
                {
                    // The map may hold only the top parent of a requested child. The point is
                    // matched by Id first, then by NearMatch as a fallback, and the matching point
                    // is opened.
                    var parentOnMap = await FindParentPosition(_exhibitor.Id, _exhibitor.Is_Favorite);
                    if (parentOnMap is not null)
                    {
                        var item = _mapExhibitorsControl.Points.FirstOrDefault(f => (f.Data as Exhibitor).Id == parentOnMap.Id) ?? _mapExhibitorsControl.Points.FirstOrDefault(f => (f.Data as Exhibitor).NearMatch(parentOnMap));
                        if (item != null)
                        {
                            _mapExhibitorsControl.OpenPoint(item);
                        }
                    }
                }

                // Boton para los que no estan en el mapa
                if (ExhibitorsResult.Result != null)
                {
                    // The not-on-map button appears only if some exhibitor is off the map and not
                    // a virtual directory, and not every item is either an off-map exhibitor or a
                    // virtual directory. Example: 7 on-map items and 3 off-map exhibitors show the
                    // button. The label counts all off-map exhibitors, virtual directory ones
                    // included.
                    if (ExhibitorsResult.Result.Any(e => !e.On_Map && e.Is_exhibitor && e.is_virtual_directory != true))
                    {
                        if (ExhibitorsResult.Result.All(e => (!e.On_Map && e.Is_exhibitor) || e.is_virtual_directory == true) == false)
                        {
                            _mapExhibitorsControl
                                .ShowNotOnMapButton($"{ExhibitorsResult.Result.Count(e => !e.On_Map && e.Is_exhibitor)}  ")
                                .Clicked += async (sender, e) =>
                                {
                                    // Reuses an ExhibitorsScreen already on the stack, or creates
                                    // one, and filters it to off-map exhibitors and sponsors under
                                    // a single custom "NotonMap" option. The screen is pushed only
                                    // if it is not already the current page.
                                    var screen = await App.PopTo<ExhibitorsScreen>();
                                    if (screen is null)
                                    {
                                        screen = new ExhibitorsScreen(zalrarelEvent, null);
                                    }
                                    var customOptions = new Dictionary<string, List<CategoryOption>> { { "NotonMap", new List<CategoryOption> { new CategoryOption() { color = "#ff9900", count = 1, name = zalrarelEvent.GetLocalizedString("label.not-on-map"), value = "" } } } };
                                    screen.PerformCustomFilter(customOptions, ExhibitorsResult.Result.Where(ex => (ex.Is_exhibitor || ex.Is_sponsor) && !ex.On_Map).ToList());
                                    if (App.Navigation.CurrentPage != screen)
                                    {
                                        await Navigation.PushAsync(screen);
                                    }
                                };
                        }
                    }
                }
            }

            _mapExhibitorsControl.IsLoading = false;
            _filterButton.IsEnabled = true;
        }
        // Runs even when no load took place, so the tabs become usable once the first appearance
        // has finished.
        _scrollBar.IsEnabled = true;
    }

    /// <summary>
    /// Awaiting the load first matters, because RecreateFilterState and FilterExhibitor read
    /// ExhibitorsResult and the map points.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await InitAllResults();
        RecreateFilterState();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stores the current selection so a later RecreateFilterState, here or in
        // ExhibitorsScreen, can adopt it.
        ExhibitorsScreen.FilterState = SelectedFiltersDic;
    }

    /// <summary>
    /// Shows exactly one map for the selected tab and hides the other. The search and chip areas
    /// are shown only on the exhibitors tab, and each map's image is loaded the first time its tab
    /// is shown.
    /// </summary>
    private void OnTabSelected(object sender, EventArgs args)
    {
        if (_scrollBar.SelectedTab is null)
        {
            return;
        }

        if (_scrollBar.SelectedTab.ValueId == 0)
        {
            searchWrapperLayout.IsVisible = false;
            if (_selectedFilterLayout != null)
            {
                _selectedFilterLayout.IsVisible = false;
            }

            if (_mapExhibitorsControl != null)
            {
                _mapExhibitorsControl.IsVisible = false;
            }

            if (_mapControl is not null)
            {
                if (_mapControl.ImageSource is null)
                {
                    _mapControl.ImageSource = zalrarelEvent.map_url;
                }
                _mapControl.IsVisible = true;
            }

        }
        else if (_scrollBar.SelectedTab.ValueId == 1)
        {
            searchWrapperLayout.IsVisible = true;
            if (_selectedFilterLayout != null)
            {
                _selectedFilterLayout.IsVisible = true;
            }

            if (_mapControl != null)
            {
                _mapControl.IsVisible = false;
            }
            if (_mapExhibitorsControl is not null)
            {
                if (_mapExhibitorsControl.ImageSource is null)
                {
                    _mapExhibitorsControl.ImageSource = zalrarelEvent.exhibitors_map_url;
                }
                _mapExhibitorsControl.IsVisible = true;
            }

        }
    }

    /// <summary>
    /// Uses _mapExhibitorsControl without a null check, so the exhibitors map must exist.
    /// FilterState is written only if a point is already flagged from an earlier filter, because
    /// FilterExhibitor has not yet run for this selection. RecreateFilterState then adopts that
    /// state and filters the points.
    /// </summary>
    public void PerformFilterMultiselection(Dictionary<string, List<CategoryOption>> selectedFilter, List<Exhibitor> exhibitorsList)
    {
        _mapExhibitorsControl.IsLoading = true;
        _filterButton.IsEnabled = false;

        _filteredExibitors = exhibitorsList;

        SelectedFiltersDic = selectedFilter;
        SetFilterDesign(selectedFilter);

        if (_mapExhibitorsControl.Points.Any(p => p.IsFiltered))
        {
            ExhibitorsScreen.FilterState = SelectedFiltersDic;
        }
        RecreateFilterState();

        _mapExhibitorsControl.IsLoading = false;
        _filterButton.IsEnabled = true;
    }

    /// <summary>
    /// Draws one chip per selected option across all categories. Tapping a chip removes that option
    /// from SelectedFiltersDic and re-runs the filter.
    /// </summary>
    public void SetFilterDesign(Dictionary<string, List<CategoryOption>> selectedFilter)
    {
        _selectedFilterBtnWrapLayout.Children.Clear();

        if (selectedFilter != null && selectedFilter.Count > 0)
        {
            foreach (var item in selectedFilter)
            {
                foreach (var epo in item.Value)
                {
                    FilterButtonLayout filter_button = new FilterButtonLayout(epo.name, epo.color);
                    _selectedFilterBtnWrapLayout.Children.Add(filter_button);

                    filter_button.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = new Command(() =>
                        {
                            _selectedFilterBtnWrapLayout.Children.Remove(filter_button);
                            // The break after removing a key is needed: enumerating the dictionary
                            // further after it has changed would throw InvalidOperationException.
                            // Removing from a category's list is allowed, because only the
                            // dictionary is being enumerated.
                            foreach (var item in SelectedFiltersDic)
                            {
                                if (item.Value.Contains(epo))
                                {
                                    item.Value.Remove(epo);
                                }
                                if (item.Value.Count == 0)
                                {
                                    SelectedFiltersDic.Remove(item.Key);
                                    break;
                                }
                            }
                            // Removing the last chip clears the whole filter state; the call after
                            // it then runs with the now empty dictionary.
                            if (SelectedFiltersDic.Count == 0)
                            {
                                _selectedFilterBtnWrapLayout.Children.Clear();
                                stl.Children.Remove(_selectedFilterLayout);
                                ClearAllFilters();
                            }
                            PerformFilterMultiselection(SelectedFiltersDic, null);
                        })
                    });
                }

                // A count of four means the chip layout is not yet in the page; index 3 places it
                // between the search area and the map grid. Only the first category pass can
                // insert it.
                if (stl.Children.Count == 4)
                {
                    stl.Children.Insert(3, _selectedFilterLayout);
                }
            }
        }
    }


    /// <summary>
    /// Flags exhibitor points whose name, location or description contains the trimmed, lowercased
    /// query. When a category filter is applied, only points it flagged qualify. Example: " COFFEE
    /// " becomes "coffee" and matches "Coffee Bar". An empty query matches every qualifying point,
    /// because Contains("") is true.
    /// </summary>
    private void PerformSearch(string query)
    {
        query = query.Trim().ToLower();

        if (_mapExhibitorsControl != null && _mapExhibitorsControl.Points.Count > 0)
        {
            _mapExhibitorsControl.SearchFilterApplied = true;
            foreach (var point in _mapExhibitorsControl.Points)
            {
                if ((point.Data as Exhibitor).Is_exhibitor)
                {
                    if (!_mapExhibitorsControl.FilterApplied || point.IsFiltered)
                    {
                        if ((point.Data as Exhibitor).Name.ToLower().Contains(query) ||
                            ((point.Data as Exhibitor).Location != null && (point.Data as Exhibitor).Location.ToLower().Contains(query)) ||
                            ((point.Data as Exhibitor).Description != null && (point.Data as Exhibitor).Description.ToLower().Contains(query)))
                        {
                            point.IsSearchFiltered = true;
                            continue;
                        }
                    }
                }
                point.IsSearchFiltered = false;
            }
        }
    }

    /// <summary>
    /// Does nothing without an exhibitors map; otherwise it flags points from the shared
    /// FilterState and redraws.
    /// </summary>
    private void InitMap()
    {
        if (_mapExhibitorsControl is null)
        {
            return;
        }

        FilterExhibitor();
        _mapExhibitorsControl.Render();
    }

    /// <summary>
    /// Reads the shared FilterState, not SelectedFiltersDic. A point is flagged if any option of
    /// any of its tags equals the name of any selected option, in any category, so categories
    /// combine with OR. Example: with Food under Sector and A under Hall selected, an exhibitor
    /// tagged Tech and A is flagged.
    /// </summary>
    private void FilterExhibitor()
    {
        IEnumerable<List<CategoryOption>> optList = ExhibitorsScreen.FilterState?.Select(X => X.Value);

        if (optList is not null && optList.Any())
        {
            foreach (var p in _mapExhibitorsControl.Points)
            {
                if (p.Data is Exhibitor exhibitor)
                {
                    // The "== true" comparisons treat a null tag list, option list or selection
                    // list as no match.
                    p.IsFiltered = exhibitor.tags?.Any(t => t.options?.Any(o => optList?.Any(ol => ol?.Any(opt => opt.name == o) == true) == true) == true) == true;
                }
            }
            _mapExhibitorsControl.FilterApplied = true;
        }
        else
        {
            // An empty or missing state clears the category filter instead of flagging nothing.
            _mapExhibitorsControl.ResetFilter();
        }
    }
}
