/*
 * Builds a schedule entry headed by its category: an uppercase category caption above a colored,
 * tappable block showing the start time beside the title and an optional location row. Every shown
 * value comes from bindings on the cell's BindingContext (DisplayCategory, BlockColor, StartTime,
 * Name, Location, HasLocation), so the cell stays blank until its owner sets that context. A tap
 * passes the bound item, cast to BlockItem, to the openAction supplied by the caller, which
 * decides what opening it means.
 */
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio.Views.NewScheduleList
{
    public class DisplayCategoryCell : ContentView
    {
        private Event currentEvent;

        public DisplayCategoryCell(Event currentEvent, System.Action<BlockItem> openAction)
        {
            this.currentEvent = currentEvent;

            // Vertical outer container: the category caption sits on the light gray strip and the
            // colored block stacks below it.
            var outerGrid = new StackLayout()
            {
                BackgroundColor = Color.FromRgb(229, 229, 229),
                VerticalOptions = LayoutOptions.End,
                Padding = 0
            };

            Label lblCategory = new Label();
            // The converter upper-cases the bound category text before it is displayed.
            lblCategory.SetBinding(Label.TextProperty, "DisplayCategory", converter: new CustomConverter<string, string>((x) => x.ToUpper()));
            lblCategory.TextColor = currentEvent.PrimaryColor;

            Grid outerGrid2 = new Grid()
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 5,
                RowSpacing = 2
            };

            // Column 0 is star-sized, so the start time takes the leftover width; column 1 is a
            // fixed 5-unit gap; column 2 sizes itself to the title and location stack.
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5, GridUnitType.Absolute) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

            outerGrid2.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            outerGrid2.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            outerGrid2.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            // BlockColor is a color string parsed by ViewUtil.parseColor; a null string never
            // reaches the parser and falls back to
            // Configuration.DEFAULT_CATEGORY_BACKGROUND_COLOR.
            outerGrid2.SetBinding(Grid.BackgroundColorProperty, "BlockColor", converter: new CustomConverter<string, Color>((x) => x != null ? ViewUtil.parseColor(x) : Configuration.DEFAULT_CATEGORY_BACKGROUND_COLOR));

            // The tap goes through DebounceCommand around the handler.
            outerGrid2.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The item is read from BindingContext at tap time, so it follows later
                    // context changes, and it is null when the context is not a BlockItem.
                    var item = this.BindingContext as BlockItem;
                    openAction(item);
                }),
            });

            Label lblStartTime = new Label()
            {
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.None
            };

            lblStartTime.SetBinding(Label.TextProperty, "StartTime");

            lblStartTime.TextColor = Colors.White;

            Label lblTitle = new Label()
            {
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.Bold
            };

            lblTitle.TextColor = Colors.White;
            lblTitle.SetBinding(Label.TextProperty, "Name");

            Label lblLocation = new Label()
            {
                HorizontalOptions = LayoutOptions.End,
                FontSize = AppUtil.FontSizeName
            };

            lblLocation.TextColor = Colors.White;

            lblLocation.SetBinding(Label.TextProperty, "Location");

            var locationImage = new ColorizedImage()
            {
                Source = "location_icon_white.png",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Color = Colors.White,
                Aspect = Aspect.AspectFit,
                HeightRequest = AppUtil.LocationImage,
                WidthRequest = AppUtil.LocationImage
            };

            var bottomMeetingRow = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    locationImage,
                    lblLocation
                }
            };

            // The icon and the location label hide together when the item reports no location.
            bottomMeetingRow.SetBinding(VisualElement.IsVisibleProperty, "HasLocation");

            var stackMeetingInfo = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start,
                Spacing = 2,
                Children =
                {
                    lblTitle,
                    bottomMeetingRow
                }
            };

            // Only row 0 is filled: the time on the left and the meeting info after the gap
            // column.
            outerGrid2.Add(lblStartTime, 0, 0);
            outerGrid2.Add(stackMeetingInfo,2,0);

            // Top and left padding of 10 line the caption up with the block's 10-unit inner
            // padding.
            var marginStackView = new StackLayout()
            {
                Padding = new Thickness(10, 10, 0, 0),
                Children =
                {
                    lblCategory
                }
            };

            outerGrid.Children.Add(marginStackView);
            outerGrid.Children.Add(outerGrid2);

            Content = outerGrid;
        }
    }
}
