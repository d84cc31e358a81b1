/*
 * Builds a gray tappable row that shows the bound DisplayCategory in upper case, in the event's
 * primary color, followed by a next arrow. On tap, the row reads the EventSchedules of its
 * BlockItem context. A single schedule opens straight into the detail view through the schedule
 * screen's list panel. Any other result pushes a ScheduleSubScreen that lists all of them.
 */
using rallavio.Util;

namespace rallavio.Views.NewScheduleList;

public class MultiDisplayCategoryCell : ContentView
{
    Event currentEvent;
    EventScheduleResult all;
    readonly ScheduleScreen _scheduleScreen;

    public MultiDisplayCategoryCell(Event currentEvent, EventScheduleResult all, ScheduleScreen scheduleScreen)
	{
        this.all = all;
        this.currentEvent = currentEvent;
        _scheduleScreen = scheduleScreen;

        var root = new StackLayout {
            Orientation = StackOrientation.Horizontal,
            BackgroundColor = Color.FromRgb(229, 229, 229),
            Padding = new Thickness(10, 12),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End
        };

        root.GestureRecognizers.Add(new TapGestureRecognizer {
            Command = new Util.DebounceCommand(async () =>
            {
                // The cast assumes the BindingContext is a BlockItem; any other context type
                // throws here when the row is tapped.
                List<EventSchedule> items = ((BlockItem)BindingContext).EventSchedules;
                // With one schedule, for example, its detail opens directly, while three schedules
                // go to the sub screen that lists them.
                if(items != null && items.Count == 1)
                {
                    scheduleScreen.listPanel.OpenDetailAction(new BlockItem { EventSchedule = items[0] });
                } else
                {
                    ScheduleSubScreen scheduleSubScreen = new ScheduleSubScreen(currentEvent, items, all, _scheduleScreen);
                    await Navigation.PushAsync(scheduleSubScreen);
                }
            })
        });

        var categoryLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = AppUtil.FontSize17, HorizontalOptions = LayoutOptions.FillAndExpand };
        categoryLabel.SetBinding(Label.TextProperty, "DisplayCategory", converter: new CustomConverter<string, string>(x => x.ToUpper()));
        categoryLabel.TextColor = currentEvent.PrimaryColor;

        root.Children.Add(categoryLabel);
        root.Children.Add(new Image { Source = "next.png", WidthRequest = AppUtil.arrowImageWidth, VerticalOptions = LayoutOptions.Center, HorizontalOptions=LayoutOptions.End,
            StyleId = Util.ButtonUtil.NEXT_ICON});

        Content = root;
    }
}
