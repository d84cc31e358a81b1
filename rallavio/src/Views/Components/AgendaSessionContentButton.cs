/*
 * Builds a tappable agenda row: a rounded bar in the event's primary color, with a room icon and a
 * localized caption on it, that opens the event's meeting link through LinkManager. The icon is
 * chosen once, when the row is built: it shows the lock image if joining is not yet allowed.
 * CanJoinLink is checked again on each tap, so a row built early still opens once the time comes.
 */
using Microsoft.Maui.Controls.Compatibility;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using rallavio.Util;
using rallavio.Helpers;
namespace rallavio.Views.Components
{
    public class AgendaSessionContentButton : RelativeLayout
    {
        private Event zalrarelEvent;
        private Color color;

        public AgendaSessionContentButton(Event zalrarelEvent, Color color)
        {
            this.zalrarelEvent = zalrarelEvent;
            this.color = color;
            BindingContext = zalrarelEvent;

            var lockIcon = ImageSource.FromResource("room-icon-lock.png");
            var defIcon = ImageSource.FromResource("room-icon.png");

            var boxView = new BoxView
            {
                BackgroundColor = zalrarelEvent.PrimaryColor,
                CornerRadius = 4
            };

            // The bar spans the parent's full width at a fixed 44 units tall. The icon row below
            // is placed at y 10 with height 28, so it falls within the bar (10 to 38 of 44).
            Children.Add(boxView,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => {
                        return parent.Width;
                    }),
                    Constraint.Constant(44));

            var layout = new Microsoft.Maui.Controls.AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            var image = new Image { HeightRequest = 25, WidthRequest = 25, VerticalOptions = LayoutOptions.Center, Source = defIcon };
            if (!CanJoinLink(zalrarelEvent))
            {
                image.Source = lockIcon;
            }
            layout.Add(image, new Point(5, 0));

            var label = new Label { HeightRequest = 25, Text = zalrarelEvent.GetLocalizedString("button.enter_room"), FontSize = AppUtil.FontSize14, TextColor = Colors.White, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
            // The label starts at x 35 because the 25-unit icon at x 5 ends at 30, which leaves a
            // 5-unit gap.
            layout.Add(label, new Point(35, 0));

            Children.Add(layout, 
                    Constraint.Constant(0),
                    Constraint.Constant(10),
                    Constraint.RelativeToParent((parent) => {
                        return parent.Width;
                    }), Constraint.Constant(28));

            // Define a TapGestureRecognizer
            var tapGestureRecognizer = new TapGestureRecognizer
            {

                Command = new DebounceCommand(async () =>
                    {
                        // The time check and the link come from the event read back from
                        // BindingContext, but the first argument passed is the event captured at
                        // construction.
                        var evnt = BindingContext as Event;
                        if (CanJoinLink(evnt))
                        {
                            await LinkManager.Instance.NavigateToLink(this.zalrarelEvent, evnt.meeting_link, color);
                        }

                        return;
                    })
            };

            GestureRecognizers.Add(tapGestureRecognizer);
        }

        private bool CanJoinLink(Event @event)
        {
            // This returns true from ten minutes before start_utc onward. A session starting in 15
            // minutes stays locked, and one starting in 9 minutes opens. Once start has passed,
            // the second clause alone keeps it true.
            if ((System.DateTime.UtcNow > @event.start_utc && System.DateTime.UtcNow < @event.end_utc) || System.DateTime.UtcNow.AddMinutes(10) >= @event.start_utc)
            {
                return true;
            }

            return false;
        }
    }
}
