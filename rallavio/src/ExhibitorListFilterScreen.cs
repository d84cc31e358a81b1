/*
 * Builds an exhibitor filter page. For each category in the parent screen's result it renders an
 * expandable header and one tappable row per option, showing the option's count and a bar scaled
 * to the largest count in that category. Each tap toggles an option in a dictionary keyed by
 * category name and relabels the result button with the number of exhibitors the current selection
 * would leave. The result button hands the selection and filtered list back to the parent; the
 * recommended button first replaces the selection with the recommended options; tapping the first
 * navigation child restores a snapshot taken when the page was built.
 */
using System.Linq;
using rallavio.Util;
using Newtonsoft.Json;
using CommunityToolkit.Maui.Views;
using FFImageLoading;
using FFImageLoading.Maui;
using ZXing.Net.Maui;
using rallavio.Views;

namespace rallavio
{
    /// <summary>
    /// Implements IDisposable so the owner can release the embedded BaseFilterScreen.
    /// </summary>
    public class ExhibitorListFilterScreen : ZALRARELContentPage, IDisposable
    {
        /// <summary>
        /// Supplies the header colour and the localized result-button label; OnAppearingScreen and
        /// ShowCount dereference it without a null check, so the page needs a real event even
        /// though the constructor parameter defaults to null.
        /// </summary>
        public Event zalrarelEvent;
        private StackLayout contentFilterLayout;
        private readonly IExhibitorsScreen exhibitorsScreen;
        /// <summary>
        /// Maps a category name to its selected options; edits made on this page remove a key as
        /// soon as its list empties. The constructor replaces this initial instance with the
        /// parent's dictionary.
        /// </summary>
        private readonly Dictionary<string, List<CategoryOption>> _selectedFiltersDic = new Dictionary<string, List<CategoryOption>>();

        Button btnResult;
        Button btnRecommended;
        /// <summary>
        /// Owns the buttons, the navigation layout and the content layout that this page wires up
        /// and fills.
        /// </summary>
        BaseFilterScreen baseFilterScreen;

        public ExhibitorListFilterScreen(IExhibitorsScreen parent, Event _event = null)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.zalrarelEvent = _event;

            exhibitorsScreen = parent;

            // Must exist before the buttons are read and before OnAppearingScreen, which takes its
            // content layout.
            baseFilterScreen = new BaseFilterScreen(zalrarelEvent);
            btnResult = baseFilterScreen.btnResult;
            btnRecommended = baseFilterScreen.btnRecommended;

            // From here on, toggles on this page edit the object that the parent's
            // SelectedFiltersDic getter returned.
            _selectedFiltersDic = parent.SelectedFiltersDic;
            // The JSON round trip builds a separate dictionary with separate option objects, so
            // later toggles leave this snapshot unchanged for the back tap to restore.
            Dictionary<string, List<CategoryOption>> previousDicState = JsonConvert.DeserializeObject<Dictionary<string, List<CategoryOption>>>(JsonConvert.SerializeObject(_selectedFiltersDic));



            // Runs only after btnResult and btnRecommended are assigned, since it sets their
            // visibility and label.
            OnAppearingScreen();
                 Content = baseFilterScreen;


            btnResult.Clicked += async (object sender, EventArgs e) => {
                // Filters against the parent's full exhibitor list rather than the list currently
                // shown, and reports both the selection and the result before closing.
                parent.PerformFilterMultiselection(_selectedFiltersDic, GetFilteredExhibitorList(_selectedFiltersDic, exhibitorsScreen.AllExhibitors));
                await App.PopAsync();
            };

            btnRecommended.Clicked += async (object sender, EventArgs e) => {
                                // Recommended filters replace any manual selection instead of
                                // merging with it.
                                _selectedFiltersDic.Clear();

                                foreach (var recomendedFilter in exhibitorsScreen.ExhibitorsResult.recommended_filter)
                                {
                                    foreach (var cat in exhibitorsScreen.ExhibitorsResult.tags)
                                    {
                                        if (cat.name.Equals(recomendedFilter.name))
                                        {
                                            // Keeps the category's own option objects whose names
                                            // the recommendation lists; recommending [A, Z]
                                            // against options [A, B] selects only A.
                                            var temp = cat.options.Where(X => recomendedFilter.options.Any(Y => Y == X.name)).ToList();

                                            if(temp?.Count > 0)
                                            {
                                                // Add throws if a name is added twice, which happens
                                                // when a recommended name repeats or matches more
                                                // than one category.
                                                _selectedFiltersDic.Add(recomendedFilter.name, temp);
                                            }                                           
                                        }
                                    }
                                }
                                
                // Here the page is popped before the filter is applied, the reverse of the result
                // button's order.
                await App.PopAsync();
                parent.PerformFilterMultiselection(_selectedFiltersDic, GetFilteredExhibitorList(_selectedFiltersDic, exhibitorsScreen.AllExhibitors));
            };

