/*
 * Shows an event's speakers as a searchable list. After the screen is pushed, AfterPush loads the
 * event program, gathers the speakers of every schedule entry, passes them through
 * Speaker.FilterList and keeps the result in allSpeakers. getPageContent then copies them into the
 * observable speakerList, hides the loading indicator and adds a SpeakersList whose rows are
 * SpeakerCell instances bound to each Speaker. A search refills speakerList in place from
 * allSpeakers, so the ListView follows through the collection's change notifications, and tapping
 * a row opens that speaker.
 */
using rallavio.Util;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using Newtonsoft.Json;

using Sentry;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading;

namespace rallavio
{
    /// <summary>
    /// One list row: a round speaker photo in an auto-width left column, with name, position and
    /// company stacked in the remaining width, and a one-unit divider row underneath.
    /// </summary>
    public class SpeakerCell : ZALRARELCell
    {
        /// <summary>
        /// Set by the SpeakersList item template for each cell it creates.
        /// </summary>
        public Event Event;
        Label positionLabel;
        Label companyLabel;

        public SpeakerCell(Color primaryColor)
        {
            FFImageLoading.Maui.CachedImage imgAuthor = new FFImageLoading.Maui.CachedImage { HeightRequest = AppUtil.USER_ICON_SIZE, WidthRequest = AppUtil.USER_ICON_SIZE, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, CacheDuration = TimeSpan.FromDays(30), RetryCount = 2, RetryDelay = 5000, ErrorPlaceholder = "no_speaker.png", LoadingPlaceholder = "placeholder.png", Aspect = Aspect.AspectFit, BitmapOptimizations = true, Margin = new Thickness(AppUtil.SPACE_UNIT, 5, 0, 5) };

            imgAuthor.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation());
            // A null or empty photo_url is mapped to the local no_speaker.png, so a speaker
            // without a photo shows the same image as a failed download does through
            // ErrorPlaceholder.
            imgAuthor.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, nameof(Speaker.photo_url), BindingMode.Default, new Converters.TypeValueConverter<string, string>(a => string.IsNullOrEmpty(a) ? "no_speaker.png" : a));

            Label nameLabel = new Label { FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT, MinimumHeightRequest = 15, HorizontalOptions = LayoutOptions.Start };
            nameLabel.SetBinding(Label.TextProperty, nameof(Speaker.name));

