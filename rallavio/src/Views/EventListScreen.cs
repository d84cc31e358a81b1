/*
 * Agenda page for one event that lists its subevents under two tabs, upcoming and all. The
 * constructor builds a header, the tab bar and the list in that order. It keeps the tab bar and
 * the list in fields so that the tab handler and AfterReappear can swap the list's ItemsSource
 * later. Upcoming items come from GetUpcomingEvents, sorted by UTC start ascending, while the all
 * tab shows every subevent sorted by start descending. Each row is an EventListCell, and a
 * selected row is cleared and passed with the parent event to App.NavigateToCommunityEvent.
 */
using Acr.UserDialogs;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static rallavio.Util.AppUtil;
using Color = Microsoft.Maui.Graphics.Color;

namespace rallavio.Views
{
    public class EventListScreen : ZALRARELContentPage
    {

        /// <summary>
        /// Parent event whose Subevents feed both tabs and whose localized strings label the title
        /// and the tabs.
        /// </summary>
        private readonly Event _zalrarelEvent;
        /// <summary>
        /// Assigned in CreateEventList, and read by the tab handler and AfterReappear, which both
        /// expect it to be set.
        /// </summary>
        private ListView _eventList;

        /// <summary>
        /// Assigned in CreateTabBar, and its SelectedTab decides which list is shown.
        /// </summary>
        protected ScrollTabBar scrollBar;

        /// <summary>
        /// Static, so it holds the primary color of the most recently constructed screen and is
        /// shared by every instance.
        /// </summary>
        public static Color PrimaryColor { get; set; }

        public EventListScreen(Event ev)
        {
            _zalrarelEvent = ev;
            PrimaryColor = ev.PrimaryColor;
            // The system bar is hidden because the bar from NavigationUtil sits first in the
            // page's own stack.
            NavigationPage.SetHasNavigationBar(this, false);
            var navBar = new NavigationUtil().Navigate(true, ev.PrimaryColor,
                _zalrarelEvent.GetLocalizedString("label.events-agenda"));

            var stack = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                Children = { navBar, CreateTabBar(), CreateEventList() },
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR
            };

            Content = stack;
        }

        public override Task<bool> AfterReappear()
        {
            // With no selected tab text or no event there is nothing to refresh, so the call only
            // defers to the base page.
            if (string.IsNullOrEmpty(scrollBar?.SelectedTab?.Text) || _zalrarelEvent == null)
                return base.AfterReappear();

            // The tab is identified by its localized text here, compared against the same key the
            // upcoming tab was labelled with, and any other text falls back to the all-events
            // order.
            if (scrollBar.SelectedTab.Text == _zalrarelEvent.GetLocalizedString("label.upcoming"))
            {
                _eventList.ItemsSource = GetUpcomingEvents();
            }
            else
            {
                // The source is rebuilt on each reappear, so the list reflects the current
                // Subevents collection and the current clock.
                _eventList.ItemsSource =
                    _zalrarelEvent.Subevents.OrderByDescending(x => x.start);
            }

            return base.AfterReappear();
        }

        private View CreateTabBar()
        {
            var tabs = new List<ScrollTabBarButton>();

            // Each tab binds its Text and IsActive to its own model, so the first tab starts
            // active and the second starts with the model's default.
            var tabModel = new ScrollTabBarModel
            {
                Value = _zalrarelEvent.GetLocalizedString("label.upcoming"),
                IsActive = true
            };

            var upcomingTab = new ScrollTabBarButton(_zalrarelEvent.SecondaryColor)
            {
                BindingContext = tabModel,
            };

            upcomingTab.SetBinding(ScrollTabBarButton.TextProperty, "Value");
            upcomingTab.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");

            tabs.Add(upcomingTab);

            tabModel = new ScrollTabBarModel
            {
                Value = _zalrarelEvent.GetLocalizedString("label.all-events"),
            };

            var allTab = new ScrollTabBarButton(_zalrarelEvent.SecondaryColor)
            {
                BindingContext = tabModel,
            };

            allTab.SetBinding(ScrollTabBarButton.TextProperty, "Value");
            allTab.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");

            tabs.Add(allTab);

            scrollBar = new ScrollTabBar
            {
                HeightRequest = AppUtil.TAB_BAR_HEIGHT,
                Tabs = tabs,
            };

            // A reference comparison with the upcoming button picks that list, and every other
            // selection shows all subevents with the newest start first.
            scrollBar.OnTabSelected += (sender, e) =>
            {
                if (ReferenceEquals(upcomingTab, scrollBar.SelectedTab))
                    _eventList.ItemsSource = GetUpcomingEvents();
                else
                    _eventList.ItemsSource =
                        _zalrarelEvent.Subevents.OrderByDescending(x => x.start);
            };

            return scrollBar;
        }

