/*
 * Builds the participants page for one event: a networking header, a scrollable tab bar with
 * search and filter buttons, a hidden search row, refresh controls and a grouped participant list,
 * stacked under the main navigation bar. The page owns a ParticipantsViewModel that is also its
 * binding context, so button colors, filter visibility, the refresh spinner and the tab buttons
 * follow view model properties through bindings. User input such as search text, clear,
 * pull-to-refresh and the refresh button is written into the view model, followed by a call to
 * RefreshCurrentView. Changes to CurrentState and VisibleParticipants come back through
 * PropertyChanged to show or hide the search row and to swap the list source. The initial LoadData
 * runs in AfterPush rather than in the constructor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using rallavio.Views;
using rallavio.Views.Components;
using rallavio.ViewModels;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.Converters;
using static rallavio.ViewModels.ParticipantsViewModel;
using ViewState = rallavio.ViewModels.ParticipantsViewModel.ViewState;
using System.ComponentModel;

namespace rallavio;

public class ParticipantsScreen : ZALRARELContentPage
{
    private readonly Event zalrarelEvent;
	private Layout _navigationLayout;

	private StackLayout _contentStl;

	private StartNetworkingHeader _startNetworkingHeader;
    private Color _primaryColor;
	private ParticipantList _participantListView;

	private StackLayout _participantsEmptyScreenLayout;

	// SEARCH
	private StackLayout searchWrapperLayout;
	private ZALRARELEntry searchTxt;
	private StackLayout searchTxtLayout;

	private Grid tabBarWrapper;
	private TabBarCV<ViewState> tabBar;

	public ParticipantsViewModel ViewModel;

    /// <summary>
    /// The view model is stored in ViewModel and set as BindingContext before _init runs, because
    /// _init builds handlers that read ViewModel and bindings whose paths, such as "DataRequester"
    /// and CurrentState, resolve against the page's context. HideSoftInputOnTapped lets a tap
    /// outside the search entry dismiss the keyboard.
    /// </summary>
    public ParticipantsScreen(Event _event)
	{
        zalrarelEvent = _event;
        HideSoftInputOnTapped = true;
        BindingContext = ViewModel = new ParticipantsViewModel(AppSessionUtil.getEvnezaService(), new DialogService(this))
        {
            Event = _event
        };
        _init();
	}

	/// <summary>
	/// Builds the view tree once, in an order later steps rely on: _primaryColor is set before
	/// ShowUserWithNetworking reads it, and CreateSearchArea fills searchTxtLayout before the
	/// PropertyChanged subscription can reach ShowSearchBar or HideSearchBar.
	/// </summary>
	private void _init()
	{
		RequestStateView requestState = new RequestStateView(false);
		// The request state view takes the view model's DataRequester as its own binding context,
		// so it reflects that requester rather than the whole view model.
		requestState.SetBinding(RequestStateView.BindingContextProperty, "DataRequester");

		_participantListView = new ParticipantList(zalrarelEvent)
        {
			VerticalOptions = LayoutOptions.FillAndExpand,
            IsPullToRefreshEnabled = true,
            RefreshCommand = new Command(async () =>
            {
                await ViewModel.RefreshCurrentView();
            })
        };
		_participantListView.Header = ViewModel;
		// Binding the spinner to DataRequester.IsBusy makes it stop when the request ends; that
		// change to false is what triggers the scroll-to-top handler further down.
		_participantListView.SetBinding(ListView.IsRefreshingProperty, "DataRequester.IsBusy");

		// A favorite toggle can create or remove a mutual favorite, so the header variant is
		// recomputed on every change.
		_participantListView.FavoriteChanged += (sender, e) =>
		{
            UpdateHeader();
		};

		_participantsEmptyScreenLayout = new InformationView(zalrarelEvent.GetLocalizedString("label.no-exhibitors-listed-at-the-moment"), null, zalrarelEvent);

		NavigationPage.SetHasNavigationBar(this, false);
		_navigationLayout = NavigationUtil.MainNavigationBar(Navigation, zalrarelEvent, "participants");
        _primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);

        _contentStl = new StackLayout()
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0
        };

        // Clearing SelectedItem after the profile push lets the same participant be tapped again;
        // the null check ignores the second ItemSelected that the clearing itself raises.
        _participantListView.ItemSelected += async (sender, e) =>
		{
			if (e.SelectedItem != null)
			{
				await App.PushAsync(new ProfileScreen((EventParticipant)e.SelectedItem, zalrarelEvent), true);
                _participantListView.SelectedItem = null;
			}
		};

		// IsRefreshing is set first so the spinner shows, then the same RefreshCommand used by
		// pull-to-refresh runs.
		RefreshButton.Clicked += (sender, e) =>
		{
            _participantListView.IsRefreshing = true;
            _participantListView.RefreshCommand.Execute(null);
        };

        // Columns are a 6-unit gutter, a star column, another 6-unit gutter, then two auto columns
        // for the search and filter buttons. The tab bar spans columns 0 to 2, so the edge shadows
        // placed in the 6-unit columns lie over its two ends.
        tabBarWrapper = new Grid()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            ColumnSpacing = 0
		};
        tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });

        tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });

        tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        tabBarWrapper.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        tabBarWrapper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(EventTab.MainNavigationBarSize, GridUnitType.Absolute) });

        // Tab captions are localized from the lowercased enum name, so ViewState.SEARCH looks up
        // "label.tab.search".
        tabBar = new TabBarCV<ViewState>(zalrarelEvent.SecondaryColor, new TypeValueConverter<ViewState, string>(
                (val) => zalrarelEvent.GetLocalizedString($"label.tab.{val.ToString().ToLower()}")
            ), height: 60)
        {
            HeightRequest = AppUtil.TAB_BAR_HEIGHT
        };
        BindableLayout.SetItemsSource(tabBar.Buttons, ViewModel.TabButtonModels);

        tabBarWrapper.Add(tabBar, 0, 0);
        Grid.SetColumnSpan(tabBar, 3);

        // searchIcon / filterButton
        ContentView searchIconButton = CreateSearchButton();
        tabBarWrapper.Add(searchIconButton, 3, 0);

        var filterButton = CreateFilterButton();
        tabBarWrapper.Add(filterButton, 4, 0);

        // edges
        var edgeGradientStops = new GradientStopCollection
        {
            new GradientStop { Color = new Color(0f, 0f, 0f, 0.3f) },
            new GradientStop { Color = new Color(0f, 0f, 0f, 0.15f), Offset = 0.3f },
            new GradientStop { Color = new Color(0f, 0f, 0f, 0f), Offset = 1f }
        };

        // Both edges share one set of stops, darkest at the start point and transparent at the
        // end; the right edge swaps StartPoint and EndPoint to mirror the fade so it darkens
        // toward the outer side.
        var leftEdge = new ContentView
        {
            IsVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = edgeGradientStops
            }
        };

        var rightEdge = new ContentView
        {
            IsVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(1, 0),
                EndPoint = new Point(0, 0),
                GradientStops = edgeGradientStops
            }
        };

        tabBarWrapper.Add(leftEdge, 0, 0);
        tabBarWrapper.Add(rightEdge, 2, 0);

        // The left shadow shows once the bar has scrolled past 10 units, and the right shadow
        // while more than 10 units of content remain to the right. Example: content 500 wide in a
        // 300-wide bar gives a threshold of 190, so scrollX 100 shows the right shadow and 195
        // hides it. When the content fits, the threshold is negative and the right shadow stays
        // hidden.
        Action<double> updateEdges = scrollX =>
        {
            bool showLeft = scrollX > 10;
            double contentWidth = tabBar.Content.Bounds.Width;
            double containerWidth = tabBar.Bounds.Width;
            bool showRight = scrollX < (contentWidth - containerWidth - 10);

            leftEdge.IsVisible = showLeft;
            rightEdge.IsVisible = showRight;
        };

        // Size changes of the content or of the bar move the threshold without any scrolling, so
        // all three events recompute; the direct call afterwards sets the first state from the
        // current values.
        tabBar.Scrolled += (_, e) => updateEdges(e.ScrollX);
        tabBar.Content.SizeChanged += (_, __) => updateEdges(tabBar.ScrollX);
        tabBar.SizeChanged += (_, __) => updateEdges(tabBar.ScrollX);

        updateEdges(tabBar.ScrollX);


        searchWrapperLayout = new StackLayout
        {
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(0),
            Orientation = StackOrientation.Vertical,
            Spacing = 0
        };
        searchWrapperLayout.Children.Add(CreateSearchArea());

		_startNetworkingHeader = ShowUserWithNetworking();

        // Subscribed only after the search row exists, since the handler toggles searchTxtLayout.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Child order here is the vertical order on screen, with the list last so it takes the
        // remaining height.
        _contentStl.Children.Add(_startNetworkingHeader);
        _contentStl.Children.Add(tabBarWrapper);
        _contentStl.Children.Add(searchWrapperLayout);
        _contentStl.Children.Add(RetriveLabel);
        _contentStl.Children.Add(RefreshButton);
        _contentStl.Children.Add(requestState);
        _contentStl.Children.Add(_participantListView);

        /**
         * scroll to top when finished refreshing.
         */
        _participantListView.PropertyChanged += async (sender, e) =>
        {
            // Runs only on the transition of IsRefreshing to false, then waits 200 ms before
            // scrolling so that a refreshed list starts at its first item.
            if (e.PropertyName == nameof(_participantListView.IsRefreshing) && !_participantListView.IsRefreshing)
            {
                await Task.Delay(200);
                _participantListView.ScrollToTop();
            }
        };

        Content = new ParentStackLayout()
		{
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
			Spacing = 5,
			BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
			Children =
			{
				_navigationLayout,
				_contentStl
			}
		};
	}

    /// <summary>
    /// The search row is visible only in SEARCH state; every other state hides it and clears the
    /// query. ShowSearchBar's task is not awaited, so this handler returns before the delayed
    /// focus.
    /// </summary>
    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ViewModel.CurrentState))
        {
            if (ViewModel.CurrentState == ViewState.SEARCH)
            {
                ShowSearchBar();
            } else
            {
                HideSearchBar();
            }
        }

        if (e.PropertyName == nameof(ViewModel.VisibleParticipants))
        {
            // The source is first set to an empty list, then after a yield to VisibleParticipants,
            // so the list rebuilds even when the same collection instance comes back; assigning an
            // identical value would not count as a property change.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                _participantListView.ItemsSource = new List<Grouping<string, EventParticipant>>();
                await Task.Yield();
                _participantListView.ItemsSource = ViewModel.VisibleParticipants;
            });
        }
    }



    /// <summary>
    /// Loads the participants once the page has been pushed, and reports true once loading has been
    /// awaited.
    /// </summary>
    public override async Task<bool> AfterPush()
	{
		await ViewModel.LoadData(false);

		return true;
	}

	/// <summary>
	/// Header circle colors come from the event's primary color and lightened variants of it. The
	/// user's image replaces the left image only when its URL is not blank.
	/// </summary>
	protected StartNetworkingHeader ShowUserWithNetworking()
	{
		var user = AppSessionUtil.getEvnezaService().CurrentUser;
        var headerLayout2 = new StartNetworkingHeader(zalrarelEvent)
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			LeftCircleColor = _primaryColor,
			RightCircleColor = _primaryColor.Light(0.4),
			GhostColor = _primaryColor.Light(0.1),
			MiddleColor = _primaryColor,
			ShowTextStartNetworking = true
		};

		if (!string.IsNullOrWhiteSpace(user.Image_url))
		{
			headerLayout2.LeftImage.Source = user.Image_url;
		}

		headerLayout2.OnStartNetworkingClick = async () =>
		{
            // Uses the screen returned by App.PopTo when it is non-null, otherwise builds a new
            // one, and pushes it either way; the enrichment handler below follows the same
            // pattern.
            var oldScreen = await App.PopTo<StartNetworkingScreen>(true);

            if (oldScreen == null)
            {
                oldScreen = new StartNetworkingScreen(zalrarelEvent);
            }

            await App.PushAsync(oldScreen, true);
		};

		headerLayout2.LeftImageClicked += async (sender, e) =>
		{
			var oldScreen = await App.PopTo<EnrichmentScreen>(true);

            if (oldScreen == null)
            {
                oldScreen = new EnrichmentScreen(zalrarelEvent, EnrichmentCategory.PROFILE);
            }

            await App.PushAsync(oldScreen, true);
        };

		headerLayout2.OnSayHelloClick = async (EventParticipant p) =>
		{
			await App.PushAsync(new ChatDetail(p, zalrarelEvent), true);
		};

		return headerLayout2;
	}

	/// <summary>
	/// The keyboard's Completed event and the entry's SearchCompleted event both copy the text into
	/// Query and start a refresh without awaiting it. The row starts hidden and appears only when
	/// the state becomes SEARCH.
	/// </summary>
	private View CreateSearchArea()
	{
		searchTxt = new ZALRARELEntry
		{
			Placeholder = zalrarelEvent.GetLocalizedString("label.zoken"),
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			BackgroundColor = Colors.White,
			ReturnButtonType = ReturnButtonType.Search,
			BorderColor = Colors.White,
			TextColor = Colors.Black,
			StyleId = ButtonUtil.SEARCH_ENTRY
        };

		searchTxt.Completed += (object sender, EventArgs e) =>
		{
            ViewModel.Query = searchTxt.Text;
            ViewModel.RefreshCurrentView();
        };

        searchTxt.SearchCompleted += (object sender, EventArgs e) =>
		{
            ViewModel.Query = searchTxt.Text;
            ViewModel.RefreshCurrentView();
		};

        // Icon size is 20 for the first two platform arguments and 38 for the third.
        int searchIconWidth = PlatformHelper.OnPlatform(20,20, 38);

        var searchClearButton = new Image
        {
            Source = ImageSource.FromFile("clear_icon.png"),
            HeightRequest = searchIconWidth,
            WidthRequest = searchIconWidth,
            IsVisible = true,
            VerticalOptions = LayoutOptions.Center,
            TranslationY = 4
        };

        // Clearing calls Reset on the view model rather than only emptying Query, then refreshes
        // and drops focus so the keyboard closes.
        searchClearButton.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(() =>
            {
                ViewModel.Reset();
                ViewModel.RefreshCurrentView();
                searchTxt.Unfocus();
            })
        });

		searchTxtLayout = new StackLayout
		{
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.FillAndExpand,
			Orientation = StackOrientation.Horizontal,
			Spacing = 4,
            Padding = new Thickness(0, 0, 10, 0),
            HeightRequest = 50
		};


        searchTxtLayout.Children.Add(CreateSearchIcon());
        searchTxtLayout.Children.Add(searchTxt);
        searchTxtLayout.Children.Add(searchClearButton);
        searchTxtLayout.IsVisible = false;

        return searchTxtLayout;
	}

    /// <summary>
    /// The 400 ms wait lets the row become visible before the entry takes focus.
    /// </summary>
    private async Task ShowSearchBar()
    {
        searchTxtLayout.IsVisible = true;
        await Task.Delay(400);
        searchTxt.Focus();
    }

    /// <summary>
    /// Query is cleared before the row is hidden. Every platform branch runs the same three steps:
    /// the second one unfocuses before hiding, while the other two hide and clear the text first.
    /// </summary>
    private void HideSearchBar()
    {
        ViewModel.Query = string.Empty;

        PlatformHelper.OnPlatform(() =>
        {
            searchTxtLayout.IsVisible = false;
            searchTxt.Text = string.Empty;
            searchTxt.Unfocus();
        }, () =>
        {
            searchTxt.Unfocus();
            searchTxtLayout.IsVisible = false;
            searchTxt.Text = string.Empty;
        }, () =>
        {
            searchTxtLayout.IsVisible = false;
            searchTxt.Text = string.Empty;
            searchTxt.Unfocus();
        });
    }

    /// <summary>
    /// Builds a square glyph button sized to the navigation bar height; it serves both as the
    /// decoration inside the search row and as the base of the tab bar's search button.
    /// </summary>
    private ContentView CreateSearchIcon()
    {
        var container = new ContentView
        {
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = EventTab.MainNavigationBarSize,
            WidthRequest = EventTab.MainNavigationBarSize
        };

        var searchIcon = new Label
        {
            Text = "\uF002",
            FontFamily = Fonts.FontAwesome,
            FontSize = 24,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HeightRequest = EventTab.MainNavigationBarSize,
            WidthRequest = EventTab.MainNavigationBarSize,
            StyleId = ButtonUtil.SEARCH_ICON,
            TextColor = Colors.DarkGray,
            FontAutoScalingEnabled = false
        };

        container.Content = searchIcon;
        return container;
    }

    private ContentView CreateSearchButton()
    {
        var searchIcon = CreateSearchIcon();          // apply color binding
            
        // The binding resolves against the view model inherited from the page. SEARCH state gives
        // a secondary-colored background with a white glyph; any other state gives a transparent
        // background with a secondary-colored glyph.
        searchIcon.SetBinding(BackgroundColorProperty, new Binding(nameof(ViewModel.CurrentState), converter: new TypeValueConverter<ViewState, Color>(
            (ViewState obj) => obj == ViewState.SEARCH ? zalrarelEvent.SecondaryColor : Colors.Transparent
        )));

        (searchIcon.Content as Label).SetBinding(Label.TextColorProperty, new Binding(nameof(ViewModel.CurrentState), converter: new TypeValueConverter<ViewState, Color>(
            (ViewState obj) => obj == ViewState.SEARCH ? Colors.White : zalrarelEvent.SecondaryColor
        )));

        // apply gesture recogniser
        var tgrSearch = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () => 
            {
                await OpenSearch();
            })
        };

        searchIcon.GestureRecognizers.Add(tgrSearch);

        return searchIcon;
    }


    /// <summary>
    /// Shown only while HasFilter is true, and highlighted in FILTER state with the same color
    /// pairing as the search button. The filter screen receives this page's view model, so the
    /// choices made there act on this list.
    /// </summary>
    protected View CreateFilterButton()
    {
        var filterImage = new ColorizedImage
        {
            Source = "ic_filter.png",
            WidthRequest = 24,
            HeightRequest = 24,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Color = zalrarelEvent.PrimaryColor,
        };

        // apply size
        var container = new ContentView
        {
            Content = filterImage,
            HeightRequest = EventTab.MainNavigationBarSize,
            WidthRequest = EventTab.MainNavigationBarSize

        };

        // apply visibility
        container.SetBinding(ContentView.IsVisibleProperty, nameof(ViewModel.HasFilter));

        // apply color
        container.SetBinding(ContentView.BackgroundColorProperty, new Binding(nameof(ViewModel.CurrentState), converter: new TypeValueConverter<ViewState, Color>(
            (ViewState obj) => obj == ViewState.FILTER ? zalrarelEvent.SecondaryColor : Colors.Transparent
        )));
        // This binding overrides the PrimaryColor given in the initializer as soon as the binding
        // context supplies CurrentState.
        filterImage.SetBinding(ColorizedImage.ColorProperty, new Binding(nameof(ViewModel.CurrentState), converter: new TypeValueConverter<ViewState, Color>(
            (ViewState obj) => obj == ViewState.FILTER ? Colors.White : zalrarelEvent.SecondaryColor
        )));

        var tgr = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new ParticipantsFilterScreen(ViewModel, zalrarelEvent));
            })
        };
        container.GestureRecognizers.Add(tgr);

        return container;
    }

    /// <summary>
    /// Exposes the view model's HasFilter, read at call time.
    /// </summary>
    public bool HasFilter => ViewModel.HasFilter;

    /// <summary>
    /// Only changes the state; the search row then appears through ViewModel_PropertyChanged.
    /// </summary>
    public async Task OpenSearch()
    {
        await ViewModel.ChangeState(ViewState.SEARCH);
    }

    /// <summary>
    /// Starts from participants who are marked favorite and who favorited the current user back.
    /// Each one is checked one after another for chats and meetings with the current user, and is
    /// kept only when both lists are non-null and empty. Example: three mutual favorites, one of
    /// whom already has a chat, leaves two for ShowDoubleFavorite. When nobody remains, or the list
    /// of all participants is null, the normal header is shown.
    /// </summary>
    protected async void UpdateHeader()
    {
        var currentUser = AppSessionUtil.getEvnezaService().CurrentUser;
        var lstParticipants = ViewModel.AllParticipants?.Where(p => p.Is_favorite && p.Favorite_you);
        if (lstParticipants != null && lstParticipants.Any())
        {
            var filteredParticipants = new List<EventParticipant>();

            // The deferred Where query is copied once, so it is not re-evaluated between the
            // awaits.
            var localItems = lstParticipants.ToList();

            foreach (var item in localItems)
            {

                var chats = await AppSessionUtil.getEvnezaService().GetChatsBetween(zalrarelEvent.id, item.user_id, currentUser.Id);
                var meetings = await AppSessionUtil.getEvnezaService().GetMeetingsBetween(zalrarelEvent.id, item.user_id, currentUser.Id);
                if (chats?.Count == 0 && meetings?.Count == 0)
                    filteredParticipants.Add(item);
            }
            lstParticipants = filteredParticipants;
        }

        if (lstParticipants != null && lstParticipants.Any())
        {
            _startNetworkingHeader.ShowDoubleFavorite(lstParticipants.ToList());
        }
        else
        {
            _startNetworkingHeader.ShowNormalHeader();
        }
    }
}
