/*
 * Builds the meetings page for one event: a navigation bar, an event title header, a request-state
 * view, a tab bar, a meeting list and a row of two buttons at the bottom. A MeetingsViewModel is
 * the page's BindingContext. The list's items, refresh spinner, opacity and enabled state all
 * follow its VisibleMeetings and DataRequester.IsBusy properties. Pull-to-refresh and the refresh
 * button both go through the view model's RefreshCurrentView. Data loads after the page is pushed,
 * and again on reappearance only when the static Dirty flag is set.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace rallavio
{
    public class MeetingsScreen : ZALRARELContentPage
    {
        /// <summary>
        /// The event whose colors, localized strings, id and end time feed every part of the page.
        /// </summary>
        private readonly Event zalrarelEvent;
        private MeetingList _meetingListView;

        private readonly ActivityIndicator _indicator;

        /// <summary>
        /// Id of the session's current user, read once in the constructor and handed to the meeting
        /// list.
        /// </summary>
        private int _currentUserId;

        /// <summary>
        /// Date with its time part stripped; null unless one was passed in, and forwarded to the
        /// availability screen.
        /// </summary>
        private DateTime? _selectedDate;
        private readonly Color _primaryColor;

        private Dictionary<DateTime, List<Meeting>> _dateMap;

        const string DFormat = "dd MMMM";

        /// <summary>
        /// Static, so one flag is shared by every instance of this page; AfterReappear reloads only
        /// while it is true and then clears it.
        /// </summary>
        public static bool Dirty;

        private Grid tabBarWrapper;
        private TabBarCV<MeetingsViewModel.ViewState> tabBar;

        private ICommand RefreshMeetings => new Command(async () => await ViewModel.RefreshCurrentView());

        public MeetingsViewModel ViewModel;

        private readonly StackLayout _contentStl;

        public MeetingsScreen(Event _event, DateTime? selectedDate = null, bool showMenu = true)
        {
            _primaryColor = _event.PrimaryColor;
            zalrarelEvent = _event;

            // The view model gets the session's service, a dialog service tied to this page and
            // its event before it becomes the BindingContext that the path bindings below resolve
            // against.
            ViewModel = new MeetingsViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this)) { Event = _event };
            BindingContext = ViewModel;

            new RequestStateView().SetBinding(BindingContextProperty, "DataRequester");


            EvnezaService s = AppSessionUtil.getEvnezaService();
            _currentUserId = s.CurrentUser.Id;

            // Pull-to-refresh runs the view model's RefreshCurrentView, the same path the
            // RefreshButton handler triggers.
            _meetingListView = new MeetingList(_currentUserId, this, zalrarelEvent, _primaryColor)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(async () => await ViewModel.RefreshCurrentView())
            };
            _meetingListView.Header = ViewModel;
            // The spinner follows the view model's busy state, so it stops when the request
            // finishes rather than when the command returns.
            _meetingListView.SetBinding(ListView.IsRefreshingProperty, "DataRequester.IsBusy");


            NavigationPage.SetHasNavigationBar(this, false);

            _indicator = new ActivityIndicator { VerticalOptions = LayoutOptions.Center };

            // Only the date part is kept: 14:30 on a given day becomes midnight of that day.
            if (selectedDate.HasValue)
            {
                _selectedDate = selectedDate.Value.Date;
            }


            rallavio.Util.ViewUtil.ShowIndicator(_indicator);

            Layout navigationLayout;
            // With showMenu the page gets the main event navigation bar with the "meetings" entry;
            // otherwise it gets the bar that Navigate builds with the event's primary color.
            if(showMenu)
                navigationLayout = NavigationUtil.MainNavigationBar(Navigation, _event, "meetings", false);
            else
                navigationLayout = new NavigationUtil().Navigate(true, _event.PrimaryColor);

            Layout doubleLabelHeader = ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.event.title"), _event.name, _primaryColor, _primaryColor, 10);
            doubleLabelHeader.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

            _contentStl = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Setting IsRefreshing first shows the spinner at once, before the command starts the
            // reload.
            RefreshButton.Clicked += new EventHandler((sender, e) =>
            {
                _meetingListView.IsRefreshing = true;
                _meetingListView.RefreshCommand.Execute(null);
            });

            tabBarWrapper = new Grid()
            {
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // One star-sized column and one row with the main navigation bar's height hold the tab
            // bar.
            tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            tabBarWrapper.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(EventTab.MainNavigationBarSize) });

            // Tab labels are localized from the ViewState value: a value named Pending would look
            // up "label.tab.pending".
            tabBar = new TabBarCV<MeetingsViewModel.ViewState>(zalrarelEvent.SecondaryColor,
                new Converters.TypeValueConverter<MeetingsViewModel.ViewState, string>((val) =>
                {
                    var translatekey = $"label.tab.{val.ToString().ToLower()}";
                    return zalrarelEvent.GetLocalizedString(translatekey);
                }),
                -1, 60)
            {
                HeightRequest = AppUtil.TAB_BAR_HEIGHT
            };


            // Tab buttons are generated from the view model's TabButtonModels collection.
            Microsoft.Maui.Controls.BindableLayout.SetItemsSource(tabBar.Buttons, ViewModel.TabButtonModels);
            tabBarWrapper.Add(tabBar, 0, 0);

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Content order from top to bottom is the request state view bound straight to
            // DataRequester, then the tabs, then the meeting list.
            _contentStl.Children.Add(new RequestStateView() { BindingContext = ViewModel.DataRequester});

            _contentStl.Children.Add(tabBarWrapper);
            _contentStl.Children.Add(_meetingListView);

            _meetingListView.SetBinding(ListView.ItemsSourceProperty, "VisibleMeetings");
            // While a request runs, the list is dimmed through the converter built with 1 and 0.6
            // and disabled by the inverted IsBusy.
            _meetingListView.SetBinding(OpacityProperty, "DataRequester.IsBusy", converter: new Converters.BoolDoubleValueConverter(1, 0.6));
            _meetingListView.SetBinding(IsEnabledProperty, "DataRequester.IsBusy", converter: new Converters.InverterConverter());

            _meetingListView.PropertyChanged += async (sender, e) =>
            {
                if (e.PropertyName == "IsRefreshing" && !_meetingListView.IsRefreshing)
                {
                    await Task.Delay(200);
                }
            };



            // The top padding sits above the navigation bar, and the button row comes last, below
            // the list.
            Content = new ParentStackLayout
            {
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Spacing = 0,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),

                Children = { navigationLayout, doubleLabelHeader, _contentStl, CreateMakeAppointmentButton() }
            };
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Starts the load without awaiting it, so AfterPush returns true before the data arrives.
        /// </summary>
        public async override Task<bool> AfterPush()
        {
            OnAppearingScreen();

            return true;
        }

        public async override Task<bool> AfterReappear()
        {
            if (Dirty)
            {
                OnAppearingScreen();
                Dirty = false;
            }

            return true;
        
        }

        /// <summary>
        /// The work is posted to the main thread, where LoadData is awaited before the event's
        /// meetings are marked read, so marking happens only after loading has finished.
        /// </summary>
        private async void OnAppearingScreen()
        {
            Task.Run(async () =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await ViewModel.LoadData(false);
                    App.MarkMeetingRead(zalrarelEvent.id);
                });
            });
        }

        private View CreateMakeAppointmentButton()
        {
            ZALRARELButton startButton = new ZALRARELButton
            {
                CornerRadius = 5,
                Text = zalrarelEvent.GetLocalizedString("label.start-networking"),
                BackgroundColor = _primaryColor,
                BorderColor = _primaryColor,
                TextColor = Colors.White,
                StyleId = ButtonUtil.APPOINTMENT_BUTTON
            };
            // Opens the networking screen for this event.
            startButton.Clicked += new EventHandler(async (sender, e) =>
            {
                await App.PushAsync(new StartNetworkingScreen(zalrarelEvent), true);
            });
            ZALRARELButton availButton = new ZALRARELButton
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                BorderColor = AppUtil.COLOR_EXTRA_TEXT,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                Text = zalrarelEvent.GetLocalizedString("button.manage-availability"),
                FontSize = AppUtil.FontSizeName
            };
            availButton.Clicked += new EventHandler(async (sender, e) =>
            {
                // Passes the stored date, which may be null.
                await App.PushAsync(new ManageMeetingAvailabilityScreen(zalrarelEvent, _selectedDate), true);
            });

            Grid makeAppointmentCell = new Grid
            {
                ColumnSpacing = 10,
                Margin = 5
            };
            // The columns split 2:3, so the availability button gets 40% of the width and the
            // start button 60%.
            makeAppointmentCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            makeAppointmentCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            makeAppointmentCell.Add(availButton, 0, 0);
            makeAppointmentCell.Add(startButton, 1, 0);
            // The row is visible while the event ended no more than one day ago: an end 20 hours
            // back shows it and 30 hours back hides it. This is checked only once, when the page
            // is built.
            makeAppointmentCell.IsVisible = zalrarelEvent.end_utc >= DateTime.UtcNow - TimeSpan.FromDays(1);

            return makeAppointmentCell;
        }

    }
}