            TapGestureRecognizer tapGestureRecognizer = new()
            {
                Command = new Command((o) =>
                {
                    // Hands the snapshot back to the parent, discarding the toggles made since the
                    // page opened; this page's own dictionary reference stays as it was.
                    parent.SelectedFiltersDic = previousDicState;
                }),
            };
            (baseFilterScreen.navigationLayout.Children[0] as View).GestureRecognizers.Add(tapGestureRecognizer);
        }

        private void OnAppearingScreen()
        {
            contentFilterLayout = baseFilterScreen.contentFilterLayout;
            // Cleared first so rows from an earlier build are not duplicated.
            contentFilterLayout.Children.Clear();

            var categories = exhibitorsScreen.ExhibitorsResult?.tags;

            // A null result or an empty recommendation list hides the recommended button.
            if (exhibitorsScreen.ExhibitorsResult?.recommended_filter == null || exhibitorsScreen.ExhibitorsResult?.recommended_filter?.Count == 0)
            {
                btnRecommended.IsVisible = false;
            }
            else
            {

                 btnRecommended.IsVisible = true;
            }

            ShowCount();

            // A null category list makes isSingle false and skips the loop, leaving the content
            // empty.
            bool isSingle = categories?.Count == 1;
            if (categories?.Count > 0)
            {
                foreach (var epCategory in categories)
                {
                    // create separete vertical layout for each filter items.
                    VerticalStackLayout filterItemLayout = new VerticalStackLayout
                    {
                        HorizontalOptions = LayoutOptions.Fill,
                        Padding = new Thickness(0),
                        Spacing = 0
                    };

                    // create item layout for each filter and add on to main vertical layout.
                    FilterCategoryItemLayout filterCategoryItemLayout = new FilterCategoryItemLayout(zalrarelEvent.PrimaryColor, epCategory.name, null, "ic_expand.png");

                    // create option layout for each filter options and add on to main vertical layout.
                    VerticalStackLayout filterCategoryOptionLayout = new VerticalStackLayout
                    {
                        HorizontalOptions = LayoutOptions.Fill,
                        Padding = new Thickness(0),
                        Spacing = 3
                    };

                    filterItemLayout.Children.Add(filterCategoryItemLayout);
                    filterItemLayout.Children.Add(filterCategoryOptionLayout);

                    TapGestureRecognizer tapGestureRecognizer = new()
                    {
                        Command = new Command((o) =>
                        {
                            var activeFilterCount = 0;
                            // Read at tap time rather than build time, so the header reflects
                            // toggles made since the page was built.
                            if (_selectedFiltersDic.ContainsKey(epCategory.name))
                            {
                                activeFilterCount = _selectedFiltersDic[epCategory.name].Count;
                            }
                            filterCategoryItemLayout.expandCollapseListener(activeFilterCount, filterCategoryOptionLayout, null);
                        }),
                    };
                    filterCategoryItemLayout.GestureRecognizers.Add(tapGestureRecognizer);           

                    int activeFilterCount = 0;

                    List<CategoryOption> epCategoryOptions = epCategory.options;

                    if (_selectedFiltersDic.ContainsKey(epCategory.name))
                    {
                        activeFilterCount = _selectedFiltersDic[epCategory.name].Count;
                    }

                    filterCategoryItemLayout.SetCatergoryExpand(filterCategoryOptionLayout, null, activeFilterCount, isSingle);

                    // A category with an empty options list takes zero as its maximum, since Max
                    // has no elements to compare.
                    int maxCount = epCategoryOptions.Count > 0 ? epCategoryOptions.Max(y => y.count) : 0;

                    foreach (var epCategoryOption in epCategoryOptions)
                    {
                        // sets initial value
                        if (maxCount == 0)
                        {
                            epCategoryOption.progress = 0;
                        }
                        else if (epCategoryOption.count == maxCount)
                        {
                            epCategoryOption.progress = 1;
                        }
                        else
                        {
                            // The percentage is computed in integer arithmetic before the second
                            // step divides by 100: a count of 3 against a maximum of 7 gives 300 /
                            // 7 = 42 here.
                            epCategoryOption.progress = (epCategoryOption.count) * 100 / maxCount;
                            epCategoryOption.progress = (epCategoryOption.progress) / 100;
                        }
                        // Rows start unchecked and are checked just below when the selection
                        // already holds a matching option.
                        FilterCategoryOptionItemLayout filterCategoryOptionItemLayout = new FilterCategoryOptionItemLayout("uncheck_filled.png", epCategoryOption.name, epCategoryOption.count, epCategoryOption.color, epCategoryOption.progress, false);

                        if (_selectedFiltersDic.Count > 0)
                        {
                            List<CategoryOption> fetchedCategory = new List<CategoryOption>();
                            if (_selectedFiltersDic.TryGetValue(epCategory.name, out fetchedCategory))
                            {
                                foreach (CategoryOption option in fetchedCategory)
                                {
                                    // Matches by name alone, whereas UpdateFilterMultiselection
                                    // matches by name and colour.
                                    if (option.name.Equals(epCategoryOption.name))
                                    {
                                        filterCategoryOptionItemLayout.CheckedListener(option);
                                    }
                                }
                            }

                        }


                        var epTapGestureRecognizer = new TapGestureRecognizer();
                        // Each closure captures its own row, category and option, because a
                        // foreach variable is fresh on each iteration.
                        epTapGestureRecognizer.Command = new DebounceCommand(()=>
                        {
                            UpdateFilterMultiselection(filterCategoryOptionItemLayout, epCategory, epCategoryOption);
                        });
                        filterCategoryOptionItemLayout.GestureRecognizers.Add(epTapGestureRecognizer);
                        filterCategoryOptionLayout.Children.Add(filterCategoryOptionItemLayout);
                    }

                    contentFilterLayout.Children.Add(filterItemLayout);
                }

            }
        }

