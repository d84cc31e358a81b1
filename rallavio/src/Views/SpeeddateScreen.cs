/*
 * Lists the event's speed-date sessions as tappable option buttons. The constructor builds the
 * page: a navigation bar in the event's primary colour, an explainer label, a running activity
 * indicator and a spacer at the bottom. AfterPush then fetches the event programme and keeps only
 * the items flagged as speed dates. For each one it inserts a button above the indicator and the
 * spacer. On either outcome it hides the indicator, stores any exception and calls
 * ProcessException.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using rallavio.Services;
using rallavio.Util;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;

namespace rallavio.Views
{
    public class SpeeddateScreen : ZALRARELContentPage
    {
        private Event zalrarelEvent;
        readonly Layout navigationLayout;
        ActivityIndicator indicator;
        readonly Color primaryColor;
        private StackLayout innerContent;

        public SpeeddateScreen(Event _event)
        {
            zalrarelEvent = _event;
            NavigationPage.SetHasNavigationBar(this, false);
            primaryColor = rallavio.Util.ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
            var navigation = new NavigationUtil();
            navigationLayout = navigation.Navigate(true, primaryColor, "Speeddate");

            indicator = new ActivityIndicator();
            ViewUtil.ShowIndicator(indicator);
            // The children start in this order: explainer, indicator, spacer. AfterPush inserts at
            // Count - 2, so the indicator and the spacer must stay the last two children.
            innerContent = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 1,
                Children =
                {
                    new ContentView()
                    {
                        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                        Content = new Label
                        {
                            Text = zalrarelEvent.GetLocalizedString("label.appointment-explainer"),
                            FontSize = AppUtil.FontSizeName,
                            TextColor = AppUtil.COLOR_TEXT,
                        }
                    },
                    indicator,
                    new BoxView () { HeightRequest=1, VerticalOptions=LayoutOptions.FillAndExpand },
                }
            };

            Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 10),
                Children =
                {
                    navigationLayout,
                    new ScrollView
                    {
                        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                        VerticalOptions=LayoutOptions.FillAndExpand,
                        Content=innerContent
                    }
                }
            };
        }

        public override async Task<bool> AfterPush()
        {
            var service = AppSessionUtil.getEvnezaService();

            try
            {
                var schedule = await service.GetEventProgramAsync(zalrarelEvent);

                // Compares calendar dates only. An event whose start and end fall on different
                // days gets a date suffix on every button, so sessions on different days can be
                // told apart.
                bool multiDay = zalrarelEvent.start.Date != zalrarelEvent.end.Date;
                foreach (var scheduleItem in schedule.Response.Result)
                {

                    if (scheduleItem.is_speeddate)
                    {
                        var date = multiDay ? scheduleItem.start.ToString(" | dd MMM yyyy") : "";
                        // The subtitle is the start time, plus "-" and the end time when end is
                        // set, plus the date suffix. A 14:00 to 14:30 session on a one-day event
                        // reads "14:00-14:30". A session with no end reads just "14:00".
                        var optionButton = ViewUtil.CreateOptionButton(zalrarelEvent, scheduleItem.name,
                            scheduleItem.start.ToString("HH:mm") + (scheduleItem.end == null ? "" : "-" + ((DateTimeOffset)scheduleItem.end).ToString("HH:mm")) + date,
                            async () =>
                            {
                                // Each foreach iteration has its own scheduleItem variable, so
                                // each button opens its own programme item along with the whole
                                // schedule response.
                                await App.PushAsync(new ProgramItemDetailScreen(zalrarelEvent, scheduleItem, schedule.Response, null));
                            },
                            "speeddate_icon.png"
                        );
                        // With three initial children, the first button goes in at index 1, right
                        // after the explainer. The count is then 4, so the next button goes in at
                        // index 2. Buttons therefore keep programme order above the indicator and
                        // the spacer.
                        innerContent.Children.Insert(innerContent.Children.Count - 2, optionButton);
                    }
                }
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            }
            catch (WebException e)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                // Web failures and other failures are kept in separate fields before
                // ProcessException runs.
                CapturedWebException = ExceptionDispatchInfo.Capture(e);
            }
            catch (Exception e)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(e);
            }
            // Runs after both success and failure, so any exception captured above is processed
            // here rather than thrown out of AfterPush.
            await ProcessException(false);
            return true;
        }

    }


}
