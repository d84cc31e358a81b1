/*
 * Lists News and Notification items in a ListView whose template builds one NewsCell per item, all
 * in one colour taken from the event or the app. Each cell reads its item by type when the binding
 * context changes and writes the labels directly instead of binding them. NewsDetailScreen shows
 * one news item as a fixed navigation bar and header above a scrolling body made of title, date,
 * the description turned into views and an optional continue button, and it marks the item read
 * once the page has been pushed.
 */
using System.Collections;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// List of News and Notification items; a notification not yet read carries a dot in the event
/// colour. Without an event the app colour is used.
/// </summary>
public class NewsList : ListView
{
    public NewsList(IEnumerable items, Event _event)
    {
        // A null event falls back to the app colour.
        var color = _event?.PrimaryColor ?? Configuration.PRIMARY_APP_COLOR;
        HasUnevenRows = true;
        SeparatorVisibility = SeparatorVisibility.None;
        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        VerticalOptions = LayoutOptions.FillAndExpand;
        // The factory runs for each cell the list creates; every cell gets the same colour.
        ItemTemplate = new DataTemplate(() => new NewsCell(color));
        // Items may be null; NotificationsScreen passes null here and sets ItemsSource later.
        ItemsSource = items;
    }

    /// <summary>
    /// Three columns: icon and dot take their own width, the text takes the rest.
    /// </summary>
    class NewsCell : ViewCell
    {
        readonly ColorizedImage icon;
        readonly Label title = new Label { FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT, LineBreakMode = LineBreakMode.WordWrap };
        readonly Label date = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };
        readonly BoxView unread;

        public NewsCell(Color color)
        {
            icon = new ColorizedImage { Color = color, WidthRequest = 25, HeightRequest = 25, VerticalOptions = LayoutOptions.Start };
            unread = new BoxView { Color = color, WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, VerticalOptions = LayoutOptions.Center };
            var grid = new Grid
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10),
                ColumnSpacing = 10,
                BackgroundColor = Colors.White,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            grid.Add(icon, 0, 0);
            grid.Add(new VerticalStackLayout { Spacing = 3, Children = { title, date } }, 1, 0);
            grid.Add(unread, 2, 0);
            // Each row draws its own 1-high separator because the list's separators are turned
            // off.
            View = new VerticalStackLayout { Children = { grid, new BoxView { HeightRequest = 1, Color = AppUtil.COLOR_LIST_SEPARATOR } } };
        }

        /// <summary>
        /// Values are copied once per context change with no bindings, so later changes to an item
        /// show only when the context is set again.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is News news)
            {
                // News always gets the fixed icon and never the unread dot.
                icon.Source = "eventnews.png";
                title.Text = news.Title;
                // Weekday, day, month name and year; the names follow the current culture.
                date.Text = news.Date_published.ToString("ddd dd MMM yyyy");
                unread.IsVisible = false;
            }
            else if (BindingContext is Notification notification)
            {
                icon.Source = ViewUtil.NotificationIconSource(notification.Content);
                title.Text = notification.Content.LocalMessage;
                // Notifications also show the hour and minutes in 24-hour form.
                date.Text = notification.SortDate.ToString("ddd dd MMM yyyy HH:mm");
                // A notification counts as read as soon as Read has any value.
                unread.IsVisible = !notification.Read.HasValue;
            }
            // Bold follows the dot; for a context that is neither type, the dot and the labels
            // keep their previous state.
            title.FontAttributes = unread.IsVisible ? FontAttributes.Bold : FontAttributes.None;
        }
    }
}

/// <summary>
/// One news item of an event: title, date and text; a target opens the screen it names.
/// Opening the item marks its notification read.
/// </summary>
public class NewsDetailScreen : ZALRARELContentPage
{
    readonly News news;
    readonly Event zalrarelEvent;

    /// <summary>
    /// _event must not be null: its colour, name and strings are read directly.
    /// </summary>
    public NewsDetailScreen(News news, Event _event)
    {
        this.news = news;
        zalrarelEvent = _event;
        NavigationPage.SetHasNavigationBar(this, false);
        var navigationLayout = new NavigationUtil().Navigate(true, _event.PrimaryColor);
        var header = ViewUtil.getDoubleLabelHeader(_event.GetLocalizedString("label.News"), _event.name, _event.PrimaryColor, _event.PrimaryColor, 5);

        var body = new VerticalStackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10),
            Spacing = 8,
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Children =
            {
                new Label { Text = news.Title, FontSize = AppUtil.FontSizeName, FontAttributes = FontAttributes.Bold, TextColor = AppUtil.COLOR_TEXT },
                new Label { Text = news.Date_published.ToString("ddd dd MMM yyyy"), FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT }
            }
        };
        // The views from the description go in order under the title and the date.
        foreach (var view in ViewUtil.FormatHTMLString(news.Description, _event))
        {
            body.Children.Add(view);
        }
        // A null, empty or whitespace-only target adds no button.
        if (!string.IsNullOrWhiteSpace(news.Target))
        {
            body.Children.Add(new Views.Components.ActionButton(_event)
            {
                Text = _event.GetLocalizedString("label.continue"),
                Command = new DebounceCommand(async () => await App.OpenTargetScreen(_event, news.Target))
            });
        }

        // Only the body scrolls; the navigation bar and the header stay above it.
        Content = new ParentStackLayout
        {
            Spacing = 5,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children = { navigationLayout, header, new ScrollView { Content = body, VerticalOptions = LayoutOptions.FillAndExpand } }
        };
    }

    public override Task<bool> AfterPush()
    {
        // Marked by event id and news id once the page has been pushed, not when it is built.
        App.MarkNewsRead(zalrarelEvent.id, news.Id);
        return base.AfterPush();
    }
}
