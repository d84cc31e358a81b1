/*
 * Builds and refreshes the home screen for one event or community. The constructor only sets up a
 * shell: navigation bar, a thin border and a scroll view that holds a spinner. AfterPush
 * re-fetches the event and then getPageContent builds every section, storing the layouts it later
 * refills in fields. AfterAppearing builds the page if needed, loads questions and schedule in
 * parallel, refreshes the question and programme areas, then loads meetings, participants and
 * news, and finally re-fetches the event. The static join and leave helpers can be used by other
 * pages; they report failures through the page's captured-exception fields and ProcessException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FFImageLoading;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using FFImageLoading.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.Converters;
using rallavio.data.model;
using rallavio.Helpers;
using rallavio.Models;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views;
using rallavio.Views.ContactRequestViews;
using rallavio.Views.EventHomeViews;
using rallavio.Views.LiveVoting;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using Exception = System.Exception;
using IOPath = System.IO.Path;
using Element = Microsoft.Maui.Controls.Element;
using rallavio.Extensions;

namespace rallavio;

public class EventHome : ZALRARELContentPage
{
    /// <summary>
    /// Created in getPageContent and null until then; AfterAppearing and UpdateDynamicPageContent
    /// use that null to tell whether the page content has been built yet.
    /// </summary>
    private StackLayout questionListViewLayout;
    private StackLayout programmeScheduleListViewLayout;
    /// <summary>
    /// Placed in column 2 of enrichContainer, with that column's width bound to this button's
    /// visibility; UpdateEnrichmentButtons shows it only when a vote URL is set.
    /// </summary>
    private ButtonLayout voteButtonLayout;
    /// <summary>
    /// Placed in column 3 of enrichContainer; its visibility follows hasLiveVoting, and its tap
    /// loads the live votings and picks a screen from how many are open.
    /// </summary>
    private ButtonLayout liveVoteButtonLayout;
    /// <summary>
    /// Holds PARTICIPANT_COUNT avatar images followed by the networking icon; LoadParticipants
    /// fills the avatars by child index, so the avatars must stay first in this layout.
    /// </summary>
    private StackLayout participantsPreview;
    private readonly Layout navigationLayout;

    /// <summary>
    /// The single Event object this page shows and binds to; RequeryEvent copies fresh data into it
    /// rather than replacing it, so every closure and binding built from it keeps working.
    /// </summary>
    internal Event zalrarelEvent;
    Color primaryColor;
    /// <summary>
    /// Number of avatar slots in the participants preview; LoadParticipants fills at most this
    /// many, in order.
    /// </summary>
    private readonly int PARTICIPANT_COUNT = 5;
    ActivityIndicator indicator;
    ScrollView scrollView;
    /// <summary>
    /// Only created for communities, or for events that show info on home and have no map; LoadNews
    /// skips all UI work while it is null.
    /// </summary>
    StackLayout newsContainer;
    /// <summary>
    /// Four equal-star columns for poll, questionnaire, vote and live-vote buttons; each column
    /// collapses to zero width when the button bound to it is hidden.
    /// </summary>
    Grid enrichContainer;
    /// <summary>
    /// Root of the page; the main content fills it, and the floating form button is layered on top
    /// in its bottom-right corner.
    /// </summary>
    AbsoluteLayout parentStackLayout;
    /// <summary>
    /// Counts every LoadNews call over the page's lifetime, retries included; a failed load is
    /// retried only while the count is below 5, so later loads share the same budget.
    /// </summary>
    private int loadTries = 0;
    /// <summary>
    /// Questions that passed the category filter in LoadQuests; only the first one is shown on the
    /// home screen.
    /// </summary>
    private List<AskedQuestion> questionList = new List<AskedQuestion>();
    private IList<Meeting> meetings = new List<Meeting>();
    /// <summary>
    /// Synthetic schedule entries that MergeMeetings inserted into the event's schedule, kept so
    /// the next merge can remove them before inserting again.
    /// </summary>
    private List<EventSchedule> mergedMeetingItems = new List<EventSchedule>();
    /// <summary>
    /// Enrichment buttons keyed by category number 1 to 4; UpdateEnrichmentButtons walks these keys
    /// to set visibility and labels.
    /// </summary>
    private Dictionary<int, ButtonLayout> enrichButtons = new Dictionary<int, ButtonLayout>();

    public EventHome(Event zalrarelEvent, bool fromCommunity = false, Color communityColor = null)
    {
        // Adds the event id to the session's list of user events when that list exists; the
        // Contains check keeps the id from being added twice.
        var service = AppSessionUtil.getEvnezaService();
        if (service.SessionUserEvents != null && !service.SessionUserEvents.Contains(zalrarelEvent.id))
        {
            service.SessionUserEvents.Add(zalrarelEvent.id);
        }

        // This one indicator is shown while the page loads and is also passed to the join, leave
        // and live-vote commands so they can show progress in the same place.
        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // The primary colour is parsed before the layout is built because the border line below
        // uses it, darkened by 0.20.
        primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
        NavigationPage.SetHasNavigationBar(this, false);
        this.zalrarelEvent = zalrarelEvent;
        BindingContext = zalrarelEvent;
        navigationLayout = NavigationUtil.MainNavigationBar(Navigation, zalrarelEvent, "home", fromCommunity, communityColor);
        ViewUtil.ShowIndicator(indicator);
        // Starts with only the spinner as content; getPageContent later replaces Content with the
        // full page layout.
        scrollView = new ScrollView
        {
            Orientation = ScrollOrientation.Vertical,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Content = new ContentView
            {
                Content = indicator
            }
        };

        var borderColor = primaryColor.Dark(0.20);

        // Stacks the navigation bar, a one-pixel line in the darkened primary colour, and the
        // scroll view, with top padding taken from AppUtil.
        ParentStackLayout parent = new ParentStackLayout
        {
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children =
            {
                navigationLayout,
                new BoxView{ HeightRequest = 1, Color = borderColor, BackgroundColor = borderColor},
                scrollView
            }
        };
        // Proportional flags with bounds (0, 0, 1, 1) stretch the stacked layout over the whole
        // AbsoluteLayout, so floating views added later can sit over it.
        AbsoluteLayout.SetLayoutFlags(parent, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(parent, new Rect(0, 0, 1, 1));
        parentStackLayout = new AbsoluteLayout
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                parent
            }
        };
        Content = parentStackLayout;
    }

    /// <summary>
    /// Returns a debounced command that asks for confirmation, unregisters the user, and leaves
    /// this page unless the event allows preview; errors are captured on the page and shown through
    /// ProcessException.
    /// </summary>
    private static DebounceCommand LeaveCommand(Event zalrarelEvent, ZALRARELContentPage page, ActivityIndicator indicator = null)
    {
        return new DebounceCommand(async () =>
        {
            // An event already marked unregistered does nothing: no prompt and no server call.
            if (zalrarelEvent.unregistered)
            {
                return;
            }
            var service = AppSessionUtil.getEvnezaService();
            // Clearing both captured exceptions first makes the ProcessException call at the end
            // report only what this run captured.
            page.CapturedNormalException = null;
            page.CapturedWebException = null;
            // DisplayAlert with accept and cancel texts returns true only when the user picks the
            // "yes" label, so cancelling skips the whole unregister path.
            if (await page.DisplayAlert(zalrarelEvent.GetLocalizedString("label.leave-event"),
                                         zalrarelEvent.GetLocalizedString("label.leave-event-confirm"),
                                         zalrarelEvent.GetLocalizedString("label.yes"),
                                         zalrarelEvent.GetLocalizedString("label.cancel")))
            {
                try
                {
                    if (indicator != null)
                    {
                        indicator.IsRunning = true;
                        indicator.IsVisible = true;
                    }

                    // A null response is treated as a failure and leads to the generic
                    // unknown-error alert below.
                    var response = await service.UnregisterEvent(zalrarelEvent);

                    if (indicator != null)
                    {
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                    }

                    if (response != null)
                    {
                        // A previewable event stays open after leaving; any other event pops this
                        // page off the navigation stack.
                        if (!zalrarelEvent.Preview_Allowed)
                        {
                            await page.Navigation.PopAsync();
                        }
                    }
                    else
                    {
                        await page.DisplayAlert("Error",
                                                zalrarelEvent.GetLocalizedString("message.unknownerror"),
                                                "OK");
                    }
                }
                catch (WebException e)
                {
                    // Each catch hides the indicator again, because the exception skipped the hide
                    // step inside the try block.
                    if (indicator != null)
                    {
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                    }

                    // Capturing keeps the exception with its stack trace so ProcessException can
                    // rethrow or report it later.
                    page.CapturedWebException = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    if (indicator != null)
                    {
                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                    }

                    page.CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                }
                // Runs on success too; there both captured fields are still null from the reset at
                // the start of the command.
                await page.ProcessException(showTryAgainAlert: false, treatConflictException: true);
            }
        });
    }

    /// <summary>
    /// Returns a debounced command that joins the event through AddEvent, updates the local event
    /// and its copies in RootModel, then shows participant disambiguation, a loading page or the
    /// event home, and finally calls runOnSuccess.
    /// </summary>
    private static DebounceCommand JoinCommand(Event zalrarelEvent, ZALRARELContentPage page,
                                               ActivityIndicator indicator = null, Action runOnSuccess = null)
    {
        return new DebounceCommand(async () =>
        {
            page.CapturedNormalException = null;
            page.CapturedWebException = null;
            var service = AppSessionUtil.getEvnezaService();

            try
            {
                if (indicator != null)
                {
                    indicator.IsRunning = true;
                    indicator.IsVisible = true;
                }
                // The first argument is passed as null and the event is identified only by its id.
                var response = await service.AddEvent(null, zalrarelEvent.id);

                // When the server returns a different event than the one being joined, the
                // response is pointed at the local event so the update below copies local data,
                // not another event's. Example: joining id 12 and getting event 7 back keeps event
                // 12.
                if (response?.Event != null && response.Event.id != zalrarelEvent.id)
                {
                    response.Event = zalrarelEvent;
                }

                if (indicator != null)
                {
                    indicator.IsRunning = false;
                    indicator.IsVisible = false;
                }

                if (response != null)
                {
                    // Matches this exact error text from the server; in that case the model is
                    // left untouched and runOnSuccess is not called.
                    if (response.error == "maximum participants reached")
                    {
                        await page.DisplayAlert("",
                                                zalrarelEvent.GetLocalizedString("message.event-capacity-reached"),
                                                "OK");
                    }
                    else
                    {
                        // Replace data in model
                        if (response.Event != null)
                        {
                            // UpdateFromDb takes an EventModel, so the response event is wrapped
                            // first.
                            zalrarelEvent.UpdateFromDb(new EventModel(response.Event));
                        }

                        // These flags are set after UpdateFromDb so they win over whatever values
                        // that copy brought in.
                        zalrarelEvent.joined = true;
                        zalrarelEvent.can_join = false;
                        zalrarelEvent.unregistered = false;

                        // Update joined state on parent event
                        Event parentEvent = null;
                        // A positive parent_id marks a sub-event; its copy in the root event list
                        // and its entry in the parent's Subevents list are updated so community
                        // screens show the joined state.
                        if (zalrarelEvent.parent_id > 0)
                        {
                            var ev1 = RootModel.Root.Events.FirstOrDefault(e => e.id == zalrarelEvent.id);
                            if (ev1 != null)
                            {
                                ev1.joined = true;
                                ev1.can_join = false;
                                ev1.unregistered = false;
                            }

                            parentEvent = RootModel.Root.Events.FirstOrDefault(e => e.id == zalrarelEvent.parent_id);
                            if (parentEvent != null)
                            {
                                var ev2 = parentEvent.Subevents.FirstOrDefault(e => e.id == zalrarelEvent.id);
                                if (ev2 != null)
                                {
                                    // The parent's entry is refreshed from the now-updated local
                                    // event, then gets the same three flags.
                                    ev2.UpdateFromDb(new EventModel(zalrarelEvent));
                                    ev2.joined = true;
                                    ev2.can_join = false;
                                    ev2.unregistered = false;
                                }
                            }
                        }

                        // Check for any matching participant names
                        var showsDisambiguation = false;
                        if (response.participant != null)
                        {
                            // A response with an exact match or at least one fuzzy match opens the
                            // disambiguation page instead of the normal post-join navigation.
                            if (response.participant.exact_match != null || response.participant.fuzzy_matches.Count > 0)
                            {
                                await page.Navigation.PushAsync(new ParticipantDisambiguation(response));
                                // After the push, the page at index count-2 is the one that was on
                                // top before it; removing it takes the joining page out of the
                                // back stack. Example: [A, B, C] plus the new page gives 4
                                // entries, and index 2 (C) is removed.
                                var num = App.Navigation.Navigation.NavigationStack.Count;
                                if (num > 2)
                                {
                                    App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[num - 2]);
                                }
                                showsDisambiguation = true;
                            }
                        }

                        if (!showsDisambiguation)
                        {
                            // Opens a loading page when required enrichments are still open, or
                            // when a welcome screen is set for an event that is not an agenda
                            // item; a found parent event supplies the community flag and colour.
                            if (zalrarelEvent.open_required_enrichments_count > 0 || (zalrarelEvent.ShowWelcomeScreen && !zalrarelEvent.IsAgendaItem()))
                            {
                                await App.ReplaceAsync(new LoadingEventPage(zalrarelEvent, parentEvent != null, parentEvent?.PrimaryColor), true);
                            }
                            else
                            {
                                if (indicator != null)
                                {
                                    indicator.IsRunning = false;
                                    indicator.IsVisible = false;
                                }

                                // Agenda items stay on the current page; other events open their
                                // home page, and the page beneath it is removed from the stack in
                                // the same way as above.
                                if (!zalrarelEvent.IsAgendaItem())
                                {
                                    await GoToEventHome(zalrarelEvent);

                                    var num = App.Navigation.Navigation.NavigationStack.Count;
                                    if (num > 2)
                                    {
                                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[num - 2]);
                                    }
                                }
                            }
                        }

                        // Called on every successful, non-capacity path, including after
                        // navigation has already happened.
                        runOnSuccess?.Invoke();
                    }
                }
                else
                {
                    await page.DisplayAlert("Error",
                                            zalrarelEvent.GetLocalizedString("message.unknownerror"),
                                            "OK");
                }
            }
            catch (WebException e)
            {
                if (indicator != null)
                {
                    indicator.IsRunning = false;
                    indicator.IsVisible = false;
                }

                page.CapturedWebException = ExceptionDispatchInfo.Capture(e);
            }
            catch (Exception e)
            {
                if (indicator != null)
                {
                    indicator.IsRunning = false;
                    indicator.IsVisible = false;
                }

                page.CapturedNormalException = ExceptionDispatchInfo.Capture(e);
            }

            // Runs after every attempt, including success, where both captured fields are still
            // null from the reset at the start.
            await page.ProcessException(showTryAgainAlert: false, treatConflictException: true);
        });
    }

    /// <summary>
    /// Builds a banner row with a bold join label and two 70-wide columns holding the join and
    /// leave buttons.
    /// </summary>
    public static View CreateJoinLeaveButtons(Event zalrarelEvent, ZALRARELContentPage page, ActivityIndicator indicator = null,
                                                     Action runOnJoinSuccess = null)
    {
        var joinButton = CreateJoinButton(zalrarelEvent, page, indicator, runOnJoinSuccess);
        var leaveButton = CreateLeaveButton(zalrarelEvent, page, indicator);

        var grid = new Grid()
        {
            Margin = new Thickness(0, 5, 0, 5),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = 10,
            BackgroundColor = zalrarelEvent.SecondaryColor,
            RowSpacing = 0,
            ColumnSpacing = 15,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 70 },
                new ColumnDefinition { Width = 70 },
            }
        };

        grid.Add(new Label
        {
            Text = zalrarelEvent.GetLocalizedString("label.event-join").ToUpper(),
            TextColor = Colors.White,
            Margin = new Thickness(5, 0, 0, 0),
            FontAttributes = FontAttributes.Bold,
            FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center
        }, 0, 0);
        grid.Add(joinButton, 1, 0);
        grid.Add(leaveButton, 2, 0);
        // The "." path binds to the inherited binding context itself: the row is visible only for
        // a non-null event that has not ended (now ≤ end_utc) and is not closed.
        grid.SetBinding(View.IsVisibleProperty, ".", converter: new TypeValueConverter<Event, bool>(e => e != null && DateTimeOffset.UtcNow <= e.end_utc && !e.closed));
        return grid;
    }

    public static View CreateJoinButton(Event zalrarelEvent, ZALRARELContentPage page, ActivityIndicator indicator = null, Action runOnSuccess = null)
    {
        var service = AppSessionUtil.getEvnezaService();
        // The glyph text set here is replaced by the can_leave binding below, which picks one of
        // two glyphs.
        var label = new Label()
        {
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            Text = "\uF087",
            FontFamily = rallavio.Views.Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            FontSize = 36,
        };

        // Canvas laid over the join icon that draws a tilted "full" band; it is visible only while
        // the bound IsFull property is true.
        var redLabel = new SKCanvasView
        {
            EnableTouchEvents = false,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
        };
        // Sizes are derived from the canvas pixels. Example: height 100 gives text size 25 and a
        // band top of 50 - 12.5 - 5 = 32.5.
        redLabel.PaintSurface += (o, args) =>
        {
            var canvas = args.Surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            var paint = new SKPaint()
            {
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Style = SKPaintStyle.Fill,
                TextSize = args.Info.Height * 0.25f,
                Color = SKColors.White
            };
            try
            {
                var txt = zalrarelEvent.GetLocalizedString("label.full").ToUpper();
                var textWidth = paint.MeasureText(txt);
                var textHeight = paint.TextSize;
                var whiteRectTop = args.Info.Height * 0.5f - textHeight * 0.5f - 5;
                var whiteTextLeft = (args.Info.Width - textWidth) * 0.5f;

                // Rotating 338 degrees about the centre tilts the band; the rectangle runs from x
                // = -50 to width + 50 so its ends still cover the corners after rotation.
                canvas.RotateDegrees(338, args.Info.Width / 2, args.Info.Height / 2);
                canvas.DrawRect(-50, whiteRectTop, args.Info.Width + 100, textHeight - paint.FontMetrics.Descent + 10, paint);
                // The band is painted first in white with the same paint, then the colour is
                // switched so the text is drawn in red on top of it.
                paint.Color = SKColors.Red;
                // With centred alignment the x value works out to half the width, and the baseline
                // sits one descent below the vertical centre.
                canvas.DrawText(txt, whiteTextLeft + textWidth * 0.5f,
                                args.Info.Height * 0.5f + paint.FontMetrics.Descent,
                                paint);
            }
            finally
            {
                // The paint is created on every repaint, so it is disposed in finally even when
                // measuring or drawing throws.
                paint?.Dispose();
            }
        };

        var borderView = new Frame
        {
            CornerRadius = 10,
            HasShadow = false,
            BackgroundColor = zalrarelEvent.SecondaryColor,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            Padding = 5,
            BorderColor = Colors.White,
            Content = new AbsoluteLayout
            {
                Children =
                {
                    label,
                    redLabel
                }
            }
        };

        // Both the icon and the canvas get the full proportional bounds of the frame's
        // AbsoluteLayout, so the band covers the whole icon.
        AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(label, new Rect(0.5, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(redLabel, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(redLabel, new Rect(0.5, 0, 1, 1));

        var tap = new TapGestureRecognizer
        {
            Command = JoinCommand(zalrarelEvent, page, indicator, runOnSuccess)
        };
        borderView.GestureRecognizers.Add(tap);
        // Taps are only accepted while the inherited binding context reports can_join.
        borderView.SetBinding(View.IsEnabledProperty, "can_join");
        label.SetBinding(Label.TextProperty, "can_leave", converter: new BoolToValueConverter<string>("\uF087", "\uF164"));
        redLabel.SetBinding(View.IsVisibleProperty, "IsFull");

        return borderView;
    }

    /// <summary>
    /// Builds the framed leave icon, wired to LeaveCommand; its enabled state and glyph both come
    /// from the unregistered property of the inherited binding context.
    /// </summary>
    public static View CreateLeaveButton(Event zalrarelEvent, ZALRARELContentPage page, ActivityIndicator indicator = null)
    {
        var label = new Label()
        {
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            Text = "\uF088",
            FontFamily = rallavio.Views.Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            FontSize = 36,
        };

        var borderView = new Frame
        {
            CornerRadius = 10,
            HasShadow = false,
            BackgroundColor = zalrarelEvent.SecondaryColor,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            Padding = 5,
            BorderColor = Colors.White,
            Content = label
        };

        var tap = new TapGestureRecognizer
        {
            Command = LeaveCommand(zalrarelEvent, page, indicator)
        };
        borderView.GestureRecognizers.Add(tap);
        // The converter maps unregistered to the frame's IsEnabled, so the frame takes part in
        // taps according to that flag.
        borderView.SetBinding(View.IsEnabledProperty, "unregistered", converter: new BoolToValueConverter<bool>(true, false));
        label.SetBinding(Label.TextProperty, "unregistered", converter: new BoolToValueConverter<string>("\uF088", "\uF165"));

        return borderView;
    }

    /// <summary>
    /// Builds the row of icon buttons under the header: info, notifications, map, QR code and
    /// leave, each opening its own screen, with visibility driven by bindings on the event.
    /// </summary>
    private Layout GetEventInfoButtonLayout()
    {
        // The button borders use the wide-button background colour with luminosity set to 0.6.
        var borderColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR.WithLuminosity(0.6f);
        var infoButton = ViewUtil.IconButton(
           zalrarelEvent.GetLocalizedString(zalrarelEvent.IsEvent ? "label.event.info" : "label.community.info"),
           "eventinfo.png", zalrarelEvent.SecondaryColor, borderColor);

        var infoButtonTap = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new EventInfo(zalrarelEvent), true);
            })
        };
        infoButton.GestureRecognizers.Add(infoButtonTap);
        // When info is shown on the home page itself, the separate info button is hidden.
        if (zalrarelEvent.show_info_on_home)
        {
            infoButton.IsVisible = false;
        }

        // The badge count and the active look are bound to UnreadNotificationCount and HasNews on
        // the event.
        var newsButton = ViewUtil.IconButton(
            zalrarelEvent.GetLocalizedString("label.Notifications"),
            "eventnews.png", zalrarelEvent.SecondaryColor, borderColor,
            bindingField: "UnreadNotificationCount",
            activeBindingField: "HasNews");

        var newsButtonTap = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new EventNews(zalrarelEvent), true);
            })
        };
        newsButton.GestureRecognizers.Add(newsButtonTap);
        // With info on home, the notifications button shows only for events with a map, and only
        // once joined; without a map the news appears in newsContainer on the home page instead.
        if (zalrarelEvent.show_info_on_home)
        {
            if (zalrarelEvent.has_map)
            {
                newsButton.SetBinding(View.IsVisibleProperty, "joined");
            }
            else
            {
                newsButton.IsVisible = false;
            }
        }

        var mapButton = ViewUtil.IconButton(
            zalrarelEvent.GetLocalizedString("label.map"),
            "Plattegrond_icon.png", zalrarelEvent.SecondaryColor, borderColor);
        var mapButtonTap = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new EventMapScreen(zalrarelEvent), true);
            })
        };
        mapButton.GestureRecognizers.Add(mapButtonTap);
        mapButton.SetBinding(View.IsVisibleProperty, "has_map");

        var qrCodeButton = ViewUtil.IconButton(
            zalrarelEvent.GetLocalizedString("label.qr_code"),
            "qr_code_icon.png", zalrarelEvent.SecondaryColor, borderColor);
        var qrCodeButtonTap = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new QRCodeScreen(zalrarelEvent), true);
            })
        };
        qrCodeButton.GestureRecognizers.Add(qrCodeButtonTap);
        qrCodeButton.SetBinding(View.IsVisibleProperty, "has_qr_code");

        infoButton.HorizontalOptions = LayoutOptions.FillAndExpand;
        newsButton.HorizontalOptions = LayoutOptions.FillAndExpand;
        mapButton.HorizontalOptions = LayoutOptions.FillAndExpand;
        qrCodeButton.HorizontalOptions = LayoutOptions.FillAndExpand;
        var leaveEventButton = CreateLeaveButton(zalrarelEvent, this, indicator);

        var exitEventButton = ViewUtil.IconButton(
            zalrarelEvent.GetLocalizedString("label.leave-event"),
            "event_exit.png", zalrarelEvent.SecondaryColor, borderColor);
        exitEventButton.HorizontalOptions = LayoutOptions.FillAndExpand;
        // The exit button runs LeaveCommand directly and is visible only while can_leave is true.
        exitEventButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = LeaveCommand(zalrarelEvent, this, indicator) });
        exitEventButton.SetBinding(View.IsVisibleProperty, "can_leave");

        // The binding context is set here so the bindings on the child buttons resolve against
        // this event.
        var buttons = new StackLayout()
        {
            BindingContext = zalrarelEvent,
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0),
            Spacing = AppUtil.SPACE_UNIT,
            BackgroundColor = Colors.White,
            Children =
            {
                infoButton,
                newsButton,
                mapButton,
                qrCodeButton,
                exitEventButton
            }
        };
        return buttons;
    }

    /// <summary>
    /// Builds the whole scrollable home layout in a fixed top-to-bottom order, stores the parts
    /// that later methods refill in fields, and swaps the spinner for this layout at the end.
    /// </summary>
    private async void getPageContent()
    {
        IconImageSource = ImageSource.FromFile("Event_HOME_icon.png");
        var headerImageLayout = HeaderUtil.setHeaderImageFromUri(zalrarelEvent.logo_url);
        // On Windows the header image gets 10 units of extra top padding.
        if (AppUtil.IsWindows())
        {
            headerImageLayout.Padding = new Thickness(0, 10, 0, 0);
        }
        // The header image opens event info only when there is something to show: a URL, a map or
        // a description.
        if (!string.IsNullOrWhiteSpace(zalrarelEvent.settings.url) || zalrarelEvent.has_map || !string.IsNullOrWhiteSpace(zalrarelEvent.settings.description))
        {
            var headerImageGesture = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () => await App.PushAsync(new EventInfo(zalrarelEvent), true))
            };
            headerImageLayout.GestureRecognizers.Add(headerImageGesture);
        }

        // Communities and events swap these two colours, so the participants and questions
        // sections always contrast with each other.
        participantsBgColor = zalrarelEvent.IsCommunity ? Colors.White : Configuration.CONTENT_BACKGROUND_COLOR;
        questsBgColor = zalrarelEvent.IsCommunity ? Configuration.CONTENT_BACKGROUND_COLOR : Colors.White;

        // Kept in a field because UpdateDynamicPageContent hides this header when there are no
        // questions and Q&A is off.
        oproepenLayout = ViewUtil.getOneImageButtonLayoutRedesign(
            zalrarelEvent.GetLocalizedString("label.questions"),
            true, false,
            questsBgColor,
            primaryColor,
            Colors.Transparent, 0, true);
        var oproepenGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new EventQuestionScreen(zalrarelEvent), true);
            })
        };
        oproepenLayout.GestureRecognizers.Add(oproepenGesture);

        // Added to the page further down only when the schedule is not disabled.
        var scheduleButtonLayout = ViewUtil.getOneImageButtonLayoutRedesign(
           zalrarelEvent.GetLocalizedString("label.schedule"), true, false,
           Configuration.CONTENT_BACKGROUND_COLOR,
           primaryColor,
           Colors.Transparent, 0, true);
        var scheduleButtonLayoutGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new ScheduleScreen(zalrarelEvent), true);
            })
        };
        scheduleButtonLayout.GestureRecognizers.Add(scheduleButtonLayoutGesture);

        // create vote button layout
        voteButtonLayout = ViewUtil.ActionIconButton(
            zalrarelEvent.settings.vote_label,
            "vote_icon.png",
            Colors.White, Colors.White);
        voteButtonLayout.BackgroundColor = zalrarelEvent.PrimaryColor;
        voteButtonLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;

        // create exhibitors button layout
        var exhibitorsButtonLayout = ViewUtil.getOneImageButtonLayoutRedesign(
           zalrarelEvent.settings.exhibitors_label, true, false,
           zalrarelEvent.SecondaryColor,
           Colors.White,
           Colors.Transparent);

        var sponsorSlider = ViewUtil.GetSponsorSliderLayout(zalrarelEvent.sponsors, zalrarelEvent, "event-home");

        // create quests layout
        questionListViewLayout = new StackLayout
        {
            Spacing = 0,
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 0),
            BackgroundColor = questsBgColor,
            Children =
            {
                new ActivityIndicator
                {
                    IsRunning = true,
                    HorizontalOptions = LayoutOptions.Center,
                    HeightRequest = AppUtil.USER_ICON_SIZE / 2,
                    Margin = new Thickness(0, AppUtil.USER_ICON_SIZE / 4 + 5, 0, AppUtil.USER_ICON_SIZE / 4 + 15)
                }
            }
        };
        // create programme and info layout
        programmeScheduleListViewLayout = new StackLayout
        {
            Spacing = 1,
            Padding = new Thickness(0, 0, 0, 1),
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
        };

        var programmeHeaderGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new ScheduleScreen(zalrarelEvent), true);
            })
        };
        programmeScheduleListViewLayout.GestureRecognizers.Add(programmeHeaderGesture);

        // show some info
        var eventInfoLayout = new StackLayout
        {
            Spacing = 0,
            Children = { headerImageLayout },
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        eventInfoLayout.Children.Add(new BoxView { HeightRequest = 1 });
        // The info button row is added only for events, not communities, and only when at least
        // one of these conditions gives it something to offer.
        if (!string.IsNullOrWhiteSpace(zalrarelEvent.settings.url) ||
            zalrarelEvent.has_map ||
            !AppUtil.IsEmptyText(zalrarelEvent.settings.description) ||
            zalrarelEvent.Allow_Join_From_Parent ||
            zalrarelEvent.show_info_on_home)
        {
            if (zalrarelEvent.IsEvent)
            {
                var infoLayoutButtons = GetEventInfoButtonLayout();
                eventInfoLayout.Children.Add(infoLayoutButtons);
                eventInfoLayout.Children.Add(new BoxView { HeightRequest = 1, Color = Configuration.CONTENT_BACKGROUND_COLOR, BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, });
            }
        }
        // With info on home, the description is rendered from HTML into views, followed by the
        // location grid; no join banner is added on this path.
        if (zalrarelEvent.show_info_on_home)
        {
            // show event description in banner
            if (!AppUtil.IsEmptyText(zalrarelEvent.settings.description))
            {
                var descButtonInner = new StackLayout
                {
                    BackgroundColor = Colors.White,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_1, AppUtil.SPACE_UNIT),
                    Spacing = 0
                };

                foreach (var view in ViewUtil.FormatHTMLString(zalrarelEvent.settings.description, zalrarelEvent))
                {
                    descButtonInner.Children.Add(view);
                }

                descButtonInner.Children.Add(CreateEventLocationGrid());
                eventInfoLayout.Children.Add(descButtonInner);
            }
        }
        else
        {
            // no description, show join button...
            if (zalrarelEvent.Preview_Allowed && !zalrarelEvent.joined && !zalrarelEvent.closed)
            {
                var joinButton = CreateJoinLeaveButtons(zalrarelEvent, this, indicator, UpdateEnrichmentButtons);
                eventInfoLayout.Children.Add(joinButton);
            }
        }
        // events main layout, not displayed when preview only
        var mainEventLayout = new StackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        // The main section's opacity follows joined, switching between 0.6 and 1 through the
        // converter.
        mainEventLayout.SetBinding(VisualElement.OpacityProperty, new Binding("joined", converter: new BoolDoubleValueConverter(0.6, 1)));
        eventInfoLayout.Children.Add(mainEventLayout);

        // participants preview layout
        if (!zalrarelEvent.settings.disable_participants_list)
        {
            var participantsLayout = CreateParticipantsLayout();
            mainEventLayout.Children.Add(participantsLayout);
        }

        mainEventLayout.Children.Add(new StackLayout
            {
                BackgroundColor = participantsBgColor,
                Padding = new Thickness(AppUtil.SPACE_UNIT / 2),
                Children =
                    {
                        participantsPreview
                    }
            });

        // quests layout
        var quests = new StackLayout
        {
            VerticalOptions = LayoutOptions.Start,
            Orientation = StackOrientation.Vertical,
            Spacing = 0,
            Children =
                {
                    oproepenLayout,
                    questionListViewLayout,
                }
        };
        mainEventLayout.Children.Add(quests);

        // Add subevents
        if (zalrarelEvent.IsCommunity)
        {
            var subEvents = zalrarelEvent.Subevents;
            if (subEvents == null || subEvents.Count == 0)
            {
                subEvents = RootModel.Root.Events.Where(x => x.parent_id == zalrarelEvent.id).ToList();
            }
            else
            {
                var newSubEvents = new List<Event>();
                foreach (var se in subEvents)
                {
                    var rootEvent = RootModel.Root.Events.Where(x => x.id == se.id).FirstOrDefault();
                    if (rootEvent != null)
                    {
                        newSubEvents.Add(rootEvent);
                    }
                    else
                    {
                        newSubEvents.Add(se);
                    }
                }
                subEvents = newSubEvents.OrderBy(x => x.start_utc).ToList();
            }
            // Records whether any sub-events existed before the end-time filter, so a community
            // whose sub-events have all ended still gets the agenda button.
            var foundFutureSubevent = subEvents.Count > 0;
            var now = DateTime.UtcNow;
            // Keeps only sub-events that have not ended yet, earliest start first.
            subEvents = subEvents.Where(x => x.end_utc > now).OrderBy(x => x.start_utc).ToList();
            if (subEvents.Count > 0)
            {
                var layoutMeetingRow = new Grid()
                {
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    BackgroundColor = Colors.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    RowDefinitions =
                    {
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Auto) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star) }
                    }
                };

                Event firstVisibleEvent = null;
                // Takes the first sub-event that has not ended; after the filter above this is the
                // earliest-starting remaining one, and First() is the fallback.
                foreach (var subEvent in subEvents)
                {
                    if (subEvent.end_utc > DateTime.UtcNow)
                    {
                        firstVisibleEvent = subEvent;
                        break;
                    }
                }
                if (firstVisibleEvent == null)
                {
                    firstVisibleEvent = subEvents.First();
                }

                var firstEvent = CreateFirstEventLayout(firstVisibleEvent);
                var secondEvent = CreateSecondEventLayout();
                // The agenda tile goes in the left column and the next sub-event tile in the right
                // column.
                layoutMeetingRow.Add(secondEvent, 0, 0);
                layoutMeetingRow.Add(firstEvent, 1, 0);

                mainEventLayout.Children.Add(layoutMeetingRow);
            }
            else if (foundFutureSubevent)
            {
                // All sub-events have ended: a plain agenda button replaces the two tiles.
                var eventsList = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.events-agenda"), true, false, Colors.White, primaryColor, Colors.Transparent);
                eventsList.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        await App.PushAsync(new EventListScreen(zalrarelEvent), true);
                    })
                });
                eventsList.Label.VerticalOptions = LayoutOptions.Center;
                eventsList.Label.VerticalTextAlignment = TextAlignment.Center;
                eventsList.Label.HorizontalTextAlignment = TextAlignment.Center;
                mainEventLayout.Children.Add(eventsList);
            }
        }

        // Add news to main view when sub event
        if (zalrarelEvent.IsCommunity || (zalrarelEvent.show_info_on_home && !zalrarelEvent.has_map))
        {
            // Left empty here; LoadNews fills it, and its visibility follows joined.
            newsContainer = new StackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
            };
            newsContainer.SetBinding(IsVisibleProperty, "joined");
            mainEventLayout.Children.Add(newsContainer);
        }
        

        // Add the same buttons below the first page
        if (!zalrarelEvent.settings.disable_schedule)
        {
            mainEventLayout.Children.Add(scheduleButtonLayout);
            mainEventLayout.Children.Add(programmeScheduleListViewLayout);
        }

        // Clears the grid from an earlier build before a new one is assigned, for the case where
        // the page content is built again.
        if (enrichContainer != null)
        {
            enrichContainer.Clear();
        }
        enrichContainer = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0),
            ColumnSpacing = 0,

            RowDefinitions =
            {
               new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
            }
        };

        // enrichment buttons must be on a grid usually
        for (int i = 0; i < 4; i++)
        {
            var def = new ColumnDefinition { BindingContext = null };
            def.SetBinding(Microsoft.Maui.Controls.ColumnDefinition.WidthProperty, "IsVisible", converter: new BoolToValueConverter<GridLength>(new GridLength(0, GridUnitType.Absolute), new GridLength(1, GridUnitType.Star)));
            enrichContainer.ColumnDefinitions.Add(def);
        }
        // Categories 1 to 4: CUSTOM and PROFILE become full-width rows in the main section,
        // QUESTIONAIRE goes into column 1, and any other category goes into column 0 with the poll
        // icon.
        for (var i = 1; i <= 4; i++)
        {
            ButtonLayout enrichButtonLayout = null;

            if (i == EnrichmentCategory.CUSTOM || i == EnrichmentCategory.PROFILE)
            {
                // these use FontAwesome icons, and we dont have space for these. So just add them
                enrichButtonLayout = ViewUtil.getOneImageButtonLayoutRedesign(
                    zalrarelEvent.EnrichmentCategoryLabel(i), true, false,
                    zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent);

                mainEventLayout.Children.Add(enrichButtonLayout);
                mainEventLayout.Children.Add(new BoxView { HeightRequest = 1 });
            }
            else
            {
                var iconName = "poll_icon.png";
                var column = 0;
                if (i == EnrichmentCategory.QUESTIONAIRE)
                {
                    iconName = "questionaire_icon.png";
                    column = 1;
                }
                enrichButtonLayout = ViewUtil.ActionIconButton(
                    zalrarelEvent.EnrichmentCategoryLabel(i), iconName,
                    Colors.White, Colors.White);
                enrichButtonLayout.BackgroundColor = zalrarelEvent.PrimaryColor;
                enrichButtonLayout.Padding = new Thickness(8, 12);
                // Margins of one unit on the right and bottom let the darker grid background show
                // through as separator lines.
                enrichButtonLayout.Margin = new Thickness(0, 0, 1, 1);

                enrichContainer.Add(enrichButtonLayout, column, 0);
                // Pointing the column's binding context at the button makes the column width
                // follow that button's visibility.
                enrichContainer.ColumnDefinitions[column].BindingContext = enrichButtonLayout;
            }
            enrichButtons[i] = enrichButtonLayout;

            // The category number is stored as the button's binding context, and the tap handler
            // reads it back from there instead of from the loop variable.
            enrichButtonLayout.BindingContext = i;
            var enrichButtonLayoutTap = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new EnrichmentScreen(zalrarelEvent, (int)enrichButtonLayout.BindingContext, redirectToFirstUnanswered: true), true);
                })
            };
            enrichButtonLayout.GestureRecognizers.Add(enrichButtonLayoutTap);
        }
        // The grid background is the primary colour darkened by 0.3, which is the colour seen
        // through the one-unit button margins.
        enrichContainer.BackgroundColor = zalrarelEvent.PrimaryColor.Dark(0.3);

        mainEventLayout.Children.Add(enrichContainer);

        // The page listens to the event for changes made elsewhere, such as RequeryEvent copying
        // in fresh data.
        zalrarelEvent.PropertyChanged += async (object sender, PropertyChangedEventArgs e) =>
        {
            if (e.PropertyName == "Enrichment_Categories")
            {
                // New enrichment data refreshes button visibility and labels.
                UpdateEnrichmentButtons();

                // Start a new load instead of an update because of timing issues
                LoadNews();
            }

            // A changed unread Q&A count reloads the questions, then rebuilds the question and
            // programme areas on the main thread.
            if (e.PropertyName == "UnreadQACount")
            {
                // Cant update UI directly
                await LoadQuests();
                Device.BeginInvokeOnMainThread(() => UpdateDynamicPageContent());
            }
        };

        // The URL is read once here, so the tap command keeps using this value even if the
        // settings change later.
        var vote_url = zalrarelEvent.settings.vote_url;
        voteButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await LinkManager.Instance.NavigateToLink(zalrarelEvent, vote_url, zalrarelEvent.PrimaryColor);
            })
        });

        voteButtonLayout.IsVisible = !string.IsNullOrWhiteSpace(vote_url);
        enrichContainer.Add(voteButtonLayout, 2, 0);
        // The vote button is tied to column 2 so that column collapses when no vote URL is set.
        enrichContainer.ColumnDefinitions[2].BindingContext = voteButtonLayout;

        liveVoteButtonLayout = ViewUtil.ActionIconButton(
            zalrarelEvent.settings.vote_label,
            "vote_icon.png",
            Colors.White,
            Colors.White);
        liveVoteButtonLayout.BackgroundColor = zalrarelEvent.PrimaryColor;
        liveVoteButtonLayout.Padding = new Thickness(8, 12);
        liveVoteButtonLayout.Margin = new Thickness(0, 0, 0, 1);
        var liveVoteGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                try
                {
                    ViewUtil.ShowIndicator(indicator);
                    // Counts the open votings: more than one opens the overview, exactly one opens
                    // that voting's question screen, and none shows an alert with fixed English
                    // text.
                    var votings = await AppSessionUtil.getEvnezaService().GetLiveVotings(zalrarelEvent.id);
                    var openVotings = votings.Where(v => v.is_open).Count();
                    if (openVotings > 1)
                    {
                        await App.PushAsync(new LiveVotingOverviewScreen(zalrarelEvent, votings), true);
                    }
                    else if (openVotings == 1)
                    {
                        await App.PushAsync(new LiveVotingQuestionScreen(zalrarelEvent, votings.Where(v => v.is_open).FirstOrDefault()), true);
                    }
                    else
                    {
                        await DisplayAlert(MessageUtil.getValue("label.error"), "No Live votings open!", MessageUtil.getValue("label.ok"));
                    }
                }
                catch (System.Net.WebException e)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(e);
                }
                catch (System.Exception e)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    // The indicator is hidden in finally so it also goes away after a failed load;
                    // errors are reported right after.
                    ViewUtil.HideIndicator(indicator);
                }
                await ProcessException(showTryAgainAlert: false, treatConflictException: true);
            })
        };
        liveVoteButtonLayout.GestureRecognizers.Add(liveVoteGesture);

        liveVoteButtonLayout.IsVisible = zalrarelEvent.hasLiveVoting;

        // When the button's last child is a Label, its text is set to the configured vote label.
        if (liveVoteButtonLayout.Children.LastOrDefault() is Label innerLabel)
        {
            innerLabel.Text = zalrarelEvent?.settings?.vote_label;
        }

        enrichContainer.Add(liveVoteButtonLayout, 3, 0);
        enrichContainer.ColumnDefinitions[3].BindingContext = liveVoteButtonLayout;

        // Check for and display buttons
        if (zalrarelEvent.buttons != null)
        {
            mainEventLayout.Children.Add(new BoxView { HeightRequest = 1 });
            foreach (var button in zalrarelEvent.buttons)
            {
                View eventButtonLayout = null;
                if (button.Is_text_button || string.IsNullOrEmpty(button.Image_url))
                {
                    // Whether the item can be opened is passed to the row builder as its final
                    // flag.
                    var isExternalLink = AppUtil.CanOpenPromotionalItem(button);
                    eventButtonLayout = ViewUtil.getOneImageButtonLayoutRedesign(button.Name, true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent, 0, isExternalLink);
                }
                else
                {
                    if (string.IsNullOrEmpty(zalrarelEvent.logo_url))
                    {
                        continue;
                    }

                    eventButtonLayout = HeaderUtil.setHeaderImageFromUri(button.Image_url);
                }
                var eventButtonLayoutGesture = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // Each row's command captures its own button, so a tap opens that specific
                        // promotional item.
                        await AppUtil.OpenPromotionalItem(button, zalrarelEvent);
                    })
                };
                eventButtonLayout.GestureRecognizers.Add(eventButtonLayoutGesture);
                mainEventLayout.Children.Add(eventButtonLayout);
                mainEventLayout.Children.Add(new BoxView { HeightRequest = 1 });

            }
        }

        if (!string.IsNullOrWhiteSpace(zalrarelEvent.settings.exhibitors_label))
        {
            var exhibitorsGesture = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new ExhibitorsScreen(zalrarelEvent), true);
                })
            };
            exhibitorsButtonLayout.GestureRecognizers.Add(exhibitorsGesture);

            mainEventLayout.Children.Add(exhibitorsButtonLayout);
        }

        mainEventLayout.Children.Add(sponsorSlider);

        // social icons bottom
        var socialButtons = new List<SocialIcon> {
            new SocialIcon("eventinfo_white.png",
                           new DebounceCommand(async () =>
                           {
                               await App.PushAsync(new EventInfo(zalrarelEvent), true);
                           }))
        };

        // A three-unit spacer set to FillAndExpand pushes the social icons toward the bottom of
        // the main section.
        mainEventLayout.Children.Add(new BoxView { HeightRequest = 3, VerticalOptions = LayoutOptions.FillAndExpand });
        var socialIconsStackLayout = ViewUtil.SocialMediaIcons(
            primaryColor, zalrarelEvent.settings.twitter_url, zalrarelEvent.settings.facebook_url, zalrarelEvent.settings.linkedin_url,
            zalrarelEvent.settings.insta_url, zalrarelEvent.settings.youtube_url, zalrarelEvent.IsCommunity ? socialButtons : null);
        mainEventLayout.Children.Add(socialIconsStackLayout);

        // floating icons layout. Icons added here...
        var floatingStackLayout = new StackLayout
        {
            BackgroundColor = Colors.Transparent,
            Padding = 10,
            Spacing = 10,
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.End
        };

        if (zalrarelEvent.forms != null && zalrarelEvent.forms.Count > 0)
        {
            var icon_knop_image = new Image
            {
                BackgroundColor = Colors.Transparent,
                HeightRequest = 100,
                Source = ImageSource.FromFile("icon_knop.png")
            };
            // Checks each form for existing answers and opens the request list for the first form
            // that has any; if none do, several forms open a choice screen, and a single form gets
            // a new pending answer and opens directly.
            var icon_knop_recognizer = new TapGestureRecognizer
            {
                Command = new Command(async (f) =>
                {
                    try
                    {
                        // Show the requests list when a form already has answers
                        foreach (var eventForm in zalrarelEvent.forms)
                        {
                            try
                            {
                                var answers = await AppSessionUtil.getEvnezaService().GetAnswerQuestionListAsync(eventForm.id);
                                if (answers != null && answers.Count > 0)
                                {
                                    await App.PushAsync(new RequestListScreen(zalrarelEvent), true);
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one form is recorded but the loop moves on to the
                                // next; a later failure overwrites the earlier capture.
                                CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                            }
                        }

                        if (zalrarelEvent.forms.Count != 1)
                        {
                            await App.PushAsync(new FormChoiceScreen(zalrarelEvent), true);
                        }
                        else
                        {
                            try
                            {
                                ViewUtil.ShowIndicator(indicator);
                                // A new answer id is created and saved as pending before the form
                                // opens, and the same id is passed to the form screen so both
                                // refer to one answer.
                                Guid formAnswerId = Guid.NewGuid();
                                var formId = zalrarelEvent.forms[0].id;
                                var service = AppSessionUtil.getEvnezaService();
                                await SaveAllForms(formId, formAnswerId);
                                var form = await service.GetForm(formId);
                                await App.PushAsync(new FormScreen(new FormViewModel(zalrarelEvent, formId, formAnswerId.ToString(), form: form)), true);
                                ViewUtil.HideIndicator(indicator);
                            }
                            catch (WebException e)
                            {
                                CapturedWebException = ExceptionDispatchInfo.Capture(e);
                            }
                            catch (Exception e)
                            {
                                CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                            }
                            // This inner report offers a try-again alert; the outer report below
                            // runs afterwards without one.
                            await ProcessException(showTryAgainAlert: true, treatConflictException: true);
                        }
                    }
                    catch (WebException e)
                    {
                        CapturedWebException = ExceptionDispatchInfo.Capture(e);
                    }
                    catch (Exception e)
                    {
                        CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                    }
                    await ProcessException(showTryAgainAlert: false, treatConflictException: true);
                })
            };
            icon_knop_image.GestureRecognizers.Add(icon_knop_recognizer);
            floatingStackLayout.Children.Add(icon_knop_image);
        }

        // If the floating icons have layout add it to the parent
        if (floatingStackLayout.Children.Count > 0)
        {
            // Position-proportional bounds of (1, 1) with auto size pin the floating icons to the
            // bottom-right corner above the content.
            AbsoluteLayout.SetLayoutFlags(floatingStackLayout, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(floatingStackLayout, new Rect(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            parentStackLayout.Children.Add(floatingStackLayout);
        }

        // Replacing the content removes the initial spinner from the scroll view.
        scrollView.Content = eventInfoLayout;
        scrollView.BackgroundColor = Configuration.REDESIGN_CONTENT_BACKGROUND_COLOR;
        // Called after every enrichment and vote button exists, since it sets visibility on all of
        // them and on the container.
        UpdateEnrichmentButtons();
        sponsorSlider.Slider.SetScreenStatus(true);

        scrollView.IsClippedToBounds = true;
        sponsorSlider.IsClippedToBounds = true;
    }

    /// <summary>
    /// Set in getPageContent before CreateParticipantsLayout and GetQuestionLayout read them, so
    /// those methods must run after that assignment.
    /// </summary>
    Color participantsBgColor;
    Color questsBgColor;
    View oproepenLayout;

    /// <summary>
    /// Builds the participants header and the preview row, which starts with placeholder avatars
    /// and ends with a networking icon; tapping the header opens the participant list.
    /// </summary>
    private View CreateParticipantsLayout()
    {
        var participantsLayout = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString(zalrarelEvent.IsEvent ? "label.participants" : "label.community-participants"),
            true, false,
            participantsBgColor, primaryColor, Colors.Transparent);

        var participantsGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new ParticipantsScreen(zalrarelEvent), true);
            })
        };
        participantsLayout.GestureRecognizers.Add(participantsGesture);

        participantsPreview = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Orientation = StackOrientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(0, 0, 0, 8),
            HeightRequest = 44
        };
        // Adds PARTICIPANT_COUNT round, cached avatar slots with one retry after 5 seconds;
        // LoadParticipants later sets their sources by index.
        for (var t = 0; t < PARTICIPANT_COUNT; t++)
        {
            var participant = new FFImageLoading.Maui.CachedImage
            {
                HeightRequest = 44,
                WidthRequest = 44,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                IsEnabled = true,
                LoadingPlaceholder = ImageSource.FromFile("placeholder.png"),
                ErrorPlaceholder = ImageSource.FromFile("no_avatar.png"),
                Transformations = { new CircleTransformation() }
            };
            participantsPreview.Children.Add(participant);
        }

        // show people icon to start networking screen
        var startNetworking = new ColorizedImage
        {
            HeightRequest = AppUtil.USER_ICON_SIZE * 0.5,
            WidthRequest = AppUtil.USER_ICON_SIZE * 2.34 * 0.5,
            VerticalOptions = LayoutOptions.Center,
            Color = zalrarelEvent.PrimaryColor,
            Source = "network_icon",
        };
        var startNetworkingGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new StartNetworkingScreen(zalrarelEvent), true);
            })
        };
        startNetworking.GestureRecognizers.Add(startNetworkingGesture);
        participantsPreview.Children.Add(startNetworking);

        participantsGesture = new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new ParticipantsScreen(zalrarelEvent), true);
            })
        };
        participantsLayout.GestureRecognizers.Add(participantsGesture);

        return participantsLayout;
    }

    /// <summary>
    /// Tile for the next sub-event, in the primary colour: a "next" label on top, date and
    /// upper-cased name at the bottom; a tap goes through OnEventTap.
    /// </summary>
    private View CreateFirstEventLayout(Event ev)
    {
        var layout = new Grid() { BackgroundColor = zalrarelEvent.PrimaryColor, RowSpacing = 0 };
        layout.RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
        };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.VerticalOptions = LayoutOptions.FillAndExpand;
        layout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 0);

        Label nextMeetingLabel = new Label
        {
            Text = zalrarelEvent.GetLocalizedString("label.event-next"),
            TextColor = Colors.White,
            FontSize = 13
        };

        var bottomStackLayout = new StackLayout
        {
            VerticalOptions = LayoutOptions.EndAndExpand,
            Padding = new Thickness(0, 0, 0, 25),
            Spacing = 0
        };

        Label dateLabel = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            Text = ev.ShortDateString,
            TextColor = Colors.White
        };
        bottomStackLayout.Children.Add(dateLabel);

        Label nameLabel = new Label
        {
            FontSize = 16,
            Text = ev.name.ToUpper(),
            TextColor = Colors.White
        };
        bottomStackLayout.Children.Add(nameLabel);

        layout.Add(nextMeetingLabel, 0, 0);
        layout.Add(bottomStackLayout, 0, 1);

        layout.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((obj) => OnEventTap(ev)) });

        return layout;
    }

    /// <summary>
    /// Tile with a tinted calendar icon and the agenda label; a tap opens the event list for this
    /// community.
    /// </summary>
    private View CreateSecondEventLayout()
    {
        var layout = new Grid()
        {
            Padding = new Thickness(20, 20),
            RowSpacing = 15,
            VerticalOptions = LayoutOptions.FillAndExpand,
            RowDefinitions =
            {
                new RowDefinition {Height = GridLength.Auto },
                new RowDefinition {Height = GridLength.Auto },
                new RowDefinition {Height = new GridLength(1, GridUnitType.Star) }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };

        var icon = new ColorizedImage
        {
            HeightRequest = 70,
            HorizontalOptions = LayoutOptions.Center,
            Source = "calendar_icon.png",
            Color = zalrarelEvent.PrimaryColor
        };

        var label = new Label
        {
            Text = zalrarelEvent.GetLocalizedString("label.events-agenda").ToUpper(),
            TextColor = zalrarelEvent.PrimaryColor,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };

        layout.Add(icon, 0, 0);
        layout.Add(label, 0, 1);
        layout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async (obj) =>
            {
                await App.PushAsync(new rallavio.Views.EventListScreen(zalrarelEvent), true);
            })
        });

        return layout;
    }

    /// <summary>
    /// Opens a tapped sub-event: it prefers the copy in the root event list, fetches the event when
    /// that copy is missing and the sub-event is joined or previewable, and then opens either the
    /// join page or a previewable home page.
    /// </summary>
    private void OnEventTap(Event tappedEv)
    {
        async void OpenDetailPage(Event obj)
        {
            Event evFull = null;
            foreach (var ev in RootModel.Root.Events)
            {
                if (obj.id == ev.id)
                {
                    evFull = ev;
                    break;
                }
            }
            try
            {
                var service = AppSessionUtil.getEvnezaService();
                if (evFull == null)
                {
                    // Only joined or previewable sub-events are fetched; others are left to the
                    // join page below.
                    if (obj.joined || obj.Preview_Allowed)
                    {
                        evFull = await service.GetUserEventAsync(obj.id);
                    }
                }

                // A sub-event without settings gets settings built from the community's colours,
                // so the pages opened next have colours to use.
                if (obj.settings == null)
                {
                    obj.settings = new EventSetting
                    {
                        primary_color = zalrarelEvent.PrimaryColor.ToHex(),
                        secondary_color = zalrarelEvent.SecondaryColor.ToHex()
                    };
                }
            }
            catch (Exception ex)
            {
                // Lookup and fetch errors are logged and not shown; the code then continues with
                // whatever evFull holds.
                App.ErrorTracker.LogException(ex, "EventHome::_tap_subevent");
            }
            // An unjoined sub-event with no full copy opens the join page, using the community
            // logo when it has none; a joined sub-event whose full copy could not be found opens
            // nothing.
            if (!obj.joined && evFull == null)
            {
                if (string.IsNullOrWhiteSpace(obj.logo_url))
                {
                    obj.logo_url = zalrarelEvent.logo_url;
                }
                await App.PushAsync(new JoinEvent(obj, zalrarelEvent.PrimaryColor), true);
            }
            else if (evFull != null)
            {
                // The full copy is marked previewable and opened as a community child, tinted with
                // this page's primary colour.
                evFull.Preview_Allowed = true;
                await App.PushAsync(new EventHome(evFull, true, primaryColor), true);
            }
        }
        OpenDetailPage(tappedEv);
    }

    /// <summary>
    /// Refills the question and programme areas from questionList and the event's schedule; it
    /// returns at once until getPageContent has built those areas.
    /// </summary>
    private async Task UpdateDynamicPageContent()
    {
        if (questionListViewLayout == null)
        {
            return;
        }

        // get event questions
        questionListViewLayout.Children.Clear();
        // Shows only the first filtered question; when there are none but Q&A is on, a tip written
        // as a question with the app icon is shown instead, and otherwise both the list and its
        // header are hidden.
        if (questionList?.Count > 0)
        {
            var questLayout = GetQuestionLayout(questionList[0]);
            questionListViewLayout.Children.Add(questLayout);
            var questLayoutGesture = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new EventQuestionScreen(zalrarelEvent), true);
                })
            };
            questLayout.GestureRecognizers.Add(questLayoutGesture);

            questionListViewLayout.IsVisible = true;
            oproepenLayout.IsVisible = true;
        }
        else if (zalrarelEvent.QAEnabled)
        {
            // There are no questions
            var questionLayout = GetQuestionLayout(new AskedQuestion()
            {
                asker = new User { Image_url = "Icon.png" },
                content = zalrarelEvent.GetLocalizedString(zalrarelEvent.IsEvent ? "label.tip.no-questions-post" : "label.tip.no-questions-post-community")
            });
            questionListViewLayout.Children.Add(questionLayout);
            var questLayoutGesture = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new EventQuestionScreen(zalrarelEvent), true);
                })
            };
            questionLayout.GestureRecognizers.Add(questLayoutGesture);
            questionListViewLayout.IsVisible = true;
        }
        else
        {
            questionListViewLayout.IsVisible = false;
            oproepenLayout.IsVisible = false;
        }

        // Program
        var speakers = new List<Speaker>();
        // Without schedule items the method stops here and the programme area keeps its previous
        // children.
        if (zalrarelEvent.ScheduleItems == null)
        {
            return;
        }
        foreach (var item in zalrarelEvent.ScheduleItems)
        {
            if (item.speakers != null && item.speakers.Count > 0)
            {
                speakers.AddRange(item.speakers);
            }
        }
        // Speakers from all schedule items are collected and passed through Speaker.FilterList
        // before counting.
        speakers = Speaker.FilterList(speakers);
        programmeScheduleListViewLayout.Children.Clear();
        // The programme area shows when the upcoming schedule is enabled or at least one speaker
        // remains after filtering.
        programmeScheduleListViewLayout.IsVisible = zalrarelEvent.show_upcoming_schedule_on_home || speakers.Count > 0;

        // Two schedule views bind to the current and next upcoming items of the inherited context;
        // every time either item changes, the waiting-room count is refreshed.
        var todaySchedule = new UpcomingScheduleView(zalrarelEvent);
        todaySchedule.SetBinding(BindingContextProperty, "UpcomingScheduleItem");
        todaySchedule.BindingContextChanged += async (object sender, EventArgs e) => await UpdateWaitingRoomCount();

        var nextSchedule = new UpcomingScheduleView(zalrarelEvent, false);
        nextSchedule.Margin = new Thickness(0, 5, 0, 0);
        nextSchedule.SetBinding(BindingContextProperty, "NextUpcomingScheduleItem");
        nextSchedule.BindingContextChanged += async (object sender, EventArgs e) => await UpdateWaitingRoomCount();

        programmeScheduleListViewLayout.Children.Add(todaySchedule);
        programmeScheduleListViewLayout.Children.Add(nextSchedule);
        // The speakers button is added only when speakers exist and show_speakers_list equals 2.
        if (speakers.Count > 0 && zalrarelEvent.settings.show_speakers_list == 2)
        {
            var speakersButton = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.speakers"), true, false,
                Colors.White, primaryColor, Colors.Transparent);

            var speakersButtonTap = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new SpeakersListScreen(zalrarelEvent), true);
                })
            };
            speakersButton.GestureRecognizers.Add(speakersButtonTap);

            programmeScheduleListViewLayout.Children.Add(speakersButton);
        }

        var lastScrollPosition = scrollView?.ScrollY;
        if (lastScrollPosition != null && (lastScrollPosition - scrollView.ScrollY > 30 || lastScrollPosition - scrollView.ScrollY < -30))
        {
            await scrollView.ScrollToAsync(0, lastScrollPosition.Value, false);
        }
    }

    /// <summary>
    /// Re-fetches the event first so the page is built from fresh data; getPageContent is not
    /// awaited.
    /// </summary>
    public override async Task<bool> AfterPush()
    {
        await RequeryEvent(false);
        getPageContent();
        return true;
    }

    /// <summary>
    /// Updates the waiting-room label of the upcoming schedule item with the online participant
    /// count, scoped to that item only when it is selectable.
    /// </summary>
    private async Task UpdateWaitingRoomCount()
    {
        var currentEvent = zalrarelEvent;

        var upcoming = currentEvent.UpcomingScheduleItem;
        if (upcoming != null)
        {
            var eventService = AppSessionUtil.getEvnezaService();
            var scheduledId = upcoming.is_selectable == true ? upcoming.id : (int?)null;
            var count = await eventService.GetOnlineParticipantsCount(currentEvent.id, scheduledId);

            // Only counts above one are shown. Example: a count of 1 sets null, a count of 3 sets
            // "3".
            upcoming.InWaitingRoomCount = count > 1 ? count.ToString() : null;
        }
    }

    /// <summary>
    /// Fetches the event, with force passed through, and copies the result into the existing
    /// object; errors are logged with the event id and not rethrown.
    /// </summary>
    private async Task RequeryEvent(bool force = false)
    {
        try
        {
            var ev = await AppSessionUtil.getEvnezaService().GetUserEventAsync(zalrarelEvent.id, force);
            if (ev != null)
            {
                zalrarelEvent.CopyData(ev);
            }
        }
        catch(Exception e)
        {
            var d = new Dictionary<string, string>()
                {
                    { "where", "EventHome.RequeryEvent" },
                    { "event_id", zalrarelEvent.id.ToString() }
                };
            App.ErrorTracker.LogException(e, report: true, data: d);
        }
    }

    /// <summary>
    /// On first appearance this builds the page through AfterPush; the loads below then fill the
    /// parts built there.
    /// </summary>
    public override async Task<bool> AfterAppearing()
    {
        if (questionListViewLayout == null)
        {
            await AfterPush();
        }

        await base.AfterAppearing();

        // And then load new event content
        scrollView.IsClippedToBounds = true;

        // Questions and schedule load in parallel and must both finish before
        // UpdateDynamicPageContent reads questionList and ScheduleItems.
        var loadQuests = LoadQuests();
        var loadSchedule = LoadSchedule();

        await Task.WhenAll(new List<Task>{
            loadQuests,
            loadSchedule
        });

        // Copy page content...
        await UpdateDynamicPageContent();

        // Meetings need schedule, so run after schedule is loaded
        var loadMeetings = LoadMeetings();
        // Meetings, participants and news load in parallel after that; the event is re-fetched
        // last.
        var loadParticipants = LoadParticipants();
        var loadNews = LoadNews();

        await Task.WhenAll(new List<Task> {
            loadMeetings,
            loadParticipants,
            loadNews,
        });

        await RequeryEvent(false);
        return true;
    }

    /// <summary>
    /// Removes tags with a non-greedy pattern, turns newlines into spaces, drops carriage returns,
    /// then decodes entities. Example: "&lt;p&gt;A &amp;amp; B&lt;/p&gt;\r\n" becomes "A &amp; B ".
    /// Entities are decoded after the tags are removed, so text encoded as an entity stays in the
    /// result.
    /// </summary>
    string StripHtml(string html)
    {
        string newHtml = System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", string.Empty);
        newHtml = newHtml.Replace("\n", " ").Replace("\r", string.Empty); // Remove newline and carriage return characters
        newHtml = System.Net.WebUtility.HtmlDecode(newHtml); // Replaces HTML encoded values like &amp;, &nbsp; etc, with the character it represents
        return newHtml;
    }

    /// <summary>
    /// Fetches the news and stores it on the event, then rebuilds newsContainer with a header and
    /// the latest item. Failures retry by calling this method again after a delay that grows with
    /// loadTries; it returns true once the call ends, whether or not the load worked.
    /// </summary>
    private async Task<bool> LoadNews()
    {
        loadTries++;
        if (zalrarelEvent == null)
        {
            return false;
        }

        try
        {
            var news = await AppSessionUtil.getEvnezaService().GetEventNewsAsync(zalrarelEvent.id);

            zalrarelEvent.News = news;
            if (newsContainer != null)
            {
                newsContainer.Children.Clear();
                var newsButton = ViewUtil.getOneImageButtonLayoutRedesign(
                    zalrarelEvent.GetLocalizedString("label.News"),
                    true, false,
                    Configuration.CONTENT_BACKGROUND_COLOR,
                    primaryColor,
                    Colors.Transparent);
                newsButton.StyleId = ButtonUtil.NEXT_ICON;

                var newsButtonTap = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        await App.PushAsync(new EventNews(zalrarelEvent), true);
                    })
                };
                newsButton.GestureRecognizers.Add(newsButtonTap);

                // The header and the preview are added only when there is news, so the container
                // stays empty otherwise.
                if (news.Count > 0)
                {
                    newsContainer.Children.Add(newsButton);

                    // The most recently published item is the one previewed.
                    var orderedList = news.OrderByDescending(n => n.Date_published);
                    var firstNew = orderedList.First();
                    var newsText = new Grid
                    {
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 15),
                        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) }
                        },
                        RowDefinitions = {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto },
                        }
                    };

                    newsText.Add(new Label
                    {
                        Text = firstNew.Title,
                        FontSize = AppUtil.FontSizeName,
                        TextColor = AppUtil.COLOR_TEXT,
                        FontAttributes = FontAttributes.Bold
                    }, 0, 0);

                    var strippedDescription = StripHtml(firstNew.Description);
                    var displayedDescription = string.Empty;
                    // Long descriptions are cut to 100 characters and marked with " ...". Example:
                    // a 130-character text shows its first 100 characters, trimmed, plus " ...".
                    if (strippedDescription.Length >= 100)
                    {
                        displayedDescription = strippedDescription.Substring(0, 100).Trim() + " ...";
                    }
                    else
                    {
                        displayedDescription = strippedDescription.Trim();
                    }

                    newsText.Add(new Label
                    {
                        Text = displayedDescription,
                        TextColor = AppUtil.COLOR_TEXT,
                        FontSize = AppUtil.FontSizeName
                    }, 0, 1);

                    newsText.Add(new Label
                    {
                        Text = firstNew.Date_published.ToString("ddd dd MMM yyyy"),
                        FontSize = AppUtil.FontSizeDetails,
                        TextColor = AppUtil.COLOR_EXTRA_TEXT,
                    }, 0, 2);

                    var newsTextTap = new TapGestureRecognizer
                    {
                        Command = new DebounceCommand(async () =>
                        {
                            await App.PushAsync(new NewsDetailScreen(firstNew, zalrarelEvent), true);
                        })
                    };
                    newsText.GestureRecognizers.Add(newsTextTap);

                    newsContainer.Children.Add(newsText);
                }
            }
        }
        catch (WebException)
        {
            // Network errors wait loadTries seconds before the next attempt. Example: after the
            // first call fails the wait is 1 s, after the second 2 s.
            if (loadTries < 5)
            {
                await Task.Delay(loadTries * 1000);
                await LoadNews();
            }
        }
        catch (Exception ex)
        {
            var d = new Dictionary<string, string>
            {
                {"where", GetType().Name},
            };
            App.ErrorTracker?.LogException(ex, report: true, data: d);
            // Other errors are logged and wait loadTries × 5 seconds before retrying, within the
            // same limit of 5 calls.
            if (loadTries < 5)
            {
                await Task.Delay(loadTries * 5000);
                await LoadNews();
            }
        }
        return true;
    }

    /// <summary>
    /// Fetches the event's questions and rebuilds questionList; with no question categories
    /// configured every question is kept, otherwise each question decides with ShouldShow.
    /// </summary>
    private async Task LoadQuests()
    {
        var service = AppSessionUtil.getEvnezaService();
        try
        {
            var questions = await service.GetEventQuestionAsync(zalrarelEvent.id);
            var getQuestions = questions.Response;

            // The list is cleared only after a successful fetch, so a failed request leaves the
            // previous questions in place.
            questionList.Clear();
            foreach (var quest in getQuestions)
            {
                if (zalrarelEvent.question_categories.Count == 0 || quest.ShouldShow(zalrarelEvent.question_categories))
                {
                    questionList.Add(quest);
                }
            }
        }
        catch (Exception ex)
        {
            var d = new Dictionary<string, string>
            {
                {"where", "EventHome.AfterAppearing"},
                {"event_id", zalrarelEvent.id.ToString()}
            };
            App.ErrorTracker.LogException(ex, report: true, data: d);
        }
    }

    /// <summary>
    /// Reloads the schedule only when the home page shows the upcoming schedule or the speakers
    /// button, then re-merges meetings and updates the upcoming item.
    /// </summary>
    private async Task LoadSchedule()
    {
        if (zalrarelEvent.show_upcoming_schedule_on_home || zalrarelEvent.settings.show_speakers_list == 2)
        {
            var service = AppSessionUtil.getEvnezaService();
            try
            {
                var schedules = (await service.GetEventProgramAsync(zalrarelEvent))?.Response?.Result;

                if (zalrarelEvent.ScheduleItems != null)
                {
                    // The existing list is cleared on a background task and kept as the same
                    // object; a missing list is created instead.
                    await Task.Run(() =>
                    {
                        zalrarelEvent.ScheduleItems.Clear();
                    });
                }
                else
                {
                    zalrarelEvent.ScheduleItems = new List<EventSchedule>();
                }

                if (schedules != null)
                {
                    foreach (var schedule in schedules)
                    {
                        zalrarelEvent.ScheduleItems.Add(schedule);
                    }
                }

                MergeMeetings(zalrarelEvent.ScheduleItems);

                zalrarelEvent.UpdateUpcomingItem();
            }
            catch (Exception ex)
            {
                var d = new Dictionary<string, string>
                    {
                        {"where", "EventHome.AfterAppearing"},
                        {"event_id", zalrarelEvent.id.ToString()}
                    };
                App.ErrorTracker.LogException(ex, report: true, data: d);
            }
        }
    }

    /// <summary>
    /// Inserts each meeting with state 1 into the schedule as a synthetic item, just before the
    /// first item that starts at or after it, or at the end. Items inserted by the previous call
    /// are removed first, so repeated calls do not add duplicates.
    /// </summary>
    private void MergeMeetings(IList<EventSchedule> scheduleList)
    {
        foreach (var merged in mergedMeetingItems)
        {
            scheduleList.Remove(merged);
        }
        mergedMeetingItems.Clear();
        if (this.meetings.Count > 0)
        {
            foreach (var m in this.meetings)
            {
                var inserted = false;

                if (m.state == 1)
                {
                    var fakeScheduleItem = m.FakeScheduleItem(zalrarelEvent, RootModel.Root.CurrentUser.Id);
                    // Keeps start order when the list is already sorted. Example: items at 9:00
                    // and 11:00 and a 10:00 meeting put the meeting at index 1.
                    for (int i = 0; i < scheduleList.Count; i++)
                    {
                        var sm = scheduleList[i];
                        if (sm.start_utc >= m.start_utc)
                        {
                            scheduleList.Insert(i, fakeScheduleItem);
                            mergedMeetingItems.Add(fakeScheduleItem);
                            inserted = true;
                            break;
                        }
                    }

                    if (!inserted)
                    {
                        scheduleList.Add(fakeScheduleItem);
                        mergedMeetingItems.Add(fakeScheduleItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads meetings only when the upcoming schedule is shown, merges them into the loaded
    /// schedule and recomputes the upcoming item; it runs after LoadSchedule so the schedule is
    /// there to merge into.
    /// </summary>
    private async Task LoadMeetings()
    {
        if (zalrarelEvent.show_upcoming_schedule_on_home)
        {
            try
            {
                meetings = await AppSessionUtil.getEvnezaService().GetMeetingsAsync(zalrarelEvent.id, false);
                MergeMeetings(zalrarelEvent.ScheduleItems);

                zalrarelEvent.UpdateUpcomingItem();
            }
            catch (Exception ex)
            {
                var d = new Dictionary<string, string>
                {
                    {"where", "EventHome.AfterAppearing"},
                    {"event_id", zalrarelEvent.id.ToString()}
                };
                App.ErrorTracker.LogException(ex, report: true, data: d);
            }
        }
    }

    /// <summary>
    /// Shows each enrichment button only when the user has joined and its category is visible,
    /// refreshes the labels, and hides the whole grid when no button, vote link or live voting is
    /// available.
    /// </summary>
    private void UpdateEnrichmentButtons()
    {
        int haveVisibleEnrichments = 0;
        foreach (var i in enrichButtons.Keys)
        {
            if (zalrarelEvent.Enrichment_Categories != null && zalrarelEvent.Enrichment_Categories.ContainsKey(i))
            {
                var ec = zalrarelEvent.Enrichment_Categories[i];
                // A button counts toward the total only when it is actually shown; categories
                // missing from the event's data are hidden.
                enrichButtons[i].IsVisible = zalrarelEvent.joined && ec.IsVisible;
                enrichButtons[i].Label.Text = zalrarelEvent.EnrichmentCategoryLabel(i);
                if (enrichButtons[i].IsVisible)
                {
                    haveVisibleEnrichments++;
                }
            }
            else
            {
                enrichButtons[i].IsVisible = false;
            }
        }
        // Vote and live voting add to the count even for users who have not joined. Example: not
        // joined with a vote URL gives a count of 1, so the grid shows with only the vote column
        // widened.
        if (!string.IsNullOrWhiteSpace(zalrarelEvent.settings.vote_url))
        {
            haveVisibleEnrichments++;
        }
        if (zalrarelEvent.hasLiveVoting)
        {
            haveVisibleEnrichments++;

            liveVoteButtonLayout.Label.Text = zalrarelEvent?.settings?.vote_label;
        }

        voteButtonLayout.IsVisible = !string.IsNullOrWhiteSpace(zalrarelEvent.settings.vote_url);
        liveVoteButtonLayout.IsVisible = zalrarelEvent.hasLiveVoting;

        if (enrichContainer != null)
        {
            enrichContainer.IsVisible = haveVisibleEnrichments > 0;
        }
    }

    /// <summary>
    /// Fills the avatar slots with a shuffled selection of top participants, so the preview varies
    /// between loads; tapping an avatar opens that participant's profile.
    /// </summary>
    private async Task LoadParticipants()
    {
        if (zalrarelEvent.settings.disable_participants_list)
        {
            return;
        }

        try
        {
            // Hidden participants are included only when the event allows this user to see them.
            var eventParticipants = await AppSessionUtil.getEvnezaService().GetEventParticipantsAsync(zalrarelEvent.id, AppUtil.ParticipantsFilter.top_N, null, true, include_hidden: zalrarelEvent.CanViewHiddenParticipants);

            participantsPreview.IsVisible = true;
            var loadList = eventParticipants?.Result == null ? new List<EventParticipant>() : new List<EventParticipant>(eventParticipants.Result);
            loadList.Shuffle();

            // index walks the slots and pindex counts down from PARTICIPANT_COUNT, so at most that
            // many avatars are set. Example: 3 participants fill slots 0 to 2 and leave slots 3
            // and 4 as placeholders.
            int index = 0, pindex = PARTICIPANT_COUNT;
            foreach (var item in loadList)
            {
                var participant = participantsPreview.Children[index] as FFImageLoading.Maui.CachedImage;
                if (participant != null)
                {
                    participant.Source = item.Image_url;
                    // On later loads the existing recognizer is reused and only its parameter is
                    // swapped, so taps do not stack up.
                    var pgr = participant.GestureRecognizers.FirstOrDefault() as TapGestureRecognizer;
                    if (pgr != null)
                    {
                        pgr.CommandParameter = item;
                    }
                    else
                    {
                        var participantGesture = new TapGestureRecognizer
                        {
                            CommandParameter = item,
                            Command = new DebounceCommand(async (p) =>
                            {
                                await App.PushAsync(new ProfileScreen(p as EventParticipant, zalrarelEvent), true);
                            })
                        };
                        participant.GestureRecognizers.Add(participantGesture);
                    }

                    pindex--;
                    if (pindex <= 0)
                    {
                        break;
                    }
                    index++;
                }
            }

            await UpdateWaitingRoomCount();
        }
        catch (Exception ex)
        {
            // On failure the whole preview row is hidden and the error is logged.
            participantsPreview.IsVisible = false;
            var d = new Dictionary<string, string>
            {
                {"where", "EventHome.AfterAppearing"},
                {"event_id", zalrarelEvent.id.ToString()}
            };
            App.ErrorTracker.LogException(ex, report: true, data: d);
        }
    }

    /// <summary>
    /// Builds a row with the asker's round photo, or the no-avatar image for anonymous questions,
    /// next to the question text.
    /// </summary>
    private Grid GetQuestionLayout(AskedQuestion askedQuestion)
    {
        var askedByPhoto = new FFImageLoading.Maui.CachedImage
        {
            HeightRequest = AppUtil.USER_ICON_SIZE,
            WidthRequest = AppUtil.USER_ICON_SIZE,
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            LoadingPriority = LoadingPriority.Lowest,
            LoadingPlaceholder = ImageSource.FromFile("placeholder.png"),
            ErrorPlaceholder = ImageSource.FromFile("no_avatar.png"),
            Transformations = { new CircleTransformation() },
        };

        var askedByMessage = new Label
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalTextAlignment = TextAlignment.Start,
            FontSize = AppUtil.FontSizeName,
            TextColor = AppUtil.COLOR_TEXT,
        };

        if (askedQuestion.anonymous)
        {
            askedByPhoto.Source = ImageSource.FromFile("no_avatar.png");
        }
        else
        {
            askedByPhoto.Source = askedQuestion.asker.Image_url;
        }
        // Newlines become spaces and each pair of spaces becomes one in a single pass. Example:
        // four spaces end up as two.
        var content = askedQuestion.content.Replace("\n", " ").Replace("\r", " ").Replace("  ", " ");
        // Texts over 150 characters keep the first 147 and add "...", so the shown text is 150
        // characters long.
        askedByMessage.Text = content.Length > 150 ? content.Substring(0, 147) + "..." : content;

        var questLayout = new Grid
        {
            BackgroundColor = questsBgColor,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, 5, 0, 15),
            RowSpacing = 0,
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
            ColumnDefinitions = new ColumnDefinitionCollection {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
        };

        questLayout.Add(askedByPhoto, 0, 0);
        questLayout.Add(askedByMessage, 1, 0);
        return questLayout;
    }

    /// <summary>
    /// Picks the first screen for an event: the closed screen, the loading page when required
    /// enrichments or a welcome screen are pending, and otherwise a new home page.
    /// </summary>
    public static async Task GoToEventHome(Event zalrarelEvent, bool fromCommunity = false, Color communityColor = null)
    {
        if (zalrarelEvent.closed)
        {
            await App.PushAsync(new EventClosedScreen(zalrarelEvent), true);
        }
        else if(zalrarelEvent.open_required_enrichments_count > 0 || zalrarelEvent.ShowWelcomeScreen)
        {
            await App.PushAsync(new LoadingEventPage(zalrarelEvent, fromCommunity, communityColor), true);
        }
        else
        {
            await App.PushAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor), true);
        }
    }

    /// <summary>
    /// Builds the location block: a globe icon spanning three rows next to the upper-cased name,
    /// address and city, with blank address or city lines hidden.
    /// </summary>
    private Grid CreateEventLocationGrid()
    {
        var layout = new Grid();

        layout.RowDefinitions = new RowDefinitionCollection {
            new RowDefinition {Height=GridLength.Auto},
            new RowDefinition {Height=GridLength.Auto},
            new RowDefinition {Height=GridLength.Auto},
        };
        layout.ColumnDefinitions = new ColumnDefinitionCollection {
            new ColumnDefinition{Width=GridLength.Auto},
            new ColumnDefinition{Width=new GridLength(1, GridUnitType.Star)},
        };
        layout.RowSpacing = 0;
        layout.Margin = new Thickness(0, 10, 0, 10);

        layout.BackgroundColor = Colors.White;

        var img = new Image
        {
            HeightRequest = 15,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("globe.png"),
            Margin = new Thickness(0, 0, 10, 0)
        };

        var nameLabel = new Label
        {
            Text = zalrarelEvent.location_name?.ToUpper(),
            TextColor = Colors.Black,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };

        var label1 = new Label
        {
            TextColor = Colors.Gray,
            Opacity = 1,
            FontSize = 13,
            Text = zalrarelEvent.location_address
        };

        if (String.IsNullOrWhiteSpace(label1.Text))
        {
            label1.IsVisible = false;
        }

        var label2 = new Label
        {
            TextColor = Colors.Gray,
            Opacity = 1,
            FontSize = 13,
            Text = zalrarelEvent.location_city
        };

        if (String.IsNullOrWhiteSpace(label2.Text))
        {
            label2.IsVisible = false;
        }

        // Rows are added only when there is a name, address or city; otherwise an empty grid with
        // its margins is returned.
        if (label1.IsVisible || label2.IsVisible || !String.IsNullOrEmpty(zalrarelEvent.location_name))
        {
            layout.Add(img, 0, 0);

            layout.Add(nameLabel, 1, 0);
            layout.Add(label1, 1, 1);
            layout.Add(label2, 1, 2);
            layout.SetRowSpan(img, 3);
        }
        return layout;
    }

    /// <summary>
    /// Saves a pending answer for the form under the given id and the current user; errors are
    /// logged and not rethrown, so the caller goes on to load the form.
    /// </summary>
    private async Task SaveAllForms(int formId, Guid formAnswerId)
    {
        var service = AppSessionUtil.getEvnezaService();
        var fAnswer = new FormAnswerModel
        {
            id = formAnswerId,
            form_id = formId,
            event_id = zalrarelEvent.id,
            user_id = service.CurrentUser.Id,
            status = FormStatus.pending
        };

        try
        {
            await service.SaveAllForms(fAnswer);
        }
        catch (Exception ex)
        {
            var d = new Dictionary<string, string>
            {
                {"where", GetType().Name},
            };
            App.ErrorTracker.LogException(ex, report: true, data: d);
        }
    }
}
