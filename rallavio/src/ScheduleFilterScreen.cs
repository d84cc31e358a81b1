/*
 * Builds a filter page for an event schedule, working on a private copy of the view model's
 * selected filters that reaches the view model only when the result or recommended button is
 * pressed. The rebuild method clears the layout and adds a header and option rows for each
 * category from the schedule data, checking rows already in the copy. Each option tap toggles that
 * option in the copy and relabels the result button with the number of matching schedule entries.
 * Dispose releases the wrapped base filter view.
 */
using System;
using CommunityToolkit.Maui.Converters;
using FFImageLoading;
using rallavio.Util;
using rallavio.ViewModels;
using Newtonsoft.Json;

namespace rallavio;

public class ScheduleFilterScreen : ZALRARELContentPage, IDisposable
{
    public Event zalrarelEvent;

    private StackLayout contentFilterLayout;
    private ScheduleViewModel ViewModel;

    private Button btnResult;
    private Button btnRecommended;
    Views.BaseFilterScreen baseFilterScreen;

    /// <summary>
    /// Schedule data read once from the view model at construction; it supplies the categories, the
    /// recommended filter and the entries that are counted.
    /// </summary>
    private EventScheduleResult scheduleResult;

    /// <summary>
    /// Working selection keyed by category name, each value holding the chosen options; the
    /// constructor replaces this initial value with a copy.
    /// </summary>
    private Dictionary<string, List<CategoryOption>> _selectedFiltersDic = new();

    public ScheduleFilterScreen(ScheduleViewModel viewModel, Event _event = null)
    {
        NavigationPage.SetHasNavigationBar(this, false);
        zalrarelEvent = _event;

        ViewModel = viewModel;

        scheduleResult = ViewModel.AllSchedule;
        // Round-tripping through JSON gives new dictionary and option objects, so toggling on this
        // page leaves ViewModel.SelectedFilter unchanged until a button applies the copy.
        var json = JsonConvert.SerializeObject(ViewModel.SelectedFilter);

        _selectedFiltersDic = JsonConvert.DeserializeObject<Dictionary<string, List<CategoryOption>>>(json);

        baseFilterScreen = new Views.BaseFilterScreen(zalrarelEvent);

        btnResult = baseFilterScreen.btnResult;
        btnRecommended = baseFilterScreen.btnRecommended;
        // Must run after btnResult and btnRecommended are taken from the base view, because it
        // sets their visibility and text.
        OnAppearingScreen();

        Content = baseFilterScreen;

        // The page is popped before the copy is handed to the view model and the TAGS state is
        // entered.
        btnResult.Clicked += async (sender, e) =>
        {
            await App.PopAsync();
            ViewModel.SelectedFilter = _selectedFiltersDic;
            await ViewModel.ChangeState(ScheduleViewModel.ViewState.TAGS);
        };
        // The selection is cleared before the null check, so with no schedule data the copy is
        // emptied but nothing is applied; otherwise the recommended filter replaces it and is
        // applied before popping.
        btnRecommended.Clicked += async (sender, e) =>
        {
            _selectedFiltersDic.Clear();
            if (scheduleResult == null)
                return; 
            _selectedFiltersDic = FilterCategoryValues.LoadIntoFilter(scheduleResult.recommended_filter, scheduleResult.Categories);
            ViewModel.SelectedFilter = _selectedFiltersDic;
            await ViewModel.ChangeState(ScheduleViewModel.ViewState.TAGS);
            await App.PopAsync();
        };
        // Rebuilding after clearing redraws every option unchecked and resets the label to the
        // total count, then the view model's filter is cleared too.
        baseFilterScreen.btnClear.Command = new DebounceCommand(async () =>
        {
            _selectedFiltersDic.Clear();
            OnAppearingScreen();
            await ViewModel.ClearFilter();
        });
    }

    private async void OnAppearingScreen()
    {
        contentFilterLayout = baseFilterScreen.contentFilterLayout;
        // The recommended button is shown only when a non-empty recommended filter exists.
        if (scheduleResult?.recommended_filter == null || scheduleResult.recommended_filter?.Count == 0)
        {
            btnRecommended.IsVisible = false;
        }
        else
        {
            btnRecommended.IsVisible = true;
        }

        // Called before the null return so the label is set even when there is no schedule data.
        ShowCount();

        contentFilterLayout.Children.Clear();

        if (scheduleResult == null)
            return;

        bool IsRightAligned = false;

        // A lone category gets the right-aligned header layout.
        if (scheduleResult?.Categories?.Count == 1)
        {
            IsRightAligned = true;
        }

        foreach (Category epCategory in scheduleResult.Categories)
        {

            VerticalStackLayout categoryLayout = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(0),
                Spacing = 0
            };

            var filterCategoryItemLayout = new FilterCategoryItemLayout(zalrarelEvent.PrimaryColor, epCategory.name);
            var filterCategoryOptionLayout = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 3
            };

            categoryLayout.Children.Add(filterCategoryItemLayout);
            categoryLayout.Children.Add(filterCategoryOptionLayout);

            // The count is read when the header is tapped, not when it is built, so it includes
            // options toggled since.
            var categoryTapped = new TapGestureRecognizer { Command = new DebounceCommand(() =>
            {
                int count = 0;
                if (_selectedFiltersDic.ContainsKey(epCategory.name))
                {
                    count = _selectedFiltersDic[epCategory.name].Count;
                }
                filterCategoryItemLayout.expandCollapseListener(count, filterCategoryOptionLayout);
            })};
            filterCategoryItemLayout.GestureRecognizers.Add(categoryTapped);