            positionLabel = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT, MinimumHeightRequest = 12, HorizontalOptions = LayoutOptions.Start };
            positionLabel.SetBinding(Label.TextProperty, nameof(Speaker.position));

            companyLabel = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT, MinimumHeightRequest = 12, HorizontalOptions = LayoutOptions.Start };
            companyLabel.SetBinding(Label.TextProperty, nameof(Speaker.company));

            StackLayout titleBox = new StackLayout
            {
                Padding = new Thickness(0, 5, AppUtil.SPACE_UNIT, 5),
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    nameLabel,
                    positionLabel,
                    companyLabel
                }
            };

            // Row 0 holds the photo and text; row 1 has an absolute height of 1 and holds only the
            // divider.
            Grid grid = new Grid { Padding = 0, ColumnSpacing = AppUtil.SPACE_UNIT, HorizontalOptions = LayoutOptions.Fill };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Absolute) });

            grid.Add(imgAuthor, 0, 0);
            grid.Add(titleBox, 1, 0);

            #region Divider
            var divider = new BoxView() { BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR, HeightRequest = 1 };
            grid.Add(divider, 0, 1);
            // Spanning both columns makes the divider run under the photo as well as the text.
            Grid.SetColumnSpan(divider, 2);
            #endregion

            View = grid;
        }

        /// <summary>
        /// Runs after the bindings set above have had a chance to update the labels for the new
        /// Speaker.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // An empty or whitespace position would otherwise leave a blank line of at least 12
            // units between name and company; the company label stays visible even when empty.
            positionLabel.IsVisible = !string.IsNullOrWhiteSpace(positionLabel.Text);
        }
    }

    /// <summary>
    /// Built-in separators are off because each SpeakerCell draws its own divider, and uneven rows
    /// are needed since cells differ in height depending on whether the position line is shown.
    /// </summary>
    public class SpeakersList : ListView
    {
        public SpeakersList(ObservableCollection<Speaker> entries, Event _event)
        {
            // The parsed colour is handed to every cell the template creates.
            var primaryColor = ViewUtil.parseColor(_event.settings.primary_color);

            SeparatorVisibility = SeparatorVisibility.None;
            BackgroundColor = Colors.White;

            ItemsSource = entries;

            HasUnevenRows = true;

            // The template runs once per realised row, giving each new cell a reference to the
            // event.
            ItemTemplate = new DataTemplate(() => { return new SpeakerCell(primaryColor) { Event = _event }; });
        }
    }

    public class SpeakersListScreen : ZALRARELContentPage
    {
        Event zalrarelEvent;
        StackLayout navigationLayout = null;
        ActivityIndicator indicator;
        StackLayout stl1;

        /// <summary>
        /// Full speaker set from the last successful load; every search starts again from it, while
        /// speakerList holds only what is on screen.
        /// </summary>
        List<Speaker> allSpeakers;

        /// <summary>
        /// Stays null until getPageContent runs.
        /// </summary>
        public ObservableCollection<Speaker> speakerList { get; set; }

        SearchBar searchTxt;

        public SpeakersListScreen(Event _event)
        {
            HideSoftInputOnTapped = true;
            zalrarelEvent = _event;
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate(true, _event.PrimaryColor, zalrarelEvent.GetLocalizedString("label.speakers"));

            // The indicator is the only child of stl1 until the list view is added after loading.
            ViewUtil.ShowIndicator(indicator);

            stl1 = new StackLayout
            {
                Padding = new Thickness(0, 7, 0, 0),
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children = {
                    indicator
                }
            };

            searchTxt = new SearchBar { Placeholder = zalrarelEvent.GetLocalizedString("label.zoken"), HeightRequest = 30, StyleId = ButtonUtil.EXHIBITORS_SEARCH, TextColor = Colors.DarkGray };
            // Submitting the search filters the list and then asks for the keyboard to close; the
            // hide call is started but not awaited.
            searchTxt.SearchCommand = new Command(() =>
            {
                PerformSearch(searchTxt.Text);

                searchTxt.HideSoftInputAsync(CancellationToken.None);
            });

            // Typing alone does not filter; the handler below only reacts when the box becomes
            // blank.
            searchTxt.TextChanged += SearchTxt_TextChanged;

            Border entryBorder = AppUtil.GetEntryBaseLayout(searchTxt);
            entryBorder.BackgroundColor = Colors.White;
            entryBorder.HorizontalOptions = LayoutOptions.FillAndExpand;

            StackLayout searchLayout = new StackLayout
            {
                Padding = new Thickness(15, 10),
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Children = { entryBorder }
            };

            this.Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 2,
                Children = { navigationLayout, searchLayout, stl1 }
            };
        }

        private void SearchTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box restores the full list without needing a submit.
            if (string.IsNullOrWhiteSpace(searchTxt.Text))
            {
                PerformSearch("");
            }
        }

        void PerformSearch(string query)
        {
            // The null-conditional keeps a search typed before loading finishes from throwing
            // here.
            speakerList?.Clear();

            // The query is lowered once, and each field is lowered before Contains, so matching
            // ignores case.
            query = query?.Trim()?.ToLower();

            if (allSpeakers != null)
            {
                // Only speakers whose listed flag is true are kept, and a blank query matches all
                // of them. Results are sorted by order, then name, and grouped by id keeping the
                // first of each group, so a speaker who appears under several schedule entries is
                // shown once at its earliest sorted position: copies of id 7 with order 2 and 5
                // leave only the order 2 copy.
                var matches = allSpeakers.Where(e => e?.listed == true).Where(e =>
    string.IsNullOrWhiteSpace(query) ||
    e?.name?.ToLower()?.Contains(query) == true ||
    e?.company?.ToLower().Contains(query) == true ||
    e?.position?.ToLower().Contains(query) == true ||
    e?.extra?.ToLower().Contains(query) == true
).OrderBy(e => e.order).ThenBy(e => e.name).GroupBy(e => e.id).Select(g => g.FirstOrDefault());

                if (matches != null)
                {
                    foreach (Speaker s in matches)
                    {
                        speakerList.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the list is shown; on any failure the exception is captured, handed to
        /// ProcessException, and false is returned.
        /// </summary>
        public override async Task<bool> AfterPush()
        {
            EvnezaService app = AppSessionUtil.getEvnezaService();

            // Cleared first so an exception from an earlier attempt is not reported again.
            CapturedNormalException = null;
            CapturedWebException = null;

            try
            {
                APIResponse<EventScheduleResult> res1 = await app.GetEventProgramAsync(zalrarelEvent, false);
                List<Speaker> speakers = new List<Speaker>();

                // Every schedule entry adds its own speakers, so the same person can be added more
                // than once here.
                foreach (EventSchedule schedule in res1.Response.Result)
                {
                    speakers.AddRange(schedule.speakers);
                }

                this.allSpeakers = Speaker.FilterList(speakers);

                // The first display uses FilterList's result as is; the listed filter, ordering
                // and de-duplication from PerformSearch only take effect once a search runs.
                getPageContent(app, allSpeakers);

                return true;
            }
            catch (WebException webEx)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(webEx);
            }
            catch (Exception generalEx)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(generalEx);
            }

            await ProcessException(true, true);
            return false;
        }

        private void getPageContent(EvnezaService s, List<Speaker> speakers)
        {
            speakerList = new ObservableCollection<Speaker>();

            foreach (Speaker speaker in speakers)
            {
                speakerList.Add(speaker);
            }

            // Create the ListView.
            ListView speakerListView = new SpeakersList(speakerList, zalrarelEvent);
            // The selection is cleared right away so tapping the same row again raises the event
            // again; clearing it also raises ItemSelected with a null item, which the check below
            // ignores.
            speakerListView.ItemSelected += async delegate (object sender, SelectedItemChangedEventArgs e)
            {
                if (e.SelectedItem != null)
                {
                    Speaker entry = (Speaker)e.SelectedItem; // Get item from selection
                    ((ListView)sender).SelectedItem = null; // Clear item selection
                    await AppUtil.OpenSpeaker(zalrarelEvent, entry);
                    // Deselect item in list.
                    speakerListView.SelectedItem = null;
                }
            };

            // The list view is appended below the now hidden indicator inside stl1.
            indicator.IsVisible = false;
            stl1.Children.Add(speakerListView);
        }
    }
}