        private void UpdateFilterMultiselection(FilterCategoryOptionItemLayout filterCategoryOptionItemLayout, Category epCategory, CategoryOption epCategoryOption)
        {
          // The row's visual state is toggled before the dictionary is updated.
          filterCategoryOptionItemLayout.checkUncheckListener(epCategoryOption);

          if (_selectedFiltersDic.ContainsKey(epCategory.name))
          {
            List<CategoryOption> epCategoryOptionsSelected = _selectedFiltersDic[epCategory.name];

            // Matching by name and colour finds a stored option even when it is a different object
            // from the tapped one.
            CategoryOption existingCategoryOption = epCategoryOptionsSelected?.Find(X => X.name == epCategoryOption.name && X.color == epCategoryOption.color);

            if (existingCategoryOption != null)
            {
              epCategoryOptionsSelected.Remove(existingCategoryOption);
            }
            else
            {
              epCategoryOptionsSelected.Add(epCategoryOption);
            }
            if (epCategoryOptionsSelected.Count > 0)
            {
              _selectedFiltersDic[epCategory.name] = epCategoryOptionsSelected;
            }
            else
            {
              // Dropping the emptied key keeps the dictionary's count equal to the number of
              // categories with a selection, which ShowCount uses to choose its label.
              _selectedFiltersDic.Remove(epCategory.name);
            }
          }
          else
          {
            var temp = new List<CategoryOption>();
            temp.Add(epCategoryOption);
            // The first selection in a category creates its list with the tapped option.
            _selectedFiltersDic.Add(epCategory.name, temp);
          }

          ShowCount();
        }

        private void ShowCount()
        {
            // With no selection the label shows the full exhibitor count; with two categories
            // selected it shows the size of the filtered list.
            btnResult.Text = _selectedFiltersDic?.Count != 0 ? zalrarelEvent.GetLocalizedString("button.filter-results") + "(" + GetFilteredExhibitorList(_selectedFiltersDic, exhibitorsScreen.AllExhibitors).Count.ToString() + ")" : zalrarelEvent.GetLocalizedString("button.filter-results") + "(" + exhibitorsScreen?.AllExhibitors?.Count.ToString() + ")";
        }

        public static List<Exhibitor> GetFilteredExhibitorList(Dictionary<string, List<CategoryOption>> selectedFiltersDic, List<Exhibitor> allExhibitors, bool favoriteFilterOn = false)
        {
            List<Exhibitor> filteredExhibitors = new List<Exhibitor>();

            if (allExhibitors == null)
            {
                // A null exhibitor list yields a new empty list.
                return filteredExhibitors;
            }
            if (selectedFiltersDic == null)
            {
                // A null filter returns the caller's own list instance, not a copy.
                return allExhibitors;
            }

            foreach (var exhibitorInfo in allExhibitors)
            {
                // With favoriteFilterOn, a favourite exhibitor is kept even when it matches none
                // of the selected filters; the input order is preserved.
                if ((favoriteFilterOn && exhibitorInfo.Is_Favorite) || exhibitorInfo.Matches(selectedFiltersDic))
                {
                    filteredExhibitors.Add(exhibitorInfo);
                }            
            }

            return filteredExhibitors;
        }

        public void Dispose()
        {
            // The null-conditional call and the reset make a second Dispose do nothing.
            baseFilterScreen?.Dispose();
            baseFilterScreen = null;
        }
    }
}
