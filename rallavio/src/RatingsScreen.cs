/*
 * Lists an event's rateable program items, each with an inline rating row, either for the user's
 * own ratings or, in totals mode, showing each item's rounded average as a read-only row.
 * RatingsScreen builds the page with an empty RatingList and a rating callback. After the push it
 * loads the event program with retries, keeps the rate_enabled items, sorts them and sets them as
 * the list source. Each RatingCell passes taps on its row to that callback together with its bound
 * item, and on every rebind decides whether the row accepts input. Selecting a row opens
 * RatingDetailScreen. In own mode with results visible, a button opens a second RatingsScreen in
 * totals mode.
 */
using rallavio.Util;
using System.Net;
using System.Runtime.ExceptionServices;

namespace rallavio
{
    /// <summary>
    /// Event and Totals are public fields set by the list's item template right after construction.
    /// OnBindingContextChanged reads both of them, so they must be set before any item is bound.
    /// </summary>
    public class RatingCell : ViewCell
    {
        public Event Event;
        public bool Totals;
        RateLayout rateLayout;

        public RatingCell(Color primaryColor, Func<int, EventSchedule, Task<bool>> ratingFunc)
        {
            var nameLabel = new Label
            {
                FontSize = AppUtil.FontSizeName,
                FontAttributes = FontAttributes.Bold
            };
            // Binds to the name and rate_question properties of the EventSchedule set as this
            // cell's binding context.
            nameLabel.SetBinding(Label.TextProperty, "name");
            nameLabel.TextColor = AppUtil.COLOR_TEXT;
            nameLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            var questionLabel = new Label
            {
                FontSize = AppUtil.FontSizeName,
            };
            questionLabel.SetBinding(Label.TextProperty, "rate_question");
            questionLabel.TextColor = AppUtil.COLOR_TEXT;

            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(3, 3, 3, 3),
                Spacing = 3,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Children = { nameLabel, questionLabel }
            };

            var innerLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            innerLayout.Children.Add(headerLayout);
            rateLayout = new RateLayout(5, 30, false)
            {
                Spacing = 0,
                PrimaryColor = primaryColor,
                HorizontalOptions = LayoutOptions.End,
                OnRateFuncAsync = async (rating) =>
                {
                    // Reads BindingContext at tap time, so a reused cell rates whichever item it
                    // currently shows.
                    var programItem = (EventSchedule)BindingContext;
                    return await ratingFunc(rating, programItem);
                }
            };
            innerLayout.Children.Add(rateLayout);

            var bottomLineLabel = new Label()
            {
                Text = "",
                BackgroundColor = primaryColor,
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.End
            };

