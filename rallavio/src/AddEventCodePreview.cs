/*
 * Shows a preview of an event or community found by code and lets the user join it. The
 * constructor checks the preview, picks the page title from its data type and then builds the UI
 * in InitializeScreen. The preview's error text is mapped to a message, and that message decides
 * whether the error frame or the submit button is shown. The button runs submit, which calls
 * AddEvent with the preview's code. It then opens participant disambiguation or loads the event
 * and opens its home, and trims the page under the new top from the stack. Exceptions are captured
 * into the base page's fields and handed to ProcessException.
 */
using rallavio.Models;
using rallavio.Util;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace rallavio
{
    public class AddEventCodePreview : ZALRARELContentPage
    {
        private StackLayout parentLayout;
        private ActivityIndicator indicator;
        private ScrollView scrollView;
        private readonly StackLayout navigationLayout;
        private readonly EventPreview _eventPreview;

        /// <summary>
        /// Throws ArgumentNullException for a null preview. The navigation bar is built before
        /// InitializeScreen because InitializeScreen puts navigationLayout into the page content,
        /// and it would still be null otherwise.
        /// </summary>
        public AddEventCodePreview(EventPreview eventPreview)
        {
            if (eventPreview == null) { throw new ArgumentNullException(nameof(eventPreview)); }
            _eventPreview = eventPreview;
            NavigationPage.SetHasNavigationBar(this, false);

            // Only COMMUNITY_TYPE gets the join-community title; every other data type gets the
            // join-event title.
            var s = eventPreview.summary.data_type == Event.COMMUNITY_TYPE ? "label.join-community-title" : "label.join-event-title";

            navigationLayout = NavigationUtil.HighLevelNavigationBar(Navigation, "home", false, null, MessageUtil.getValue(s));
            InitializeScreen();
        }

        /// <summary>
        /// Rebuilds every view and replaces the page Content and the parentLayout, indicator and
        /// scrollView fields, so a repeated call discards the earlier views.
        /// </summary>
        public void InitializeScreen()
        {
            // Starts hidden and stopped; submit turns it on around each service call and off again
            // on every outcome.
            indicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false,
                BackgroundColor = Colors.Blue,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            // The indicator is only a placeholder content here; it is replaced by parentLayout
            // further down, which holds the indicator in its own children.
            scrollView = new ScrollView
            {
                Content = indicator,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var logoLayout = HeaderUtil.setHeaderImageFromUri(_eventPreview.summary.logo_url);
            var text = _eventPreview.summary.name;

            var continueButton = ViewUtil.getOneImageButtonLayout(text, true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 8);

            var calendarImage = new ColorizedImage
            {
                HeightRequest = 45,
                Margin = 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = "calendar_icon.png",
                Color = Configuration.PAGE_BACKGROUND_COLOR
            };

            // Uses the current culture with day, abbreviated month and four-digit year,
            // uppercased.
            var L1_left = new Label
            {
                Text = _eventPreview.summary.start.ToString("d MMM yyyy").ToUpper(),
                FontSize = AppUtil.FontSize16,
                TextColor = AppUtil.COLOR_TEXT,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Invariant culture, so the weekday name does not follow the app language; hh is a
            // 12-hour clock and the format has no AM/PM part.
            var L1_R = new Label
            {
                Text = _eventPreview.summary.start.ToString("dddd hh:mm", CultureInfo.InvariantCulture).ToUpper(),
                FontSize = AppUtil.FontSize15,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            var right = new StackLayout { Orientation = StackOrientation.Vertical };

            right.Children.Add(L1_left);
            right.Children.Add(L1_R);

            right.VerticalOptions = LayoutOptions.Center;
            right.Padding = AppUtil.RIGHT_MARGIN_1;

            var l1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            l1.Children.Add(calendarImage);
            l1.Children.Add(right);

            // The date row shows only for EVENT_TYPE previews, so communities and any other type
            // hide it.
            l1.IsVisible = _eventPreview.summary.data_type == Event.EVENT_TYPE;

            // An empty error stays empty. Two known server texts map to localized messages, with
            // "status_404" and "code does not exist" sharing one. Any other text is shown as it
            // came.
            string error = "";
            if (!string.IsNullOrEmpty(_eventPreview.error))
            {
                if (_eventPreview.error == "code already used")
                {
                    error = MessageUtil.getValue("error.event-code-used");
                }
                else if (_eventPreview.error == "status_404" || _eventPreview.error == "code does not exist")
                {
                    error = MessageUtil.getValue("error.not.valid.event.code");
                }
                else
                {
                    error = _eventPreview.error;
                }
            }

            // Visible only when a mapped error exists; nextButton uses the opposite test, so
            // exactly one of the two is shown.
            var errorFrame = new Frame
            {
                BackgroundColor = Color.FromArgb("ffccbb"),
                Padding = 10,
                Margin = new Thickness(10d, 0d, 10d, 0d),
                Content = new Label
                {
                    Text = error,
                    TextColor = Color.FromArgb(""),
                    FontSize = AppUtil.FontSizeDefault
                },
                IsVisible = !string.IsNullOrEmpty(error)
            };

            var nextButton = new ZALRARELButton()
            {
                CornerRadius = 5,
                Text = MessageUtil.getValue("label.go.eventcode"),
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                BorderColor = Configuration.PRIMARY_APP_COLOR,
                TextColor = Colors.White,
                Margin = new Thickness(AppUtil.RIGHT_MARGIN_1),
                Command = new DebounceCommand(async () => await submit()),
                IsVisible = string.IsNullOrEmpty(error)
            };

            // The order of Children sets the vertical order on screen, which places the indicator
            // between the error frame and the submit button.
            parentLayout = new StackLayout()
            {
                Spacing = 10,
                Padding = new Thickness(0),
                VerticalOptions = LayoutOptions.Fill,
                Children = { logoLayout, continueButton, l1, errorFrame, indicator, nextButton }
            };
            scrollView.Content = parentLayout;

            Content = new ParentStackLayout()
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = AppUtil.SPACE_UNIT / 2,
                Children = { navigationLayout, scrollView }
            };
        }

        /// <summary>
        /// Returns true on every path, so callers cannot tell success from failure by the result.
        /// The captured exception fields are cleared first so that ProcessException sees only this
        /// attempt's errors.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> submit()
        {
            var service = AppSessionUtil.getEvnezaService();
            CapturedNormalException = null;
            CapturedWebException = null;
            try
            {
                indicator.IsRunning = true;
                indicator.IsVisible = true;
                EventAddedResponse result = await service.AddEvent(_eventPreview.code);
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                if (result != null)
                {
                    // A participant with an exact match or at least one fuzzy match needs the user
                    // to pick a participant before joining; otherwise the event is opened
                    // directly.
                    if (result.participant != null && (result.participant.exact_match != null || result.participant.fuzzy_matches.Count > 0))
                    {
                        await Navigation.PushAsync(new ParticipantDisambiguation(result));
                        // After the push, the page just below the new top is removed when the
                        // stack holds more than two pages. For example, with 4 pages, index 2 is
                        // removed and Back skips it.
                        var stackLength = App.Navigation.Navigation.NavigationStack.Count;
                        if (stackLength > 2)
                        {
                            App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[stackLength - 2]);
                        }
                    }
                    else
                    {
                        indicator.IsRunning = true;
                        indicator.IsVisible = true;
                        // The indicator is shown again while the joined event is loaded by its id.
                        var Event = await service.GetUserEventAsync(result.Event_id);
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                        await EventHome.GoToEventHome(Event);
                        var stackLength = App.Navigation.Navigation.NavigationStack.Count;
                        if (stackLength > 2)
                        {
                            App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[stackLength - 2]);
                        }
                    }
                }
                else
                {
                    // A null result is reported as an invalid event code, the same message used
                    // for a 404 preview error.
                    await DisplayAlert("Error", MessageUtil.getValue("error.not.valid.event.code"), "OK");
                }
            }
            catch (System.Net.WebException wex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception e)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
            }
            // Runs after every attempt, including success. The captured fields are null unless one
            // of the catch blocks filled them.
            await ProcessException();
            return true;
        }
    }
}
