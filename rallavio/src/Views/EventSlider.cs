/*
 * Builds a horizontally scrolling row of tiles from any bound item list. Each tile shows an icon,
 * a name and a date through bindings on its BindingContext. The constructor fixes the tile width
 * first, then templates one tile per item and can append an archived-events tile after them. It
 * wraps the whole row in a ScrollView, which ScrollToIndex moves in steps of that width. Taps on
 * tiles run through DebounceCommand.
 */
using System.Collections;
using FFImageLoading.Maui;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;

/// <summary>
/// Horizontal row of event tiles (icon, name, date); width / tilesPerWidth is the room per tile.
/// A tap runs tapped, or opens the event; archived events get one extra tile at the end.
/// </summary>
public class EventSlider : ContentView
{
    /// <summary>
    /// OnPlatform returns its android argument, so this is 60.
    /// </summary>
    public static readonly int IconSize = PlatformHelper.OnPlatform(60, 60, 80);

    readonly ScrollView scrollView;
    readonly double tileWidth;

    public EventSlider(IEnumerable events, int width, int tilesPerWidth, IEnumerable<Event> archived, Action<Event> tapped, bool showDetails)
    {
        // Set first because CreateTile sizes every tile by it. The cast keeps the fraction: a
        // width of 1000 with 3 tiles gives about 333.33 rather than 333.
        tileWidth = (double)width / tilesPerWidth;
        var tiles = new HorizontalStackLayout();
        BindableLayout.SetItemTemplate(tiles, new DataTemplate(() =>
        {
            var tile = CreateTile(showDetails);
            tile.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The item bound at tap time; 'as' gives null when it is not an Event.
                    var ev = tile.BindingContext as Event;
                    if (tapped != null)
                        tapped(ev);
                    else
                        await EventHome.GoToEventHome(ev);
                })
            });
            return tile;
        }));
        // Setting the source creates one templated tile per item.
        BindableLayout.SetItemsSource(tiles, events);

        // The templated tiles sit in their own stack so the archived tile always follows the last
        // item.
        var row = new HorizontalStackLayout { Children = { tiles } };
        if (archived != null)
        {
            var archivedTile = CreateTile(true);
            // An anonymous object feeds the icon_url and name bindings. It has no ShortDateString,
            // so this tile's date label stays empty.
            archivedTile.BindingContext = new { icon_url = "calendar_icon.png", name = MessageUtil.getValue("label.archived-events") };
            archivedTile.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () => await App.PushAsync(new ArchivedEventListScreen(archived), true))
            });
            row.Children.Add(archivedTile);
        }

        scrollView = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = row
        };
        Content = scrollView;
    }

    VerticalStackLayout CreateTile(bool showDetails)
    {
        // Its source comes from the icon_url binding. A failed load is retried once after 5000 ms,
        // and the placeholder shows while loading and on error.
        var icon = new CachedImage
        {
            WidthRequest = IconSize,
            HeightRequest = IconSize,
            HorizontalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFill,
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            DownsampleToViewSize = true,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "placeholder.png"
        };
        var name = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            FontAttributes = FontAttributes.Bold,
            TextColor = AppUtil.COLOR_TEXT,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 3,
            IsVisible = showDetails
        };
        var date = new Label
        {
            FontSize = AppUtil.FontSizeDetails,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = showDetails
        };
        icon.SetBinding(CachedImage.SourceProperty, "icon_url");
        name.SetBinding(Label.TextProperty, "name");
        date.SetBinding(Label.TextProperty, "ShortDateString");
        return new VerticalStackLayout
        {
            WidthRequest = tileWidth,
            Padding = new Thickness(4, 8, 4, 5),
            Spacing = 5,
            Children = { icon, name, date }
        };
    }

    /// <summary>
    /// Scrolls so that the tile at index comes first; a negative index scrolls to the start.
    /// </summary>
    public Task ScrollToIndex(int index)
    {
        // For example, index 2 with 120-wide tiles scrolls to x = 240. The archived tile is not
        // counted separately, since it sits after every item.
        return scrollView.ScrollToAsync(Math.Max(0, index) * tileWidth, 0, true);
    }
}
