/*
 * Shows one program item's title, place and time, and when ratings are enabled lets the user rate
 * it and possibly see the overall average and vote count. The constructor lays out only a
 * navigation bar, a scroll view holding a busy indicator, and an empty bottom area. AfterPush then
 * reloads the item from the schedule service, builds all content in a fresh stack and swaps that
 * stack into the scroll view in place of the indicator. A rating change goes through the session's
 * service. Any failure is stored in the page's captured exception fields and handed to
 * ProcessException.
 */
using rallavio.data.service;
using rallavio.Util;
using rallavio.Views.NewScheduleList;
using System.Net;
using System.Runtime.ExceptionServices;

namespace rallavio
{
    public class RatingDetailScreen : ZALRARELContentPage
    {
        private StackLayout backgroundLayout;
        private StackLayout navigationLayout;
        private StackLayout bottomArea;
        private View titleLayout;
        private ScrollView verticalScrollView;
        ActivityIndicator indicator;
        private Event zalrarelEvent;
        EventSchedule programItem;
        Color primaryColor;
        public static bool istouched = false;
        private bool showDetailClick;

        /// <summary>
        /// Sets up only the page frame; nothing here reads rating or time data, because programItem
        /// is replaced in AfterPush before any of it is shown.
        /// </summary>
        public RatingDetailScreen(Event currentEvent, EventSchedule schedule, EventScheduleResult all, bool showDetailClick = false)
        {
            this.zalrarelEvent = currentEvent;
            programItem = schedule;
            primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
            this.showDetailClick = showDetailClick;

            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate();

            // overall scroll view

            verticalScrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = ScrollOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // The indicator stays as the scroll view's content until the end of AfterPush, when
            // backgroundLayout replaces it.
            verticalScrollView.Content = indicator;
            bottomArea = new StackLayout { VerticalOptions = LayoutOptions.End, Spacing = 5, Padding = new Thickness(0, 1, 0, 4) };
            Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children = {
                    navigationLayout,
                    verticalScrollView,
                    bottomArea
                }
            };
        }

        public override async Task<bool> AfterPush()
        {
            // Reloads the item by its id so that the rating fields shown below come from the
            // service rather than from the object that was passed in. The [0] index expects at
            // least one match; with an empty result it throws before any content is built.
            var afterPushTask = await EventScheduleService.Instance.GetSchedulesByPK(programItem.id);
            programItem = new EventSchedule(afterPushTask[0]);


            // Fetched once here and captured by the rating callback below, so every rating made on
            // this page goes through this same instance.
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            backgroundLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 5
            };

            titleLayout = ViewUtil.getOneImageButtonLayout(programItem.name, true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, primaryColor, rounded: true);
            titleLayout.MinimumHeightRequest = 40;
            backgroundLayout.Children.Add(titleLayout);

            // Cuts the time of day at its last colon to drop the seconds, e.g. 09:30:00 becomes
            // 09:30. An item without an end time shows only its start time.
            var startTimeString = programItem.start.TimeOfDay.ToString().Remove(programItem.start.TimeOfDay.ToString().LastIndexOf(":"));
            var endTimeString = programItem.end.HasValue ? programItem.end.Value.TimeOfDay.ToString().Remove(programItem.end.Value.TimeOfDay.ToString().LastIndexOf(":")) : "";
            // With location "Hall A", start 09:30:00 and end 10:15:00, the result is "Hall A -
            // 09:30", then the localized "label.to" text, then "10:15". An empty location drops
            // the " - " separator, and a missing end drops the whole "to" part.
            string timeString = programItem.location + (programItem.location.Length > 0 ? " - " : "") + startTimeString + (programItem.end.HasValue ? " " + zalrarelEvent.GetLocalizedString("label.to") + " " + endTimeString : "");

