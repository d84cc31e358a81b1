/*
 * A ListView that shows a schedule of events, one row each. getProgramScheduleList sets the given
 * list as the items source, fixes the row height and builds a template. The template puts each
 * item's "startTime" and "name" values side by side as two labels. The method returns this same
 * list view.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace rallavio
{
    public class ProgramScheduleList : ListView
    {
        public ProgramScheduleList()
        {

        }

        public ListView getProgramScheduleList(List<EventSchedule> programScheduleList)
        {  
            ItemsSource = programScheduleList;
            // A fixed row height of 30 applies to every row, whatever the font size of the labels.
            RowHeight = 30;

            ItemTemplate = new DataTemplate(() =>
            {
                Label timeLabel = new Label { FontSize = Util.AppUtil.FontSizeLabel};
                // Bindings go by property name, so each item needs properties called exactly
                // "startTime" and "name" for text to appear.
                timeLabel.SetBinding(Label.TextProperty, "startTime");

                Label nameLabel = new Label { FontSize = Util.AppUtil.FontSizeDetails };
                nameLabel.SetBinding(Label.TextProperty, "name");

                var layout = new StackLayout
                {
                    Padding = new Thickness(0, 0),
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 7,
                    WidthRequest = 200,
                    Children = { timeLabel, nameLabel }
                };

                return new ViewCell { View = layout };
            });
            return this;
        }
    }
}
