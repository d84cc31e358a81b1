/*
 * Fills a ListView with users, where each row shows a bound profile picture, name, position and
 * company beside a faded arrow image. getParticipantListView sets the items, row height and
 * template on the list itself and returns that same instance.
 */
using rallavio.Util;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using StackOrientation = Microsoft.Maui.Controls.StackOrientation;
using EStackOrientation = Microsoft.Maui.Controls.StackOrientation;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;

namespace rallavio;
public class SimpleParticipantList : ListView
{
    private Image profilePic;
    private StackLayout eventLayout;

    public ListView getParticipantListView(List<User> userList)
    {
        ItemsSource = userList;
        // The extra 4 matches the 2-unit top and bottom padding around the text column, whose
        // height request equals the icon size.
        RowHeight = AppUtil.USER_ICON_SIZE + 4;

        // The template runs once for each row it creates, so profilePic and eventLayout are
        // overwritten every time and end up holding only the most recently built row's views.
        ItemTemplate = new DataTemplate(() =>
        {

            profilePic = new Image();
            // Binding paths resolve against each User item, so these names must match User's
            // properties; a mismatch leaves the view empty without an error.
            profilePic.SetBinding(Image.SourceProperty, new Binding("Image_url"));

            Label _name = new Label { FontSize = AppUtil.FontSizeSmall };
            _name.SetBinding(Label.TextProperty, new Binding("Fullname"));

            Label function = new Label { FontSize = AppUtil.FontSizeDetails };
            function.SetBinding(Label.TextProperty, new Binding("Position"));
            function.TextColor = AppUtil.COLOR_EXTRA_TEXT;

            Label company = new Label { FontSize = AppUtil.FontSizeDetails };
            company.SetBinding(Label.TextProperty, new Binding("Company"));
            company.TextColor = AppUtil.COLOR_EXTRA_TEXT;

            var col2Wrapper = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0,0,0,0),
                Spacing = 0,
                HeightRequest = AppUtil.USER_ICON_SIZE,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _name, function, company,
                },
            };
            eventLayout = new StackLayout
            {
                Orientation = EStackOrientation.Horizontal,
                HorizontalOptions=LayoutOptions.FillAndExpand,
                Padding = new Thickness(2,2,AppUtil.RIGHT_MARGIN_1,2),
                Children = {
                    profilePic,
                    col2Wrapper,
                    new Image {
                        Opacity = 0.5, Source = "next.png",
                        HeightRequest = AppUtil.RightImageHeight,
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions=LayoutOptions.Center
                    }
       }
            };
            return new ZALRARELCell { View = eventLayout };
        });

        return this;
    }

}
