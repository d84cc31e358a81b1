/*
 * Lets the user choose participant filter options grouped by category and shows how many
 * participants match before the filter is applied. The screen edits the view model's own selection
 * dictionary in place and keeps a JSON deep copy of its starting state, which the back gesture
 * writes back to discard changes. OnAppearingScreen rebuilds one collapsible block per category,
 * with a bar for each option scaled against the category's largest count. Tapping an option
 * toggles it in the selection, and ShowCount then refreshes the result button. The result button
 * applies the selection and pops the page, and AfterPop tears the page down through Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using Newtonsoft.Json;
using System.Runtime.ExceptionServices;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views;
using System.Text.RegularExpressions;
using OxyPlot;

namespace rallavio
{
    public class ParticipantsFilterScreen : ZALRARELContentPage
    {
        public Event zalrarelEvent;

        private StackLayout contentFilterLayout;
        /// <summary>
        /// Maps a category name to its chosen options; the constructor replaces this initial
        /// instance with the view model's own dictionary.
        /// </summary>
        public Dictionary<string, List<CategoryOption>> _selectedFiltersDic = new Dictionary<string, List<CategoryOption>>();
        public Dictionary<string, List<CategoryOption>> _previousSelectedFiltersDic = new Dictionary<string, List<CategoryOption>>();

        private ParticipantsViewModel viewModel;
        private BaseFilterScreen filterScreen;
        private Button btnResult;
        private Button btnRecommended;

        public ParticipantsFilterScreen(ParticipantsViewModel viewModel, Event _event)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.zalrarelEvent = _event;
            this.viewModel = viewModel;

            filterScreen = new BaseFilterScreen(_event);
            btnResult = filterScreen.btnResult;
            btnRecommended = filterScreen.btnRecommended;

            this.Content = filterScreen;

            //selected values will be prevailed
            _selectedFiltersDic = viewModel.SelectedFilter;
            //previous selected value will be used to restore in case of no changed
            var previousDicState = JsonConvert.DeserializeObject<Dictionary<string, List<CategoryOption>>>(JsonConvert.SerializeObject(_selectedFiltersDic));
            btnResult.Clicked += ButtonClicked_Result;
            filterScreen.btnClear.Clicked += ButtonClicked_Clear;
            btnRecommended.Clicked += ButtonClicked_Recommended;

            // Option taps change the shared dictionary directly, so going back puts the untouched
            // copy into the view model to undo them.
            var backGestureListener = new TapGestureRecognizer
            {
                Command = new DebounceCommand(() =>
                {
                    viewModel.SelectedFilter = previousDicState;
                }),
            };
            // The first child of the filter screen's navigation layout serves as the back control;
            // the as-cast gives null if it is not a View, and the next line would then throw.
            var navLayout = filterScreen.navigationLayout.Children[0] as View;
            navLayout.GestureRecognizers.Add(backGestureListener);
        }
        /// <summary>
        /// Applies the current selection to the view model's list and then closes the page; the
        /// selection stays in the shared dictionary.
        /// </summary>
        async void ButtonClicked_Result(object sender, EventArgs e)
        {
            
            await viewModel.UpdateListWithFilter(_selectedFiltersDic);
            await App.PopAsync();
        }
        /// <summary>
        /// Empties the shared selection in place, so the view model sees it cleared too, then
        /// rebuilds the list so every option shows unchecked.
        /// </summary>
        async void ButtonClicked_Clear(object sender, EventArgs e)
        {
            _selectedFiltersDic.Clear();
            await OnAppearingScreen();
        }
        /// <summary>
        /// Closes the page first and only then asks the view model to load its recommended filter.
        /// </summary>
        async void ButtonClicked_Recommended(object sender, EventArgs e)
        {
            await App.PopAsync();
            await viewModel.LoadRecommendedFilter();
            
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            OnAppearingScreen();
        }
        /// <summary>
        /// Rebuilds the whole filter list from viewModel.Categories each time, so the check marks
        /// follow the dictionary's current contents rather than any earlier build.
        /// </summary>
        private async Task OnAppearingScreen()
        {
            contentFilterLayout = filterScreen.contentFilterLayout;

            contentFilterLayout.Children.Clear();

            // Count == 1 is false for a null list, so singleCategory is true only when there is
            // exactly one category.
            bool singleCategory = viewModel.Categories?.Count == 1;
            View scrollToExpanded = null;
            foreach (Category epCategory in viewModel.Categories)
            {

                VerticalStackLayout filterCategoryLayout = new VerticalStackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0, 0, 0, 0),
                    Spacing = 0,

                };
                // The header falls back to the category name when the category has no title.
                var filterCategoryItemLayout = new FilterCategoryItemLayout(zalrarelEvent.PrimaryColor, epCategory.title ?? epCategory.name,null, "ic_expand.png");

                VerticalStackLayout filterCategoryOptionLayout = new VerticalStackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0, 2, 0, 2),
                    Spacing = 3,

                };
                ContentView subTitleView = new ContentView()
                {
                    Content = new Label()
                    {
                        Text = epCategory.subtitle,
                        TextColor = AppUtil.COLOR_EXTRA_TEXT,
                        FontSize = AppUtil.FontSizeDefault,
                    },
                    Padding=new Thickness(20,10,8,8),
                    IsVisible=true,
                };

                filterCategoryLayout.Children.Add(filterCategoryItemLayout);
                filterCategoryLayout.Children.Add(subTitleView);
                // The count is read when the tap happens, not when the list is built, so the
                // header sees selections made after the rebuild.
                var collapseExpandListener = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        int selectedCount = 0;
                        if (_selectedFiltersDic.ContainsKey(epCategory.name))
                        {
                            selectedCount = _selectedFiltersDic[epCategory.name].Count;
                        }
                        filterCategoryItemLayout.expandCollapseListener(selectedCount, filterCategoryOptionLayout, subTitleView);

                        if (filterCategoryItemLayout.isExpanded)
                        {
                            scrollToExpanded = filterCategoryItemLayout;// according to user response.
                        }
                    }),
                };

                filterCategoryItemLayout.GestureRecognizers.Add(collapseExpandListener);
                // This build-time count sets the initial expanded state and decides whether the
                // options below are scanned for existing check marks.
                int optionSelectedCount = 0;

                if (_selectedFiltersDic.ContainsKey(epCategory.name))
                {
                    optionSelectedCount = _selectedFiltersDic[epCategory.name].Count;
                }
                filterCategoryItemLayout.SetCatergoryExpand(filterCategoryOptionLayout, subTitleView, optionSelectedCount, singleCategory);

                List<CategoryOption> options = epCategory.options;
                // Max throws on an empty sequence, so a category with no options uses 0.
                int maxCount = options.Count > 0 ? options.Max(y => y.count) : 0;

                foreach (CategoryOption epCategoryOption in options)
                {
                    // Progress is each option's share of the largest count, from 0 to 1, and
                    // integer division truncates it to two decimals: a count of 1 against a
                    // maximum of 3 gives 100 / 3 = 33, then 0.33. The option holding the maximum
                    // gets exactly 1.0, and a maximum of 0 gives every option 0.
                    if (maxCount == 0)
                    {
                        epCategoryOption.progress = 0;
                    }
                    else
                    {
                        if (epCategoryOption.count == maxCount)
                        {
                            epCategoryOption.progress = 1.0;
                        }
                        else
                        {
                            epCategoryOption.progress = ((epCategoryOption.count) * 100) / maxCount;
                            epCategoryOption.progress = epCategoryOption.progress / 100.0d;
                        }
                    }
                    var filterCategoryOptionItemLayout = new FilterCategoryOptionItemLayout("uncheck_filled.png", epCategoryOption.name, epCategoryOption.count, epCategoryOption.color, epCategoryOption.progress);
                    // OnTapGestureRecognizerTapped reads CategoryName and the BindingContext back
                    // to find which category and which option were tapped.
                    filterCategoryOptionItemLayout.CategoryName = epCategory.name;
                    filterCategoryOptionItemLayout.BindingContext = epCategoryOption;

                    if (optionSelectedCount > 0)
                    {
                        // Here a previously selected option is matched by name only, while the tap
                        // handler matches by both name and color.
                        if (_selectedFiltersDic.TryGetValue(epCategory.name, out List<CategoryOption> epSelectedOptions))
                        {
                            foreach (var epOption in epSelectedOptions)
                            {
                                if (epOption.name.Equals(epCategoryOption.name))
                                {
                                    filterCategoryOptionItemLayout.CheckedListener(epOption);
                                }
                            }
                        }
                    }

                    // One handler serves every option row and tells the rows apart by sender.
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += OnTapGestureRecognizerTapped;
                    filterCategoryOptionItemLayout.GestureRecognizers.Add(tapGestureRecognizer);
                    filterCategoryOptionLayout.Children.Add(filterCategoryOptionItemLayout);

                }

                filterCategoryLayout.Children.Add(filterCategoryOptionLayout);
                contentFilterLayout.Children.Add(filterCategoryLayout);
            }

            if (scrollToExpanded != null)
            {
                await Task.Delay(100);
                await filterScreen.scrollPage.ScrollToAsync(scrollToExpanded, ScrollToPosition.Start, true);
            }
            // Errors from these steps are stored in CapturedWebException or
            // CapturedNormalException, with web errors kept apart, and are then passed to
            // ProcessException.
            try
            {
                btnRecommended.IsVisible=viewModel.HasRecommendedFilter;
                ShowCount();
            }
            catch (WebException ex)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }

            await ProcessException(false, true);
        }
        

        /// <summary>
        /// Toggles one option: the row's check mark flips, and the option is removed from its
        /// category's list if a matching entry is there or added if not. A category whose list
        /// becomes empty is dropped from the dictionary.
        /// </summary>
        private void OnTapGestureRecognizerTapped(object sender, TappedEventArgs e)
        {
            var categoryOptionLayout = sender as FilterCategoryOptionItemLayout;
            var categoryName = categoryOptionLayout.CategoryName;

            var epCategoryOption = categoryOptionLayout.BindingContext as CategoryOption;
            categoryOptionLayout.checkUncheckListener(epCategoryOption);


            if (_selectedFiltersDic.ContainsKey(categoryName))
            {
                var options1 = _selectedFiltersDic[categoryName];
                // Entries match on both name and color, so two options with the same name but
                // different colors count as separate selections.
                var optionToRemove = options1.Find(x => x.name.Equals(epCategoryOption.name) && x.color.Equals(epCategoryOption.color));
                if (optionToRemove != null)
                {
                    options1.Remove(optionToRemove);
                }
                else
                {
                    options1.Add(epCategoryOption);
                }


                // Dropping an emptied category matters because ShowCount treats any remaining key
                // as an active filter and would otherwise query the service instead of showing the
                // full count.
                if (options1.Count > 0)
                {
                    _selectedFiltersDic[categoryName] = options1;
                }
                else
                {
                    _selectedFiltersDic.Remove(categoryName);
                }
            }
            else
            {
                // The first option chosen in a category creates that category's list.
                List<CategoryOption> options1 = new List<CategoryOption>();
                options1.Add(epCategoryOption);
                _selectedFiltersDic.Add(categoryName, options1);
            }
            ShowCount();


        }
        /// <summary>
        /// Sets the result button to the localized label followed by the match count in
        /// parentheses; with 12 matches, for example, the count part reads (12). With no selection
        /// the count is the size of AllParticipants, without calling the service.
        /// </summary>
        private async Task ShowCount()
        {
            try
            {
                if (_selectedFiltersDic == null || _selectedFiltersDic.Count == 0)
                {
                    btnResult.Text = zalrarelEvent.GetLocalizedString("button.filter-results") + "(" + viewModel.AllParticipants.Count.ToString() + ")";
                }
                else
                {

                    // The selection is deep-copied through JSON before the service call, so the
                    // request works on a snapshot that later taps on this page do not change.
                    var filteredDic = JsonConvert.DeserializeObject<Dictionary<string, List<CategoryOption>>>(JsonConvert.SerializeObject(_selectedFiltersDic));

                    var participantsResponse =await AppSessionUtil.getEvnezaService().GetEventParticipantsAsyncMultipleSelection(zalrarelEvent.id,
                        AppUtil.ParticipantsFilter.category,  filteredDic);
                    // Only the number of returned participants is used.
                    int participantSize = participantsResponse.Result.Count;
                    btnResult.Text = zalrarelEvent.GetLocalizedString("button.filter-results") + "(" + participantSize.ToString() + ")";
                }

            }
            catch (WebException ex)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            await ProcessException(false, true);
        }

        /// <summary>
        /// Called after the page is popped; the page cannot be reused afterwards, because Dispose
        /// sets to null the fields its handlers read.
        /// </summary>
        public override Task<bool> AfterPop()
        {
            Dispose();
            return Task.FromResult(true);
        }
        /// <summary>
        /// Detaches the button handlers and clears the gesture recognizers and binding contexts of
        /// each category block's direct children before setting the fields to null. Setting
        /// _selectedFiltersDic to null only drops this page's reference, and the view model keeps
        /// its own dictionary.
        /// </summary>
        public void Dispose()
        {
            if (filterScreen != null)
            {
                filterScreen.btnClear.Clicked -= ButtonClicked_Clear;
                filterScreen.Dispose();
                filterScreen = null;
            }
            if (contentFilterLayout != null)
            {
                foreach (var child in contentFilterLayout.Children)
                {
                    if (child is Layout categoryDiv)
                    {
                        foreach (var childChild in categoryDiv.Children)
                        {
                            if (childChild is View filterCategoryOptionItemLayout)
                            {
                                filterCategoryOptionItemLayout.GestureRecognizers.Clear();
                                filterCategoryOptionItemLayout.BindingContext = null;
                                (childChild as IDisposable)?.Dispose(); // Dispose the child if it is disposable


                            }
                        }
                        categoryDiv.GestureRecognizers.Clear();
                        categoryDiv.Children.Clear();
                    }
                }
            }
            btnResult.Clicked -= ButtonClicked_Result;
            btnResult = null;
            btnRecommended.Clicked -= ButtonClicked_Recommended;
            btnRecommended = null;
            contentFilterLayout = null;
            _selectedFiltersDic = null;
            zalrarelEvent = null;
            viewModel = null;


        }
    }



}
