/*
 * Renders a meeting row bound to a BlockModel: a timeline graphic, then the first block's title,
 * speakers and optional location, then a chevron, with a one-unit line under the whole row. Text
 * and background colors come from the model's TextColor and BackgroundColor bindings. A tap pushes
 * MeetingDetailScreen for the block's Meeting, but only when the first block has detail. The
 * chevron's visibility uses the same HasNoDetail flag, so it appears exactly on rows that
 * navigate.
 */
using rallavio.Converters;
using rallavio.Util;

namespace rallavio.Views.NewScheduleList
{
    public class MeetingCell : ContentView
    {
        Event currentEvent;

        public MeetingCell(Event currentEvent)
        {
            this.currentEvent = currentEvent;
            var outerGrid2 = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                ColumnSpacing = 5,
                RowSpacing = 0,
                BackgroundColor = Colors.White
            };

            // Six columns: a 38-unit left inset, a star timeline column, a 5-unit gap, auto-sized
            // info, a star column for the chevron and a 13-unit right inset.
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(38, GridUnitType.Absolute) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5, GridUnitType.Absolute) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid2.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(13, GridUnitType.Absolute) });

            // Row 0 holds the content; row 1 is one unit high and holds the divider.
            outerGrid2.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            outerGrid2.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Absolute) });

            outerGrid2.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The block is read from BindingContext at tap time; the handler expects a
                    // BlockModel with a FirstBlock.
                    var block = this.BindingContext as BlockModel;

                    if(!block.FirstBlock.HasNoDetail)
                    {
                        await Navigation.PushAsync(new MeetingDetailScreen(currentEvent, block.Meeting));
                    }
                }),
            });

            // The bound BackgroundColor replaces the white set above once the bound model supplies
            // a value.
            outerGrid2.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

            Label lblTitle = new Label()
            {
                FontSize = AppUtil.FontSizeName,
                FontAttributes = FontAttributes.Bold
            };

            lblTitle.SetBinding(Label.TextColorProperty, "TextColor");

            // Binding paths start at the BlockModel, so the text comes from its FirstBlock and not
            // from the model itself.
            lblTitle.SetBinding(Label.TextProperty, "FirstBlock.Name");

            Label lblSpeakers = new Label()
            {
                FontSize = AppUtil.FontSizeName,
                HorizontalOptions = LayoutOptions.Start
            };
            lblSpeakers.SetBinding(Label.TextColorProperty, "TextColor");

            lblSpeakers.SetBinding(Label.TextProperty, "FirstBlock.Speakers");

            Label lblLocation = new Label()
            {
                HorizontalOptions = LayoutOptions.End,
                FontSize = AppUtil.FontSizeDefault
            };

            lblLocation.SetBinding(Label.TextColorProperty, "TextColor");

            lblLocation.SetBinding(Label.TextProperty, "FirstBlock.Location");

            // The icon is tinted with the meeting background color, not white as in
            // DisplayCategoryCell.
            var locationImage = new ColorizedImage()
            {
                Source = "location_icon_white.png",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Color = Configuration.MEETING_BACKGROUND_COLOR,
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

            // Hides the icon and the location label together when FirstBlock has no location.
            bottomMeetingRow.SetBinding(VisualElement.IsVisibleProperty, "FirstBlock.HasLocation");

            // Timeline graphic from DefaultCell, placed in star column 1.
            var cell = DefaultCell.BuildTimeLine();

            var stackMeetingInfo = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 10, 0, 10),
                Spacing = 2,
                Children =
                {
                    lblTitle,
                    lblSpeakers,
                    bottomMeetingRow
                }
            };

            var indicator = new Image()
            {
                Source = "next.png",
                HeightRequest = AppUtil.RightImageHeight,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                StyleId = ButtonUtil.NEXT_ICON
            };

            // Inverts HasNoDetail so the chevron shows only when a tap opens the detail screen.
            indicator.SetBinding(VisualElement.IsVisibleProperty, "FirstBlock.HasNoDetail", converter: new TypeValueConverter<bool, bool>((x) => !x));

            var bottomLine = new BoxView()
            {
                HeightRequest = 1,
                Color = ScheduleList.PrimaryColor
            };

            outerGrid2.Add(cell, 1, 0);
            outerGrid2.Add(stackMeetingInfo,3,0);
            outerGrid2.Add(indicator,4,0);

            outerGrid2.Add(bottomLine, 0, 1);

            // Spans all six columns so the divider runs the full width, including both insets.
            Grid.SetColumnSpan(bottomLine, outerGrid2.ColumnDefinitions.Count());

            Content = outerGrid2;
        }
    }
}
