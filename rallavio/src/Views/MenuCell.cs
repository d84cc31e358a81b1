/*
 * A list cell showing a black, vertically centred label bound to the Text property of its binding
 * context, such as a MenuItem, inside a padded ContentView.
 */
using rallavio.Util;

namespace rallavio.Views;

public class MenuCell : ViewCell
{
    public Label Label { get; private set; }

    public MenuCell()
    {
        var label = new Label
        {
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        };
        label.SetBinding(Label.TextProperty, "Text");

        var cell = new ContentView
        {
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Padding = new Thickness(10, 5),
            Content =  label
        };

        View = cell;
    }
}
