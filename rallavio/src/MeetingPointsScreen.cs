/*
 * Shows an event's meeting points: the page opens on a spinner, fetches the points for the event's
 * id in the background, then swaps in a scrollable list under a custom navigation bar. The
 * constructor builds the navigation bar once and starts the load. The load method hands its result
 * to getPageContent, which builds one block per meeting point with getMeetingListLayout. On a
 * network failure or any other failure the page shows a localized alert and pops itself; only the
 * other failures are also logged.
 */
using rallavio;
using rallavio.Util;
using System.Net;



namespace rallavio
{
    public class MeetingPointsScreen : ZALRARELContentPage
    {
        /// <summary>
        /// Spinner shown as the whole page content until the meeting points have loaded.
        /// </summary>
        private ActivityIndicator indicator;
        private Event zalrarelEvent;

        private Layout navigationLayout;
        private Color primaryColor;
        public MeetingPointsScreen(Event _event)
        {
            indicator = new ActivityIndicator();
            zalrarelEvent = _event;
            // Parsed once and reused for the navigation bar and for the divider line under every
            // meeting point name.
            primaryColor = ViewUtil.parseColor(_event.settings.primary_color);
            

            ColorizedImage imageMap = new ColorizedImage
            {
                Color = Colors.White,
                HeightRequest = 21,
                WidthRequest = 25,
                HorizontalOptions = LayoutOptions.Center,
                Source = "Plattegrond_icon.png",
                StyleId = ButtonUtil.MAP_ICON
                
            };
            TapGestureRecognizer tapMap = new TapGestureRecognizer();
            // Tapping the map icon pushes the event map screen for this same event.
            tapMap.Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new EventMapScreen(zalrarelEvent));
            });

            ContentView map = new ContentView
            {
                HeightRequest = EventTab.MainNavigationBarSize,
                WidthRequest = EventTab.MainNavigationBarSize,
                Content = imageMap
            };
            // The map button is hidden, not left out, so the navigation bar gets the same
            // arguments whether or not the event has a map.
            map.IsVisible = zalrarelEvent.has_map;
            map.GestureRecognizers.Add(tapMap);
            NavigationPage.SetHasNavigationBar(this, false);
            // Built here and kept in a field because getPageContent places it at the top of the
            // final content after loading.
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor, 
                                                        zalrarelEvent.GetLocalizedString("label.metting"), map, null, null, null);
            ViewUtil.ShowIndicator(indicator);
            // Placeholder content; getPageContent replaces it once data arrives, and on failure
            // the page is popped instead.
            Content = indicator;
            // OnAppearingScreen is async void, so the constructor returns at the first await and
            // the list fills in later.
            OnAppearingScreen();
        }
       

        /// <summary>
        /// Builds one meeting point block: the bold name, then a 1-unit-high label tinted with the
        /// primary color as a divider, then an optional picture.
        /// </summary>
        public StackLayout getMeetingListLayout(MeetingPointsModel meeting)
        {
            Label nameLabel = new Label
            {
                Text = meeting.name,
                TextColor = Color.FromRgb(69, 68, 68),
                FontSize = AppUtil.FontSize14,
                FontAttributes = FontAttributes.Bold
            };
            StackLayout line1Layout = new StackLayout()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = {                    
                    nameLabel
                },                
            };

            StackLayout titleLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0, 16, 0, 0),
                Spacing = 4,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Children = {
                    line1Layout,
                    new Label
                    {
                        HeightRequest = 1,
                        BackgroundColor = primaryColor,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    }
                }
            };

            // Same object as titleLayout, so the picture is appended below the divider inside the
            // same vertical stack.
            StackLayout innerPanel = titleLayout;
            
            if (!String.IsNullOrEmpty(meeting.image_url)) {
                Image image = new Image()
                {
                    HeightRequest = 150,
                    HorizontalOptions = LayoutOptions.Start
                
                };
                // new Uri throws on a string that is not an absolute URI; that exception reaches
                // the general catch in OnAppearingScreen and shows the unknown-error alert.
                image.Source = ImageSource.FromUri(new Uri(meeting.image_url));

                StackLayout picture = new StackLayout()
                {
                    WidthRequest = 300,
                    Padding = new Thickness(0, 0, 0, 0),
                    Children = {
                        image                
                    }
                };
                innerPanel.Children.Add(picture);
            }

            return innerPanel;
        }
        
        /// <summary>
        /// Replaces the spinner with the final page: the optional description, then one block per
        /// result item, all inside a scroll view under the navigation bar.
        /// </summary>
        private void getPageContent(MeetingPointsResult meetingPointsResult)
        {
            StackLayout virtualStack = new StackLayout();
            // An empty Result leaves virtualStack empty, so only the description, if any, is
            // shown.
            foreach (var item in meetingPointsResult.Result)
            {
                StackLayout meetingLayout = getMeetingListLayout(item);

                virtualStack.Children.Add(meetingLayout);
            }
            StackLayout mainLayout = new StackLayout()
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(15, 5, 10, 0),
            };

            // The description label is added only when the event has text for it, so no empty gap
            // appears above the list.
            if (!String.IsNullOrEmpty(zalrarelEvent.meetingpoints_description))
            {
                Label descriptionLabel = new Label()
                {
                    FontSize = AppUtil.HEADER_FONT_SIZE,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT,
                    Text = zalrarelEvent.meetingpoints_description                    
                };
                mainLayout.Children.Add(descriptionLabel);
            }

            mainLayout.Children.Add(virtualStack);

            ScrollView scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = mainLayout
            };

            // Assigning Content here removes the spinner that the constructor set.
            Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children =
                    {
                        navigationLayout,
                        scrollView
                    }
            };
            scrollView.IsClippedToBounds = true;            
        }
        /// <summary>
        /// Runs once, from the constructor, and is not tied to the page appearing again.
        /// </summary>
        protected async void OnAppearingScreen()
        {
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            try
            {
                // getPageContent runs inside the same try, so a failure while building views also
                // gets the alert and pop.
                var result = await evnezaService.GetEventMeetingPointAsync(zalrarelEvent.id);

                getPageContent(result);
            }
            catch (WebException)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.networkerror"), zalrarelEvent.GetLocalizedString("label.ok"));
                // Network failures close the screen without logging.
                await App.PopAsync(true);
            }
            catch (Exception ex)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"), zalrarelEvent.GetLocalizedString("label.ok"));
                // The page is popped before the error is logged, so logging does not delay leaving
                // the screen.
                await App.PopAsync(true);
                Dictionary<string, string> parameters = new Dictionary<string, string>
                                        { { "where", GetType().Name } };
                App.ErrorTracker.LogException(ex, true, parameters);

            }
        }
    }
}