            var layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0),
                Spacing = 2,
                Children = { innerLayout, bottomLineLabel }
            };

            View = layout;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var programItem = (EventSchedule)BindingContext;
            if (programItem == null)
            {
                return;
            }
            // Unlike the detail screen, a null is_selectable does not equal false here, so such an
            // item also needs is_selected to be true before it can be rated.
            var enabled = programItem.rate_enabled && 
                (programItem.is_selectable == false || programItem.is_selected == true)
                && Event.is_rate_open;
            // In totals mode the row never takes input, but it stays fully opaque and its cell
            // stays white, even for items whose rating is closed.
            rateLayout.IsEnabled = enabled && !Totals;
            rateLayout.Opacity = enabled || Totals ? 1 : 0.5;
            // Totals mode shows the average with banker's rounding (4.5 shows 4, 4.6 shows 5). Own
            // mode shows rate_mine.
            rateLayout.DisplayRating(Totals ? (int)Math.Round(programItem.rate_average) : programItem.rate_mine);
            View.BackgroundColor = enabled || Totals ? Colors.White : AppUtil.COLOR_BACKGROUND_READ;
        }
    }

    /// <summary>
    /// Every cell made by the template shares the same color, callback, event and totals flag.
    /// HasUnevenRows lets a row grow to fit a long name or question.
    /// </summary>
    public class RatingList : ListView
    {
        public RatingList(System.Collections.IEnumerable entries,
           Event _event,
           Func<int, EventSchedule, Task<bool>> rateFunc,
           bool totals = false)
        {
            var primaryColor = ViewUtil.parseColor(_event.settings.primary_color);

            this.SeparatorVisibility = SeparatorVisibility.None;
            ItemsSource = entries;
            HasUnevenRows = true;
            ItemTemplate = new DataTemplate(() =>
            {
                return new RatingCell(primaryColor, rateFunc) { Event = _event, Totals = totals };
            });

        }
    }
    public class RatingsScreen : ZALRARELContentPage
    {
        private Event zalrarelEvent;
        RatingList ratingList;
        ActivityIndicator indicator;
        Layout navigationLayout;
        Color primaryColor;
        EventScheduleResult all;
        IList<EventSchedule> programItems;
        bool totals;

        public RatingsScreen(Event _event, bool totals = false)
        {
            this.totals = totals;
            primaryColor = ViewUtil.parseColor(_event.settings.primary_color);
            NavigationPage.SetHasNavigationBar(this, false);

            indicator = new ActivityIndicator();
            zalrarelEvent = _event;
            ViewUtil.ShowIndicator(indicator);

            navigationLayout = new NavigationUtil().Navigate(barColor: primaryColor);

            var headLayout = ViewUtil.getDoubleLabelHeader(
                zalrarelEvent.GetLocalizedString(totals ? "label.total-ratings" : "label.ratings"),
                _event.name,
                AppUtil.COLOR_TEXT,
                primaryColor,
                5
                );

            // Same flow as the callback on the detail screen: an unchanged rating returns true
            // without a call, and a failure is stored, passed to ProcessException and reported as
            // false. The service is fetched again on each rating.
            Func<int, EventSchedule, Task<bool>> ratingFunc = async (rating, programItem) =>
            {
                bool status = false;
                var networkService = AppSessionUtil.getEvnezaService();

                if (rating == programItem.rate_mine)
                {
                    return true;
                }
                try
                {
                    status = await networkService.RateProgram(rating, programItem);
                }
                catch (WebException e)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                }
                await ProcessException(debuginfo: false, doNotShowRetry: true);
                return status;
            };
            // Starts empty; OnAppearingScreen fills the real items in later.
            ratingList = new RatingList(new List<EventSchedule>(), _event, ratingFunc, totals: totals);
            ratingList.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem != null)
                {
                    var programItem = (EventSchedule)e.SelectedItem;
                    ((ListView)sender).SelectedItem = null;
                    // The all field is read at tap time, so it holds the loaded program once
                    // loading has finished, and null before that.
                    await App.PushAsync(new RatingDetailScreen(_event, programItem, all, true), true);
                }
            };
            var screen = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children = {
                        navigationLayout,
                        headLayout,
                        indicator,
                        ratingList
                }
            };
            Content = screen;
            // The totals button is added only in own-ratings mode, so the totals screen it opens
            // never shows a further button.
            if (!totals)
            {
                if (_event.rate_results_visible)
                {
                    var totalRatingsButton = ViewUtil.getOneImageButtonLayout(zalrarelEvent.GetLocalizedString("label.total-ratings"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, primaryColor, 7, true);
                    var tapper = new TapGestureRecognizer();
                    tapper.Command = new DebounceCommand(async () =>
                    {
                        await Navigation.PushAsync(new RatingsScreen(_event, true));
                    });
                    totalRatingsButton.GestureRecognizers.Add(tapper);
                    screen.Children.Add(totalRatingsButton);
                }
           }
        }
        /// <summary>
        /// Starts loading without awaiting it, because OnAppearingScreen is async void. The page
        /// reports success at once and the list fills in later.
        /// </summary>
        public override Task<bool> AfterPush()
        {
            OnAppearingScreen();
            return Task.FromResult(true);
        }
        /// <summary>
        /// Returns without reloading, so the list keeps the values it already has when the user
        /// comes back to it.
        /// </summary>
        public override Task<bool> AfterReappear()
        {
            return Task.FromResult(true);
        }

        protected async void OnAppearingScreen()
        {
            // The last failure still waits before the loop ends, so five failures take 1+2+3+4+5 =
            // 15 seconds in delays.
            var retries = 0;

            // Thrown exceptions and responses with no result count as retries, with a growing
            // wait of 1 s, 2 s and so on up to 5 s.
            while (retries < 5)
            {
                try
                {
                    var programItemsResponse = await AppSessionUtil.getEvnezaService().GetEventProgramAsync(zalrarelEvent, false);
                    if (programItemsResponse.Response != null)
                    {
                        this.programItems = programItemsResponse.Response.Result;
                        this.all = programItemsResponse.Response;
                        break;
                    }
                    retries += 1;
                    await Task.Delay(retries * 1000);
                }
                catch (Exception)
                {
                    retries += 1;
                    await Task.Delay(retries * 1000);
                }
            }
            // The indicator is hidden whether loading succeeded or not.
            indicator.IsVisible = false;
            // programItems is set only on a successful response, so after five failures the page
            // closes itself.
            if (programItems == null)
            {
                await App.PopAsync(true);
                return;
            }
            IOrderedEnumerable<EventSchedule> sortedList = null;
            if (totals)
            {
                // Totals mode puts the highest average first, breaks ties by more votes, and then
                // by start time, order and name. For example, two items averaging 4.0 with 12 and
                // 7 votes appear in that order.
                sortedList = from n in programItems.Where(n => n.rate_enabled)
                             orderby n.rate_average descending,
                                 n.rate_count descending,
                                 n.start,
                                 n.order,
                                 n.name
                             select n;
            }
            else
            {
                // Own mode lists rate_enabled items in schedule order: by start time, then order,
                // then name.
                sortedList = from n in programItems.Where(n => n.rate_enabled)
                             orderby n.start, n.order, n.name
                             select n;

            }
            // The sorted query is deferred, so it runs when the list enumerates its source.
            ratingList.ItemsSource = sortedList;
        }
    }
}
