/*
 * Shows the details page for an event or community. The constructor sets the event as binding
 * context and builds a navigation header above a scroll view that at first holds only a running
 * activity indicator. The real content is built later, when AfterPush calls getPageContent, which
 * replaces that placeholder. That content is a header image, a leave button, the formatted
 * description, an optional location block, conditional action buttons and a sponsor slider. The
 * leave button asks for confirmation, unregisters through the service and passes any captured
 * exception to the inherited ProcessException.
 */
using CommunityToolkit.Maui.Views;
using rallavio.Helpers;
using rallavio.Util;
using rallavio.Views.Components;
using Sentry;
using System.Net;
using System.Runtime.ExceptionServices;
using Application = Microsoft.Maui.Controls.Application;

namespace rallavio;

public class EventInfo : ZALRARELContentPage
{
    /// <summary>
    /// Assigned once in the constructor, and every later member dereferences it with the
    /// null-forgiving operator on that basis.
    /// </summary>
    private Event? zalrarelEvent;
    private Layout? navigationLayout;
    /// <summary>
    /// Used both as the loading placeholder in the scroll view and as the busy marker toggled by
    /// the leave action.
    /// </summary>
    private ActivityIndicator indicator;
    private ScrollView scrollView;
    /// <summary>
    /// Stays null until getPageContent builds the description and location section.
    /// </summary>
    private StackLayout? labelLayout;
    private Color primaryColor;

    public EventInfo(Event Event)
    {
        indicator = new ActivityIndicator
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Center
        };
        zalrarelEvent = Event;
        // Bindings by name further down, such as "SecondaryColor" and "can_leave", resolve against
        // this event once their views join the page's visual tree.
        BindingContext = zalrarelEvent;

        primaryColor = zalrarelEvent.settings.primary_color!.parseColor();