        private List<Event> GetUpcomingEvents()
        {
            // A subevent is kept until one day after its UTC end. For example, one that ended
            // yesterday at 10:00 UTC still shows at 09:00 UTC today, because its end plus a day,
            // today at 10:00, is later than now.
            return _zalrarelEvent.Subevents.Where(x => x.end_utc.AddDays(1) > DateTime.UtcNow).OrderBy(x => x.start_utc).ToList();
        }

        /// <summary>
        /// Row template built for each Event item. The name comes from a binding, while the date,
        /// place, image and the arrow and check icons are set in OnBindingContextChanged.
        /// </summary>
        public class EventListCell : ViewCell
        {
            readonly Label _eventDate;
            readonly Label _eventName;
            readonly Label _eventPlace;
            CachedImage _eventImage;
            ColorizedImage joinedCheck;
            readonly Image _arrow;


            public EventListCell()
            {
                var bookImage = CreateBox();

                // Bound to the item's name property, and OnBindingContextChanged uppercases
                // whatever text it holds at that point.
                _eventName = new Label { TextColor = COLOR_TEXT, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, FontAttributes = FontAttributes.Bold, Opacity = 1 };
                _eventName.SetBinding(Label.TextProperty, "name");

                _eventPlace = new Label { TextColor = COLOR_TEXT, FontSize = 12, Opacity = .8 };

                _eventDate = new Label { TextColor = COLOR_TEXT, FontSize = 12, Opacity = .8 };

                var labelStack = new StackLayout
                {
                    Children = { _eventName, _eventDate, _eventPlace },
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                _arrow = new Image
                {
                    HeightRequest = 20,
                    Opacity = 0.8,
                    Source = "arrow_event.png",
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End
                };

                joinedCheck = new ColorizedImage
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    HeightRequest = 25,
                    WidthRequest = 25,
                    Aspect = Aspect.Fill,
                    Source = "checkmark.png"
                };

                // These three bindings take the whole Event: the check shows for joined or
                // unregistered items, and unregistered items get the cancel icon tinted red.
                joinedCheck.SetBinding(VisualElement.IsVisibleProperty, ".", converter: new Converters.TypeValueConverter<Event, bool>(e => e != null && (e.joined || e.unregistered)));
                joinedCheck.SetBinding(Image.SourceProperty, ".", converter: new Converters.TypeValueConverter<Event, string>(e => e != null && e.unregistered ? "ic_cancel.png" : "checkmark.png"));
                joinedCheck.SetBinding(ColorizedImage.ColorProperty, ".", converter: new Converters.TypeValueConverter<Event, Color>(e => e != null && e.unregistered ? Colors.Red : null));

                // Three columns hold the image, the text filling the remaining width, and an icon.
                // There are four rows, and the last is fixed at one unit tall for the separator.
                Grid grid = new Grid
                {
                    ColumnSpacing = 10,
                    RowSpacing = 8,
                    Padding = new Thickness(8, 8, 8, 0),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    ColumnDefinitions = {
                                                new ColumnDefinition { Width = GridLength.Auto },
                                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                new ColumnDefinition { Width = GridLength.Auto }
                                            },

                    RowDefinitions = {
                                        new RowDefinition { Height = GridLength.Auto },
                                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                        new RowDefinition { Height = GridLength.Auto },
                                        new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }
                                    },
                };

                var sep = new BoxView { HeightRequest = 1, Color = COLOR_LIST_SEPARATOR, Opacity = 0.8 };

                grid.Add(bookImage, 0, 0);
                Grid.SetRowSpan(bookImage, 3);