            var timeLabel = new StackLayout
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 0),
                Children = {
                    new Label
                    {
                        Text = timeString,
                        FontSize = AppUtil.HEADER_FONT_SIZE,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Configuration.WIDE_BUTTON_TEXT_COLOR,
                    }
                }
            };
            // RatingsScreen passes true here, so tapping the time row there opens the full program
            // item screen for this item.
            if (showDetailClick)
            {
                var tapper2 = new TapGestureRecognizer();
                tapper2.Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new ProgramItemDetailScreen(zalrarelEvent, programItem, null, null, null));
                });
                timeLabel.GestureRecognizers.Add(tapper2);
            }
            backgroundLayout.Children.Add(timeLabel);


            // The rating section appears only when both the event and the item enable ratings;
            // otherwise the page shows just the title and the time.
            if (zalrarelEvent.rate_enabled && programItem.rate_enabled)
            {
                // Rating is open only while the event's rating is open and the item is either not
                // selectable (a null is_selectable counts as false) or selected by the user. For
                // example, is_selectable true with is_selected false gives a closed row.
                bool rateOpen = zalrarelEvent.is_rate_open && (programItem.is_selectable.GetValueOrDefault() == false || programItem.is_selected == true);

                Color headTextColor = primaryColor;
                // The question and a divider line appear only while rating is open. In that case
                // headTextColor, which is passed to the rating header below, becomes transparent.
                if (!string.IsNullOrEmpty(programItem.rate_question) && rateOpen)
                {
                    backgroundLayout.Children.Add(new BoxView() { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = primaryColor });

                    headTextColor = Colors.Transparent;
                    backgroundLayout.Children.Add(new StackLayout
                    {
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 3, AppUtil.LEFT_MARGIN_1, 3),
                        Children = {
                            new Label {
                                Text = programItem.rate_question,
                                TextColor = AppUtil.COLOR_TEXT,
                                FontSize = AppUtil.FontSizeName,
                            }
                        }
                    });
                }
                // Chooses the reason text shown for a closed row. A close date that is already
                // past wins and gives "label.rate-disabled-closed". Otherwise a selectable item
                // that is not selected gives "label.rate-disabled-selected-only". Every other case
                // keeps the default "-1" key, which includes the event simply not being open.
                if (!rateOpen)
                {
                    var disabledTextKey = "label.rate-disabled-closed-1";
                    if (zalrarelEvent.rate_close_date != null && (Boolean)(zalrarelEvent.rate_close_date <= DateTime.Now))
                    {
                        disabledTextKey = "label.rate-disabled-closed";
                    }
                    else if (programItem.is_selectable.GetValueOrDefault() == true)
                    {
                        if (programItem.is_selected != true)
                        {
                            disabledTextKey = "label.rate-disabled-selected-only";
                        }
                    }
                    var disabledTextLayout = ViewUtil.TipLayout(zalrarelEvent.GetLocalizedString(disabledTextKey), this.primaryColor);
                    disabledTextLayout.VerticalOptions = LayoutOptions.Start;
                    backgroundLayout.Children.Add(disabledTextLayout);
                }

                // Semi-transparent white (alpha 130 of 255). It is applied to the user's own row
                // only on Windows, but always to the total row.
                var secondColor = Color.FromRgba(255, 255, 255, 130);
                var rateRow = new RateLayout(5, 30, false)
                {
                    Spacing = 0,
                    TranslationX = 5,
                    IsEnabled = rateOpen,
                    PrimaryColor = zalrarelEvent.PrimaryColor,
                    OnRateFuncAsync = async (rating) =>
                    {
                        bool status = false;
                        // Picking the rating that is already stored counts as success and sends
                        // nothing to the service.
                        if (rating == programItem.rate_mine)
                        {
                            return true;
                        }
                        try
                        {
                            // Exceptions are caught and stored rather than rethrown. In that case
                            // status stays false, and false is what the rating row receives.
                            status = await evnezaService.RateProgram(rating, programItem);
                        }
                        catch (WebException e)
                        {
                            CapturedWebException = ExceptionDispatchInfo.Capture(e);
                        }
                        catch (Exception e)
                        {
                            CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                        }
                        // Runs after every attempt, including successful ones, with the retry
                        // option hidden.
                        await ProcessException(debuginfo: false, doNotShowRetry: true);
                        return status;
                    }
                };
                if (AppUtil.IsWindows())
                {
                    rateRow.SecondColor = secondColor;
                }
                var rateHeaderLayout = ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.rate"), rateRow, AppUtil.COLOR_TEXT, headTextColor, 0);
                if (!rateOpen)
                {
                    // A closed row is dimmed to half opacity along with its header label.
                    rateHeaderLayout.Opacity = 0.5;
                }
                backgroundLayout.Children.Add(rateHeaderLayout);
                // Fills in the user's earlier rating. Zero or less leaves the row unfilled.
                if (programItem.rate_mine > 0)
                {
                    rateRow.DisplayRating(programItem.rate_mine);
                }
                if (zalrarelEvent.rate_results_visible)
                {
                    // This row only displays the average. It gets no rating callback, so taps on
                    // it send nothing.
                    var totalRateRow = new RateLayout(5, 30, false)
                    {
                        Spacing = 0,
                        TranslationX = 5,
                        IsEnabled = true,
                        PrimaryColor = zalrarelEvent.PrimaryColor,
                        SecondColor = secondColor
                    };
                    backgroundLayout.Children.Add(ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.total-rating"), totalRateRow, AppUtil.COLOR_TEXT, primaryColor, 0));
                    backgroundLayout.Children.Add(new StackLayout
                    {
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 1),
                        Children = {
                            new Label {
                                // Uses the singular key only for exactly one vote, so 0 votes
                                // reads with the plural key.
                                Text = programItem.rate_count + " " + zalrarelEvent.GetLocalizedString(programItem.rate_count == 1 ? "label.rate-vote" : "label.rate-votes"),
                                FontSize = AppUtil.FontSizeName
                            }
                        }
                    });
                    // Math.Round uses banker's rounding by default: 3.5 shows 4, 2.5 shows 2 and
                    // 2.6 shows 3.
                    totalRateRow.DisplayRating((int)Math.Round(programItem.rate_average));
                }
            }
            // Replaces the busy indicator with the built content.
            verticalScrollView.Content = backgroundLayout;

            verticalScrollView.IsClippedToBounds = true;

            return true;
        }
    }
}