        NavigationPage.SetHasNavigationBar(this, false);
        // The header title key depends on IsEvent: "label.event.info" for events and
        // "label.community.info" otherwise.
        navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, zalrarelEvent.GetLocalizedString(zalrarelEvent.IsEvent ? "label.event.info" : "label.community.info"));

        ViewUtil.ShowIndicator(indicator);

        // The ContentView wrapping the indicator is only a placeholder, and getPageContent swaps
        // the whole scroll view content out for the built page.
        scrollView = new ScrollView()
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            Content = new ContentView { Content = indicator }
        };

        Content = new ParentStackLayout
        {
            Spacing = 5,
            VerticalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children = {
                navigationLayout,
                scrollView
            }
        };
    }

    private ActionButton CreateLeaveButton()
    {
        EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

        // zalrarelEvent is set in the constructor before this runs, which justifies the null-forgiving
        // operator.
        ActionButton leaveButton = new ActionButton(zalrarelEvent!)
        {
            Text = zalrarelEvent!.GetLocalizedString("label.leave-event")
        };
        // Both colours are bound rather than set, so they follow the event's SecondaryColor
        // through the binding context.
        leaveButton.SetBinding(VisualElement.BackgroundColorProperty, new Binding("SecondaryColor"));
        leaveButton.SetBinding(Button.BorderColorProperty, new Binding("SecondaryColor"));

        leaveButton.Command = new DebounceCommand(async () =>
        {
            // Both capture slots are cleared before each attempt, so the ProcessException call
            // below sees only errors raised by this attempt.
            CapturedNormalException = null;
            CapturedWebException = null;
            // If the user cancels, nothing further runs, not even ProcessException.
            if (await this.DisplayAlert(zalrarelEvent.GetLocalizedString("label.leave-event"), zalrarelEvent.GetLocalizedString("label.leave-event-confirm"), zalrarelEvent.GetLocalizedString("label.yes"), zalrarelEvent.GetLocalizedString("label.cancel")))
            {
                try
                {
                    this.indicator.IsRunning = true;
                    this.indicator.IsVisible = true;
                    EventUnregisteredResponse unregisteredResponse = await evnezaService.UnregisterEvent(zalrarelEvent);

                    this.indicator.IsRunning = false;
                    this.indicator.IsVisible = false;

                    // A null response only produces a generic error alert, and a non-null response
                    // gets no message here.
                    if (unregisteredResponse == null)
                    {
                        await DisplayAlert("Error", zalrarelEvent.GetLocalizedString("message.unknownerror"), "OK");
                    }
                }
                catch (WebException webexception)
                {
                    // The catch blocks hide the indicator themselves because the throw skips the
                    // hiding lines in the try block.
                    this.indicator.IsRunning = false;
                    this.indicator.IsVisible = false;
                    // Web errors and other errors are stored in separate slots so ProcessException
                    // can handle them differently.
                    CapturedWebException = ExceptionDispatchInfo.Capture(webexception);
                }
                catch (Exception exception)
                {
                    this.indicator.IsRunning = false;
                    this.indicator.IsVisible = false;
                    CapturedNormalException = ExceptionDispatchInfo.Capture(exception);
                }

                // This runs after every confirmed attempt, whether it succeeded or failed. It asks
                // the base page not to end the session but to exit once retries run out.
                await ProcessException(finishSessionOnError: false, exitOnMaxRetries: true);
            }
        });

        // The button shows or hides with the event's can_leave value.
        leaveButton.SetBinding(VisualElement.IsVisibleProperty, "can_leave");

        return leaveButton;
    }

    /// <summary>
    /// Builds the whole page and replaces the scroll view's content. The event's description,
    /// settings.url used by the website action and sponsors are dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private void getPageContent()
    {
        Layout headerImageLayout = HeaderUtil.setHeaderImageFromUri(zalrarelEvent!.logo_url);

        Label horizontalLayoutTitleLabel = LabelUtil.createLabel("20", Font.SystemFontOfSize(AppUtil.FontSizeLabel), Configuration.CONTENT_BACKGROUND_COLOR, Colors.Transparent);

        this.labelLayout = new StackLayout
        {
            BackgroundColor = Configuration.WEBVIEW_CONTENT_BACKGROUND_COLOR,
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_1, AppUtil.SPACE_UNIT),
            Spacing = 3
        };

        // The description HTML becomes a list of views, which are appended in the order returned.
        List<View>? visualElements = zalrarelEvent.settings.description!.FormatHTMLString(this.zalrarelEvent);
        foreach (View label in visualElements) this.labelLayout.Children.Add(label);

        // Column 0 is sized to the icon and column 1 takes the remaining width, with three auto
        // rows for the name, address and city.
        Grid locationGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
            ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
            RowSpacing = 0,
            Margin = new Thickness(15, 10, 0, 20)
        };

        var icon = new Image
        {
            HeightRequest = 15,
            VerticalOptions = LayoutOptions.Center,
            Source = "globe.png",
            Margin = new Thickness(0, 0, 10, 0)
        };

        var locationTitle = new Label()
        {
            Text = zalrarelEvent.location_name?.ToUpper(),
            TextColor = Colors.Black,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };

        var locationAddress = new Label()
        {
            TextColor = Colors.Gray,
            Opacity = 1,
            FontSize = 13,
            Text = zalrarelEvent.location_address
        };

        // Blank address or city labels are hidden, so a missing part leaves no empty gap in the
        // grid.
        if (String.IsNullOrWhiteSpace(locationAddress.Text))
            locationAddress.IsVisible = false;

        var locationCity = new Label()
        {
            TextColor = Colors.Gray,
            Opacity = 1,
            FontSize = 13,
            Text = zalrarelEvent.location_city
        };

        if (String.IsNullOrWhiteSpace(locationCity.Text))
            locationCity.IsVisible = false;


        // The block appears if any of the three parts has text. For example, an empty name,
        // address "X" and a blank city show the grid with only the address row visible. The name
        // is tested with IsNullOrEmpty, so a whitespace-only name also shows the grid.
        if (locationAddress.IsVisible || locationCity.IsVisible || !String.IsNullOrEmpty(zalrarelEvent.location_name))
        {
            locationGrid.Add(icon, 0, 0);
            locationGrid.Add(locationTitle, 1, 0);
            locationGrid.Add(locationAddress, 1, 1);
            locationGrid.Add(locationCity, 1, 2);
            // The icon spans all three rows and is centred vertically beside the text.
            locationGrid.SetRowSpan(icon, 3);

            this.labelLayout.Children.Add(locationGrid);
        }

        ButtonLayout websiteButton = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.Website"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent);
        var gesture = new TapGestureRecognizer();
        // If navigating to the website fails, the user gets a warning and the exception is logged
        // with tags naming this page type and the URL.
        gesture.Command = new DebounceCommand(async () =>
        {
            try {
                await LinkManager.Instance.NavigateToLink(zalrarelEvent, zalrarelEvent.settings.url!, zalrarelEvent.PrimaryColor);
            } catch(Exception ex) {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.warning"), zalrarelEvent.GetLocalizedString("msg.invalid.web.url"), "OK");
                Dictionary<String, String> tags = new Dictionary<String, String>
                {
                    { "where", this.GetType().Name },
                    { "url", zalrarelEvent.settings.url! },
                };
                App.ErrorTracker.LogException(ex, true, tags!);

            }
        });
        websiteButton.GestureRecognizers.Add(gesture);

        ButtonLayout mapButton = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.map"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent);
        var gestureMap = new TapGestureRecognizer();
        gestureMap.Command = new DebounceCommand(async () =>
        {
            // The map, meetings and ratings screens are pushed on this page's navigation stack,
            // each built from the same event.
            await this.Navigation.PushAsync(new EventMapScreen(zalrarelEvent, false, null));
        });
        mapButton.GestureRecognizers.Add(gestureMap);

        ButtonLayout meetingsButton = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.metting"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent);
        var gestureMeetings = new TapGestureRecognizer();
        gestureMeetings.Command = new DebounceCommand(async () =>
        {
            await this.Navigation.PushAsync(new MeetingPointsScreen(zalrarelEvent));
        });
        meetingsButton.GestureRecognizers.Add(gestureMeetings);

        ButtonLayout ratingsButton = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.ratings"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent);
        var gestureRatings = new TapGestureRecognizer();
        gestureRatings.Command = new DebounceCommand(async () =>
        {
            await this.Navigation.PushAsync(new RatingsScreen(zalrarelEvent, false));
        });
        ratingsButton.GestureRecognizers.Add(gestureRatings);

        // Placed at the end of the stack so the spacer added later can push it to the bottom.
        SponsorSliderLayout sponsorSliderLayout = ViewUtil.GetSponsorSliderLayout(zalrarelEvent.sponsors!, zalrarelEvent, context: "event-info");
        sponsorSliderLayout.VerticalOptions = LayoutOptions.End;

        sponsorSliderLayout.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

        var leaveButtonLayout = new ContentView
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_2, AppUtil.SPACE_UNIT / 2),
            Content = this.CreateLeaveButton()
        };
        // The wrapper is also bound to can_leave, so its padding disappears together with the
        // button.
        leaveButtonLayout.SetBinding(VisualElement.IsVisibleProperty, "can_leave");

        StackLayout stackLayout = new StackLayout()
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = {
                headerImageLayout,
                leaveButtonLayout,
                new BoxView { HeightRequest = AppUtil.SPACE_UNIT / 2 },
                this.labelLayout,
            },
            Spacing = 0
        };

        // The stack is assigned before the conditional buttons are added, and later additions
        // still appear because this same instance is now the scroll content.
        this.scrollView.Content = stackLayout;


        // The optional buttons come in a fixed order of meetings, website and ratings, each
        // followed by a one-unit BoxView separator.
        if (!zalrarelEvent.settings.disable_meetings) {
            stackLayout.Children.Add(meetingsButton);
            stackLayout.Children.Add(new BoxView { HeightRequest = 1 });
        }

        if (!String.IsNullOrWhiteSpace(zalrarelEvent.settings.url))
        {
            stackLayout.Children.Add(websiteButton);
            stackLayout.Children.Add(new BoxView { HeightRequest = 1 });
        }

        if (zalrarelEvent.rate_enabled)
        {
            // Ratings appear only when rating is enabled and either voting is open or results are
            // visible.
            if (zalrarelEvent.is_rate_open || zalrarelEvent.rate_results_visible)
            {
                stackLayout.Children.Add(ratingsButton);
                stackLayout.Children.Add(new BoxView { HeightRequest = 1 });
            }
        }

        // This expanding spacer takes up any leftover height, keeping the sponsor slider at the
        // bottom when the content is short.
        stackLayout.Children.Add(new BoxView
        {
            VerticalOptions = LayoutOptions.FillAndExpand
        });

        stackLayout.Children.Add(sponsorSliderLayout);

        scrollView.IsClippedToBounds = true;
        sponsorSliderLayout.Slider!.SetScreenStatus(true);
    }

    /// <summary>
    /// Content is built synchronously on each call, and until then the page shows only the
    /// indicator placeholder from the constructor.
    /// </summary>
    public override Task<bool> AfterPush()
    {
        getPageContent();
        return Task.FromResult(true);
    }
}