            int selectedCount = 0;
            if (_selectedFiltersDic.ContainsKey(epCategory.name))
            {
                selectedCount = _selectedFiltersDic[epCategory.name].Count;
            }
           filterCategoryItemLayout.SetCatergoryExpand(filterCategoryOptionLayout, selectedCount: selectedCount, RightAligned: IsRightAligned);

            List<CategoryOption> categoryOptions = epCategory.options;

            // Largest option count in the category, used to scale the bars; DefaultIfEmpty(0)
            // stops Max from throwing on an empty options list.
            int totalCounter = categoryOptions.Select(y => y.count).DefaultIfEmpty(0).Max();

            foreach (CategoryOption epCategoryOption in categoryOptions)

            {
                if (totalCounter == 0)
                {
                    epCategoryOption.progress = 0.0;
                }
                else if (epCategoryOption.count == totalCounter)
                {
                    epCategoryOption.progress = 1.0;
                }
                else
                {
                    // With integer counts, 3 against a largest count of 8 gives 300 / 8 = 37, then
                    // 0.37, so the fraction is truncated to whole percent.
                    epCategoryOption.progress = epCategoryOption.count * 100 / totalCounter;
                    epCategoryOption.progress = epCategoryOption.progress / 100;
                }

                var filterCategoryOptionItemLayout = new FilterCategoryOptionItemLayout("uncheck_filled.png",
                    epCategoryOption.name, epCategoryOption.count,
                    epCategoryOption.color, epCategoryOption.progress);


                // Options already in the copy are drawn checked; this match uses the name only,
                // while the tap handler also compares color.
                if (_selectedFiltersDic.Count > 0)
                {
                    List<CategoryOption> categoryoptions = new List<CategoryOption>();

                    if (_selectedFiltersDic.TryGetValue(epCategory.name, out categoryoptions))
                    {
                        foreach (CategoryOption epcat in categoryoptions)
                        {
                            if (epcat.name.Equals(epCategoryOption.name))
                            {
                                filterCategoryOptionItemLayout.CheckedListener(epcat);
                            }
                        }
                    }
                }

                var TapGestureOption = new TapGestureRecognizer();
                // Toggles the row's look, then removes a matching option from the category's list
                // or adds it; an emptied list removes the key, so an empty dictionary means no
                // filter at all.
                TapGestureOption.Command = new DebounceCommand(async () =>
                {
                    filterCategoryOptionItemLayout.checkUncheckListener(epCategoryOption);

                    if (_selectedFiltersDic.ContainsKey(epCategory.name))
                    {
                        var filterOptioncategory = _selectedFiltersDic[epCategory.name];
                        var existingOptionList = filterOptioncategory.Find((X) => (X.name.Equals(epCategoryOption.name) && X.color.Equals(epCategoryOption.color)));
                        if (existingOptionList is not null)
                        {
                            filterOptioncategory.Remove(existingOptionList);
                        }
                        else
                        {
                            filterOptioncategory.Add(epCategoryOption);
                        }

                        if (filterOptioncategory.Count > 0)
                        {
                            _selectedFiltersDic[epCategory.name] = filterOptioncategory;
                        }
                        else
                        {
                            _selectedFiltersDic.Remove(epCategory.name);
                        }

                    }
                    else
                    {
                        // First selection in a category creates its list.
                        var existingOptionList = new List<CategoryOption>();
                        existingOptionList.Add(epCategoryOption);
                        _selectedFiltersDic.Add(epCategory.name, existingOptionList);
                    }
                    ShowCount();
                });
                filterCategoryOptionItemLayout.GestureRecognizers.Add(TapGestureOption);
                filterCategoryOptionLayout.Children.Add(filterCategoryOptionItemLayout);
            }
            contentFilterLayout.Children.Add(categoryLayout);
        }
    }

    /// <summary>
    /// With nothing selected the label shows the total entry count, otherwise the matching count,
    /// for example "(12)"; a null result list leaves the parentheses empty.
    /// </summary>
    private void ShowCount()
    {
        if (_selectedFiltersDic?.Count == 0)
        {
            btnResult.Text = zalrarelEvent.GetLocalizedString("button.filter-results") + "(" +
                             scheduleResult?.Result?.Count + ")";
        }
        else
        {
            btnResult.Text = zalrarelEvent.GetLocalizedString("button.filter-results") + "(" + CalculateCount() + ")";
        }
    }

    /// <summary>
    /// Counts entries accepted by a filter model built from the current copy, returning 0 when
    /// there are no entries.
    /// </summary>
    private int CalculateCount()
    {
        ScheduleFilterModel filterModel = GetScheduleFilterModel();
        int counter = 0;

        if (filterModel == null || scheduleResult?.Result == null)
        {
            return counter;
        }

        foreach (EventSchedule eventSchedule in scheduleResult?.Result)
        {
            if (filterModel.matches(eventSchedule))
            {
                counter++;
            }
        }

        return counter;
    }

    /// <summary>
    /// A new model is built on each call so it reflects the selection at that moment.
    /// </summary>
    private ScheduleFilterModel GetScheduleFilterModel()
    {
        return new ScheduleFilterModel(_selectedFiltersDic);
    }

    /// <summary>
    /// The field is nulled after disposal, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (baseFilterScreen != null)
        {
            baseFilterScreen.Dispose();
            baseFilterScreen = null;
        }
    }
}



/// <summary>
/// A ScrollView subclass that adds no behavior; its constructor only calls the base one.
/// </summary>
public class SchedulerScroll : ScrollView
{
    public SchedulerScroll () : base()
    {
        
    }
}
