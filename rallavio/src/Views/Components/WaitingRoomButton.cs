/*
 * Fixed-height white rounded button for an EventSchedule that shows an icon, a caption and a count
 * bubble for its waiting room. The icon and caption colors switch on waiting_room_open, and the
 * bubble shows InWaitingRoomCount. A tap opens the participants screen only while the waiting room
 * is open.
 */
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Util;

namespace rallavio.Views.Components
{
    public class WaitingRoomButton : Grid
    {
        public WaitingRoomButton(Event zalrarelEvent) {
            ColumnSpacing = 5;
            RowDefinitions = new RowDefinitionCollection {
                new RowDefinition
                {
                    Height = new GridLength(44)
                }
            };
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                }
            };

             // The background and the content layout share the single grid cell, with the layout
             // drawn on top and centered.
             var background = new BoxView
             {
                 BackgroundColor = Colors.White,
                 CornerRadius = 4
             };
             this.Add(background, 0, 0);

            var layout = new AbsoluteLayout
             {
                 HorizontalOptions = LayoutOptions.Center,
                 VerticalOptions = LayoutOptions.Center
             };

             var imageSource = ImageSource.FromFile("participants_icon");

             var icon = new ColorizedImage()
             {
                 HeightRequest = 25,
                 WidthRequest = 25,
                 VerticalOptions = LayoutOptions.Center,
                 Source = imageSource,
                 Color = zalrarelEvent.PrimaryColor.Light(0.4)
             };
            // Switches between a lightened gray and the lightened primary color as
            // waiting_room_open changes; the caption below uses the same pair without lightening.
            icon.SetBinding(ColorizedImage.ColorProperty, new Binding("waiting_room_open", converter: new BoolToValueConverter<Color>(Colors.LightGray.Light(0.4), zalrarelEvent.PrimaryColor.Light(0.4))));

             layout.Add(icon, new Point(5, 5));

             Label label = new Label()
             {
                 HeightRequest = 25,
                 Text = zalrarelEvent.GetLocalizedString("label.waiting_room"),
                 FontSize = AppUtil.FontSize14,
                 TextColor = zalrarelEvent.PrimaryColor,
                 VerticalTextAlignment = TextAlignment.Center,
                 VerticalOptions = LayoutOptions.Center
             };
             label.SetBinding(Label.TextColorProperty, new Binding("waiting_room_open", converter: new BoolToValueConverter<Color>(Colors.LightGray, zalrarelEvent.PrimaryColor)));

             // The icon spans x 5 to 30, so placing the caption at x 33 leaves a 3-unit gap
             // between them.
             layout.Add(label, new Point(33, 5));
             var bubble = new RoundLabel("1", zalrarelEvent.PrimaryColor);
             // At y 23 the bubble overlaps the lower-left of the icon, which spans y 5 to 30. Its
             // placeholder text is replaced by InWaitingRoomCount, and its visibility derives from
             // that count through NotNullConverter.
             layout.Add(bubble, new Point(0, 23));
             bubble.SetBinding(Label.TextProperty, nameof(EventSchedule.InWaitingRoomCount));
             bubble.SetBinding(VisualElement.IsVisibleProperty, nameof(EventSchedule.InWaitingRoomCount), converter: new NotNullConverter());
             this.Add(layout, 0, 0);

             var tapGesture = new TapGestureRecognizer();
             tapGesture.Command = new DebounceCommand(async () =>
             {
                 var program = BindingContext as EventSchedule;
                 // The open flag is checked at tap time, so taps on a closed waiting room do
                 // nothing.
                 if (program.waiting_room_open)
                 {
                     await this.Navigation.PushAsync(new ProgramParticipantsScreen(program, zalrarelEvent, true));
                 }
             });
             GestureRecognizers.Add(tapGesture);
        }
    }
}
