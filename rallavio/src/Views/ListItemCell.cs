/*
 * Defines the row template for a list: an icon, a name, an optional date and a trailing arrow.
 * Each view binds by property name to the row item's BindingContext. A mismatched name leaves that
 * view empty instead of throwing, so these strings must match the item's properties exactly.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio.Views;

public class ListItemCell : ViewCell
{
    public ListItemCell()
    {
        var image = new Image
        {
            HeightRequest = 50,
            WidthRequest = 50,
            HorizontalOptions = LayoutOptions.Start
        };
        // Loads the icon from the item's icon_url, shown at 50 by 50 at the start of the row.
        image.SetBinding(Image.SourceProperty, "icon_url");

        var nameLabel = new Label
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 14d,
            TextColor = Colors.Black
        };
        nameLabel.SetBinding(Label.TextProperty, "name");

        var dateLabel = new Label
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 10d,
            TextColor = Colors.Gray
        };
        dateLabel.SetBinding(Label.TextProperty, "ShortDateString");
        // The date line shows only when the item's IsEvent is true, so rows that are not events
        // show only the name.
        dateLabel.SetBinding(VisualElement.IsVisibleProperty, "IsEvent");

        // A 10 left margin separates the text from the icon, and the 270 width request leaves room
        // for the arrow.
        var labelStackLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Orientation = StackOrientation.Vertical,
            Margin = new Thickness(10, 0, 0, 0),
            WidthRequest = 270,
            Children =
            {
                nameLabel,
                dateLabel
            }
        };

        // A 10 by 10 arrow from next.png is placed at the end of the row as a navigation hint.
        var sideArrow = new Image
        {
            Source = "next.png",
            HeightRequest = 10,
            WidthRequest = 10,
            HorizontalOptions = LayoutOptions.End
        };

        View = new StackLayout
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            Orientation = StackOrientation.Horizontal,
            Padding = new Thickness(5, 5, 5, 5),
            Children =
            {
                image,
                labelStackLayout,
                sideArrow
            }
        };
    }
}
