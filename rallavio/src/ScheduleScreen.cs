/*
 * Builds an event's schedule page: a header with navigation and a view switch, a hidden bar of
 * selected-filter chips, a row for a day tab bar, and a content grid holding a request-state view,
 * the schedule list and a busy indicator. The constructor makes a ScheduleViewModel the binding
 * context and builds the static layout. After the page is pushed, GetScheduleScreen builds the day
 * tab bar and list on a background task, then on the main thread inserts them, subscribes to the
 * view model's PropertyChanged and starts LoadData. From then on, property notifications drive the
 * UI: tab buttons are rebound, blocks are loaded into the list, and filter chips are rebuilt.
 * Pull-to-refresh goes through RefreshCommand, and Dispose unhooks and releases the list and the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Acr.UserDialogs;

using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using rallavio;
using rallavio.Converters;
using rallavio.Util;
using rallavio.Views;
using rallavio.ViewModels;
using rallavio.Views.Components.Program;
using rallavio.Views.NewScheduleList;

namespace rallavio
{
    public class ScheduleScreen : ZALRARELContentPage, IDisposable
    {
        /// <summary>
        /// The event passed to the constructor; it supplies colors, language, settings and
        /// localized strings to every part of the page.
        /// </summary>
        protected Event zalrarelEvent;
        protected StackLayout wrapper;
        protected Grid innerWrapperLayout;
        protected Grid contentContainer;
        protected ActivityIndicator _indicator;
        protected Color _primaryColor;
        protected ContentView speakersIcon;
        protected ContentView filterIcon;
        bool isFilterClear = false;
        /// <summary>
        /// Created in GetProgramDateBar and null until then, which is why ViewModel_PropertyChanged
        /// checks it before use.
        /// </summary>
        private TabBarCV<DateTime> daysTabBar;

        /// <summary>
        /// Set to null by Dispose; callbacks that may run later check for null before touching it.
        /// </summary>
        public ScheduleViewModel ViewModel;
        /// <summary>
        /// ScheduleSubScreen reads this panel's OnBehalf value when it builds its own list.
        /// </summary>
        public ScheduleList listPanel { get; set; }
        
        /// <summary>
        /// The first child of the FilterLayout; it holds one FilterButtonLayout per selected
        /// option, as rebuilt by SetFilterDesign.
        /// </summary>
        public WrapLayout _selectedFilterBtnWrapLayout;
        private bool firstLoad = true;

        protected ScheduleFilterModel Filter;
        protected ScheduleFilterModel recommendedFilter;
        protected DateTime SelectedDate;
        /// <summary>
        /// Placed in row 0 of innerWrapperLayout; its visibility is recomputed after every view
        /// model property change.
        /// </summary>
        protected Grid _selectedFilterLayout;

        public ScheduleScreen(Event Event)
        {
            zalrarelEvent = Event;
            // The view model gets the app service and a DialogService tied to this page. It
            // becomes the binding context before any bindings are created, so later relative paths
            // such as DataRequester.IsBusy and ShowSpeakersIcon resolve against it.
            ViewModel = new ScheduleViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this))
            {
                Event = Event
            };
            BindingContext = ViewModel;
            
            BuildLayout();
        }

        protected virtual void BuildLayout()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            _indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            // Three rows: GetProgramDateBar later puts the request-state view in row 0 and the
            // list in row 2, which takes the remaining height.
            contentContainer = new Grid()
            {
                BackgroundColor = Colors.White,
                Padding = new Thickness(0, 1, 0, 0),
                VerticalOptions = LayoutOptions.Fill
            };
            contentContainer.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Auto)
            });
            contentContainer.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Auto)
            });
            contentContainer.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Star)
            });

            StackLayout tabsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Fill,
                Spacing = 5
            };

            Border topBorder = new Border
            {
                Margin = new Thickness(7),
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = 20 },
                Stroke = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Content = new ScheduleViewSwitch(zalrarelEvent)
            };

            tabsLayout.HeightRequest = EventTab.MainNavigationBarSize;

            StackLayout header = NavigationUtil.MainNavigationBar(Navigation, zalrarelEvent, "schedule", false, null);

            _primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
            IconImageSource = (FileImageSource)ImageSource.FromFile("Event_PROGRAMMA_icon.png");

            wrapper = new ParentStackLayout()
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.Fill
            };

            _selectedFilterLayout = new FilterLayout();
            _selectedFilterLayout.IsVisible = false;
            // The casts depend on FilterLayout's child order: child 0 must be a WrapLayout and
            // child 1 a ContentView, or these lines throw InvalidCastException.
            _selectedFilterBtnWrapLayout = (WrapLayout)_selectedFilterLayout.Children[0];

            // Tapping the chips opens ScheduleFilterScreen with this same ViewModel instance, so
            // the filter screen and this page share state.
            _selectedFilterBtnWrapLayout.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new ScheduleFilterScreen(ViewModel, zalrarelEvent));
                })
            });

            ContentView filterClearIcon = (ContentView)((FilterLayout)_selectedFilterLayout).Children[1];
            _selectedFilterLayout.Margin = new Thickness(10, 5, 13, 0);
            // The clear icon calls ClearFilter on the view model; the chips change only through
            // the resulting SelectedFilter notification.
            filterClearIcon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await ViewModel.ClearFilter();
                })
            });


            wrapper.Children.Add(tabsLayout);
            wrapper.Children.Add(topBorder);

            // Rows: 0 is auto-sized for the filter bar, 1 is a fixed 44 units for the date bar
            // added after loading, and 2 fills the rest with the content grid.
            innerWrapperLayout = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR
            };
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Auto)
            });
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(44, GridUnitType.Absolute)
            });
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });

            innerWrapperLayout.Add(_selectedFilterLayout, 0, 0);
            innerWrapperLayout.Add(contentContainer, 0, 2);
            // The indicator shares cell (0, 2) with contentContainer and is added after it, so it
            // is drawn on top of the content.
            innerWrapperLayout.Add(_indicator, 0, 2);

            wrapper.Children.Add(innerWrapperLayout);

            tabsLayout.Children.Add(header);
            Content = wrapper;
        }

        /// <summary>
        /// GetScheduleScreen returns true at once; the layout and data keep loading in the
        /// background after this returns.
        /// </summary>
        public async override System.Threading.Tasks.Task<bool> AfterPush()
        {
            return await GetScheduleScreen();
        }

        public async override System.Threading.Tasks.Task<bool> AfterAppearing()
        {
            await base.AfterAppearing();
            return true;
        }

        protected virtual async System.Threading.Tasks.Task<bool> GetScheduleScreen()
        {
            System.Console.Out.WriteLine("GetScheduleScreen enter");
            // The task is not awaited, so this method returns before the date bar exists, and
            // exceptions escaping the task are not seen by the caller.
            _ = Task.Run(async () =>
            {
                System.Console.Out.WriteLine("GetScheduleScreen enter async task");
                var dateBar = await GetProgramDateBar(zalrarelEvent);
                // All view changes below are posted to the main thread, since the date bar was
                // built inside the background task.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    System.Console.Out.WriteLine("GetScheduleScreen enter mainthread recreate filter");
                    try
                    {
                        RecreateFilterState();
                    }
                    catch (System.Net.WebException exc)
                    {
                        CapturedWebException = ExceptionDispatchInfo.Capture(exc);
                    }
                    catch (System.Exception exc)
                    {
                        CapturedNormalException = ExceptionDispatchInfo.Capture(exc);
                    }

                    await ProcessException(false, true);


                    if (dateBar != null)
                    {
                        // The date bar fills the fixed 44-unit row 1 between the filter bar and
                        // the content.
                        innerWrapperLayout.Add(dateBar, 0, 1);
                    }
                    System.Console.Out.WriteLine("GetScheduleScreen exit mainthread recreate filter");

                    // Dispose may have run before this posted callback, in which case nothing is
                    // subscribed or loaded.
                    if (ViewModel == null)
                    {
                        return;
                    }
                    // Subscribing before LoadData ensures notifications raised during the load are
                    // handled; Dispose removes this handler.
                    ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                    await ViewModel.LoadData(false);
                });
            });

            System.Console.Out.WriteLine("GetScheduleScreen exit");
            return true;
        }

        /// <summary>
        /// Maps view model notifications onto the UI. Each property name has its own branch, and
        /// the filter bar's visibility is re-evaluated after any notification.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (e.PropertyName == nameof(ScheduleViewModel.CurrentState))
            {
                _ = ViewModel.CurrentState;
            }
            else if (e.PropertyName == nameof(ScheduleViewModel.TabButtonModels))
            {
                if (daysTabBar?.Buttons != null)
                {
                    // Replacing the items source rebuilds the day tabs, and ScrollToActive then
                    // brings the selected day into view.
                    BindableLayout.SetItemsSource(daysTabBar.Buttons, ViewModel.TabButtonModels);
                    daysTabBar.ScrollToActive();
                }
            }
            else if (e.PropertyName == nameof(ScheduleViewModel.BlockModels))
            {
                // Runs on the main thread; the returned task is not awaited, so this handler
                // returns before the list has loaded.
                MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (daysTabBar != null)
                    {
                        daysTabBar.ScrollToActive();
                    }

                    if (listPanel != null)
                    {
                        // The list receives the blocks, the current block and the full schedule,
                        // then scrolls to the current event.
                        await listPanel.LoadModels(ViewModel.BlockModels,
                            ViewModel.CurrentBlock,
                            ViewModel.AllSchedule);
                        await listPanel.ScrollToCurrentEvent();
                    }
                });
            }
            else if (e.PropertyName == nameof(ScheduleViewModel.SelectedFilter))
            {
                SetFilterDesign(ViewModel.SelectedFilter);
            }

            // Shown only in the TAGS state with at least one selected category. For example, a
            // SelectedFilter of {"Track": [AI, Web]} has Count 1 and shows the bar, while any
            // other state hides it.
            if (_selectedFilterLayout != null)
            {
                _selectedFilterLayout.IsVisible =
                    ViewModel.CurrentState == ScheduleViewModel.ViewState.TAGS &&
                    ViewModel.SelectedFilter.Count > 0;
            }
        }

        /// <summary>
        /// Returns a one-row grid sized to the navigation bar height. The day tab bar takes the
        /// star column, and the speakers icon takes the next auto column. The method also creates
        /// listPanel and queues its placement in contentContainer.
        /// </summary>
        protected async Task<Layout> GetProgramDateBar(Event currentEvent)
        {
            System.Console.Out.WriteLine("GetProgramDateBar enter");
            ViewUtil.parseColor(currentEvent.settings.primary_color);

            var eventScrollLayoutWrapper = new Grid
            {
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.Fill
            };

            eventScrollLayoutWrapper.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            eventScrollLayoutWrapper.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            eventScrollLayoutWrapper.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            eventScrollLayoutWrapper.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(EventTab.MainNavigationBarSize, GridUnitType.Absolute)
            });

            // Each tab is 80 units wide and shows its date with "{0:dd MMMM}" in the event
            // language; for example, 5 March gives "05 March" in English.
            daysTabBar = new TabBarCV<DateTime>(
                tabCellColor: zalrarelEvent.SecondaryColor,
                tabTextConverter: new DateTimeConverter("{0:dd MMMM}", zalrarelEvent.language),
                width: -1,
                eachTabWidth: 80)
            {
                HeightRequest = AppUtil.TAB_BAR_HEIGHT
            };
            eventScrollLayoutWrapper.Add(daysTabBar, 0, 0);

            speakersIcon = CreateSpeakersIcon();
            speakersIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
            speakersIcon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new SpeakersListScreen(zalrarelEvent), true);
                })
            });
            // Visibility follows ShowSpeakersIcon through the binding context inherited from the
            // page.
            speakersIcon.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(nameof(ScheduleViewModel.ShowSpeakersIcon)));
            eventScrollLayoutWrapper.Add(speakersIcon, 1, 0);

            // This sets the initial tabs; later TabButtonModels notifications replace this source.
            BindableLayout.SetItemsSource(daysTabBar.Buttons, ViewModel.TabButtonModels);

            // The list uses this page's RefreshCommand, so pull-to-refresh goes through
            // ExecuteRefreshCommand.
            listPanel = new ScheduleList(zalrarelEvent, this, ViewModel.OnBehalf)
            {
                RefreshCommand = RefreshCommand
            };

            // Posted to the main thread; the null check covers Dispose running before the
            // callback.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (ViewModel == null || listPanel == null)
                {
                    return;
                }
                // Both IsRunning and IsVisible follow DataRequester.IsBusy, so the indicator shows
                // only while a request is in progress.
                _indicator.SetBinding(ActivityIndicator.IsRunningProperty,
                    $"{nameof(ScheduleViewModel.DataRequester)}.{nameof(IDataRequester.IsBusy)}");
                _indicator.SetBinding(VisualElement.IsVisibleProperty,
                    $"{nameof(ScheduleViewModel.DataRequester)}.{nameof(IDataRequester.IsBusy)}");

                listPanel.SetBinding(ScheduleList.FilterProperty,
                    $"{nameof(ScheduleViewModel.FilterModel)}");
                // The request-state view binds to the data requester itself rather than to the
                // view model.
                var layout = new RequestStateView(false) {BindingContext = ViewModel.DataRequester};
                contentContainer.Add(layout, 0, 0);
                contentContainer.Add(listPanel, 0, 2);
            });

            try
            {
                System.Console.Out.WriteLine("GetProgramDateBar before SetScheduleOnClick");
                System.Console.Out.WriteLine("GetProgramDateBar after SetScheduleOnClick");
            }
            catch (System.Exception exc)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("msg.message.error.message") + "\n\n" + exc.Message, zalrarelEvent.GetLocalizedString("label.ok"));
                Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "where", GetType().Name }
                };

                App.ErrorTracker.LogException(exc, true, data);
            }

            // The caller places this grid in innerWrapperLayout row 1.
            return eventScrollLayoutWrapper;
        }

        /// <summary>
        /// Created on first access and then reused, so the list always holds the same command
        /// instance.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ??= new Command(async () => await ExecuteRefreshCommand());
        private ICommand _refreshCommand;

        /// <summary>
        /// Guards against overlapping refreshes: a second trigger during a refresh returns
        /// immediately.
        /// </summary>
        private bool _refreshLayoutIsRefreshing;

        /// <summary>
        /// Refresh runs only when the list and its RefreshLayout exist. The spinner is turned on,
        /// the retry label and button are hidden, and both are shown again if Refresh throws. The
        /// spinner is cleared on both paths, and listPanel is checked again after the await because
        /// Dispose may have nulled it.
        /// </summary>
        private async Task ExecuteRefreshCommand()
        {
            if (_refreshLayoutIsRefreshing)
            {
                return;
            }

            _refreshLayoutIsRefreshing = true;

            if (listPanel != null && listPanel.RefreshLayout != null)
            {
                listPanel.RefreshLayout.IsRefreshing = true;
                try
                {
                    HideRefreshTab(false);
                    await Refresh();
                }
                catch (Exception)
                {
                    HideRefreshTab(true);
                }

                if (listPanel != null && listPanel.RefreshLayout != null)
                {
                    listPanel.RefreshLayout.IsRefreshing = false;
                }
            }

            _refreshLayoutIsRefreshing = false;
        }

        /// <summary>
        /// Virtual so that subclasses can change what a pull-to-refresh reloads.
        /// </summary>
        public virtual async Task Refresh()
        {
            await ViewModel.RefreshCurrentView();
        }

        /// <summary>
        /// Passing true shows the base page's retry label and refresh button, and passing false
        /// hides them; either may be null.
        /// </summary>
        private void HideRefreshTab(bool bHide)
        {
            if (RetriveLabel != null)
            {
                RetriveLabel.IsVisible = bHide;
            }

            if (RefreshButton != null)
            {
                RefreshButton.IsVisible = bHide;
            }
        }

        private async void RecreateFilterState()
        {
            firstLoad = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Static, so other screens can build the same icon. PlatformHelper chooses 25 or 27 units
        /// by platform, and the image is tinted gray inside a white box with the navigation bar's
        /// height.
        /// </summary>
        public static ContentView CreateSpeakersIcon()
        {
            int imageSize = PlatformHelper.OnPlatform(25, 25, 27);
            ColorizedImage speakersImage = new ColorizedImage
            {
                VerticalOptions = LayoutOptions.Center,
                Source = "speaker.png",
                HeightRequest = imageSize,
                WidthRequest = imageSize,
                Color = Color.FromArgb("5d5d5d")
            };
            ContentView speakerIcon = new ContentView
            {
                Padding = new Thickness(9.5, 0),
                HeightRequest = EventTab.MainNavigationBarSize,
                BackgroundColor = Colors.White,
                Content = speakersImage
            };
            
            return speakerIcon;
        }

        /// <summary>
        /// Clears the chips and adds one chip for each option across all categories, in dictionary
        /// order. For example, {Track: [AI, Web], Room: [A]} yields 3 chips, while a null or empty
        /// dictionary leaves the bar empty.
        /// </summary>
        public void SetFilterDesign(System.Collections.Generic.Dictionary<string, List<CategoryOption>> selectedFilter)
        {
            _selectedFilterBtnWrapLayout.Children.Clear();

            if (selectedFilter != null && selectedFilter?.Count > 0)
            {
                foreach (var KVPCategory in selectedFilter)
                {
                    foreach (var item in KVPCategory.Value)
                    {
                        FilterButtonLayout filterButton = new FilterButtonLayout(item.name, item.color);
                        filterButton.Margin = new Thickness(0, 1, 3, 1);
                        _selectedFilterBtnWrapLayout.Children.Add(filterButton);
                     }
                }
            }
        }

        /// <summary>
        /// Disposes the list first, then unhooks the handler before disposing the view model.
        /// Nulling both fields makes pending main-thread callbacks return early.
        /// </summary>
        public void Dispose()
        {
            if (listPanel != null)
            {
                listPanel.Dispose();
                listPanel = null;
            }

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.Dispose();
                ViewModel = null;
            }
        }
    }
}
