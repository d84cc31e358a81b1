/*
 * Builds an organizer-only panel for a participant detail view: three auto-height rows hold a
 * title, a notice whose visibility follows the bound "hidden" value, and a button that opens the
 * participant's personal schedule, which reads its participant from the binding context it shares
 * with this grid.
 */
using rallavio.Util;

namespace rallavio.Views.Components;

public class OrganizerParticipantDetail : Grid
{
    public OrganizerParticipantDetail(Event zalrarelEvent)
    {
        RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            };
        Padding = 10;
        BackgroundColor = Colors.LightPink;

        var hiddenTitle = new Label { Text = "ORGANIZER SECTION", TextColor = Colors.DarkRed, FontAttributes = FontAttributes.Bold };
        this.Add(hiddenTitle, 0, 0);

        var hiddenDescription = new Label
        {
            Text = "This participant is not visible for other users",
            TextColor = Colors.DarkRed,
            FontSize = AppUtil.FontSizeSmall,
            HorizontalTextAlignment = TextAlignment.Center
        };
        // Shown only while the bound participant's "hidden" value is true.
        hiddenDescription.SetBinding(IsVisibleProperty, "hidden");
        this.Add(hiddenDescription, 0, 1);

        var viewSchedule = new Button { Text = "View personal schedule", BackgroundColor = Colors.DarkRed, TextColor = Colors.White };
        viewSchedule.Command = new Util.DebounceCommand(async () =>
        {
            // The button inherits this grid's binding context and reads it at tap time; anything
            // other than an EventParticipant makes the tap do nothing.
            var participant = viewSchedule.BindingContext as EventParticipant;
            if (participant != null)
                await App.PushAsync(new ParticipantScheduleScreen(zalrarelEvent, participant.Fullname, participant));
        });
        this.Add(viewSchedule, 0, 2);
    }
}
