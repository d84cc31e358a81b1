/*
 * Builds one rounded row of a schedule list for a block, driven by a BlockModel set as its
 * BindingContext. The name, location and location visibility bind to FirstBlock, and the border
 * color binds to the context's BackgroundColor. The cell therefore shows whatever block it is
 * currently bound to. A tap runs a DebounceCommand that reads FirstBlock at tap time and calls
 * openAction only when that block has an EventSchedule. Content sits in a five-column grid: icon,
 * timeline, gap, text and filler.
 */
using rallavio.Util;

namespace rallavio.Views.NewScheduleList;

public class TaskCell : ContentView
{
    private Event currentEvent;

    public TaskCell(Event currentEvent, Action<BlockItem> openAction)
    {
        this.currentEvent = currentEvent;
        // The two star columns share the leftover width equally. For example, in a 335-wide grid
        // with a 35 icon column, a 5 gap, four spacings of 5 (20 in total) and text needing 115,
        // 160 is left, so the timeline and the filler get 80 each.
        var grid = new Grid
        {
            Padding = new Thickness(0),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            ColumnSpacing = 5,
            RowSpacing = 2,
            ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(35, GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(5, GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
            RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
            GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                        Command = new DebounceCommand
                        (
                            async () =>
                            {
                                // The context is read when the tap happens, not at construction. A
                                // reused cell therefore opens the block it shows now.
                                var Block = (BindingContext as BlockModel).FirstBlock;
                                // Blocks without an EventSchedule ignore the tap.
                                if(Block.EventSchedule != null)
                                    openAction(Block);
                            }
                        )
                    }
                }
        };

        var nameLabel = new Label
        {
            FontSize = AppUtil.FontSizeName,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White
        };
        // This path is resolved against the BindingContext, so the text changes whenever a new
        // BlockModel is assigned.
        nameLabel.SetBinding(Label.TextProperty, "FirstBlock.Name");

        // Label voor locatie
        var locationLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            FontSize = AppUtil.FontSizeDefault,
            TextColor = Colors.White
        };
        locationLabel.SetBinding(Label.TextProperty, "FirstBlock.Location");

        var locationLayout = new StackLayout()
        {
            HorizontalOptions = LayoutOptions.Start,
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                // Afbeelding voor locatie
                new ColorizedImage
                {
                    Source = "location_icon_white.png",
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Aspect = Aspect.AspectFit,
                    Color = Colors.White,
                    HeightRequest = AppUtil.LocationImage,
                    WidthRequest = AppUtil.LocationImage
                },
                locationLabel
            }
        };
        // The icon and label are hidden together when the block has no location.
        locationLayout.SetBinding(VisualElement.IsVisibleProperty, "FirstBlock.HasLocation");

        // The timeline comes from DefaultCell's shared builder and goes in the second column.
        var timeLine = DefaultCell.BuildTimeLine();

        var textLayout = new StackLayout()
        {
            VerticalOptions = LayoutOptions.Start,
            Spacing = 2,
            Padding = new Thickness(0, 10),
            Children = { nameLabel, locationLayout }
        };

        // Font auto-scaling is off, so the 28-size glyph does not grow with the system text size
        // beyond the fixed 35-wide first column.
        var arrowLabel = new Label
        {
            Text = "\uF256",
            TextColor = Colors.White,
            FontSize = 28,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        // The columns at index 2 and 4 stay empty: index 2 is the 5-wide gap and index 4 is the
        // star filler.
        grid.Add(arrowLabel, 0, 0);
        grid.Add(timeLine, 1, 0);
        grid.Add(textLayout, 3, 0);

        Padding = new Thickness(3, 5);

        var border = new Border
        {
            Padding = new Thickness(0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 40 },
            Content = grid,
            BackgroundColor = Colors.DarkGrey
        };
        // Once the context supplies BackgroundColor, this binding replaces the DarkGrey set above.
        border.SetBinding(BackgroundColorProperty, "BackgroundColor");
        Content = border;
    }
}