                grid.Add(labelStack, 1, 1);
                Grid.SetRowSpan(labelStack, 2);

                grid.Add(_arrow, 2, 0);
                Grid.SetRowSpan(_arrow, 3);

                // The arrow and the check share the same right-hand cell, and the rules in
                // OnBindingContextChanged decide which of them shows.
                grid.Add(joinedCheck, 2, 0);
                Grid.SetRowSpan(joinedCheck, 3);

                // The separator fills the one-unit bottom row across all three columns.
                grid.Add(sep, 0, 3);
                Grid.SetColumnSpan(sep, 3);

                View = grid;
            }

            private View CreateBox()
            {
                // The source is set later from icon_url. Downloads are cached for 30 days and
                // retried once after 5000 ms, with the same placeholder shown while loading and on
                // error.
                _eventImage = new SvgCachedImage
                {
                    WidthRequest = 80,
                    HeightRequest = 80,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 1,
                    RetryDelay = 5000,
                    LoadingPlaceholder = "placeholder.png",
                    ErrorPlaceholder = "placeholder.png",
                    Aspect = Aspect.AspectFill,
                };

                var contentView = new ContentView
                {
                    WidthRequest = 80,
                    HeightRequest = 80,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Content = _eventImage
                };

                return contentView;
            }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();

                // A binding context that is not an Event leaves the cell untouched.
                var zalrarelEvent = BindingContext as Event;

                if (zalrarelEvent == null)
                    return;

                _eventDate.Text = zalrarelEvent.ShortDateString.ToUpper();

                // The place reads as the location name followed by the city, and the label is
                // hidden when there is no location name.
                if (!string.IsNullOrEmpty(zalrarelEvent.location_name))
                    _eventPlace.Text = $"{zalrarelEvent.location_name}, {zalrarelEvent.location_city}";
                else
                    _eventPlace.IsVisible = false;

                if (!string.IsNullOrEmpty(_eventName.Text))
                    _eventName.Text = _eventName.Text.ToUpper();

                if (!string.IsNullOrEmpty(_eventPlace.Text))
                    _eventPlace.Text = _eventPlace.Text.ToUpper();

                // These arrow rules only ever hide it. The arrow is hidden when there is no
                // networking, no signup URL and no signup HTML, and also when the item is joined.
                if (!zalrarelEvent.networking_enabled && string.IsNullOrEmpty(zalrarelEvent.Signup_Url) && IsEmptyText(zalrarelEvent.signup_html))
                    _arrow.IsVisible = false;

                if (zalrarelEvent.joined)
                    _arrow.IsVisible = false;

                if (!zalrarelEvent.can_join_or_register && !zalrarelEvent.joined)
                {
                    _arrow.IsVisible = false;
                    joinedCheck.IsVisible = false;
                }

                // This check runs last, so unregistered wins. An item with can_join_or_register
                // false, joined false and unregistered true has its check hidden just above, then
                // shown again here with the red cancel icon.
                if (zalrarelEvent?.unregistered == true)
                {
                    _arrow.IsVisible = false;
                    joinedCheck.Source = "ic_cancel.png";
                    joinedCheck.Color = Colors.Red;
                    joinedCheck.IsVisible = true;
                }

                _eventImage.Source = zalrarelEvent.icon_url;

            }
        }

        private View CreateEventList()
        {

            _eventList = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemsSource = GetUpcomingEvents(),
                ItemTemplate = new DataTemplate(typeof(EventListCell)),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR
            };


            // Clearing the selection lets the same row be tapped again, and because clearing
            // raises ItemSelected with null, the null check ignores that second event.
            _eventList.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem != null)
                {
                    // The `as` cast yields null for any item that is not an Event, and that null
                    // is passed on unchanged.
                    OnEventTap(e.SelectedItem as Event);
                    _eventList.SelectedItem = null;
                }
            };

            return _eventList;
        }

        /// <summary>
        /// Async void, so callers return before navigation finishes.
        /// </summary>
        async void TapAction(Event obj)
        {
            await App.NavigateToCommunityEvent(_zalrarelEvent, obj);
        }

        public void OnEventTap(Event tappedEv)
        {
            TapAction(tappedEv);
        }
    }
}
