/*
 * Builds a hidden drop-down overlay from a list of items. Each item becomes a white, tappable cell
 * stacked in a one-column grid. The grid is wrapped in a frame whose 1-unit padding over a
 * translucent black background shows as a thin border. The root layout fills its parent and pads
 * the frame down by _offsetY and in from the right, aligning it to the end edge. Tapping a cell
 * flashes a highlight, runs the item's command and then hides the overlay; tapping the root layout
 * hides it directly. Nothing here sets IsVisible to true.
 */
using rallavio.Util;

namespace rallavio.Views;

public class Menu : ContentView
{
    /// <summary>
    /// Set before the constructor body runs, so the root padding below can use it as a top offset
    /// of EventTab.MainNavigationBarSize plus 20 units.
    /// </summary>
    private int _offsetY = EventTab.MainNavigationBarSize + 20;

    public Menu(List<MenuItem> items)
    {
        // Starts hidden; both tap handlers in this constructor only ever set it back to false.
        IsVisible = false;
        var rootLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, _offsetY, AppUtil.RIGHT_MARGIN_1, 0),
            GestureRecognizers = {
                new TapGestureRecognizer
                {
                    Command = new DebounceCommand(() => IsVisible = false)
                }
            }
        };

        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.End
        };
        // A single auto row and column are defined up front; a further auto row is added for each
        // extra cell, so the cells stack vertically.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        foreach (var item in items)
        {
            var label = new Label
            {
                TextColor = Colors.Black,
                VerticalOptions = LayoutOptions.Center
            };
            // The path "Text" resolves against the cell's BindingContext, which is the MenuItem,
            // so the label shows MenuItem.Text.
            label.SetBinding(Label.TextProperty, "Text");

            var cell = new ContentView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(20, 10),
                Content = label,
                BackgroundColor = Colors.White,
                BindingContext = item
            };
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Command = new DebounceCommand(() =>
            {
                // The colour changes and delays run on the main thread. The item's command runs
                // between the highlight and the reset, and the 200 ms and 100 ms waits keep the
                // highlight visible before the menu hides.
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
                {
                    cell.BackgroundColor = AppUtil.SELECTED_CELL_BACKGROUND;
                    item.Command.Execute(null);
                    await Task.Delay(200);
                    cell.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("ffffff");
                    await Task.Delay(100);
                    IsVisible = false;
                });
            });
            cell.GestureRecognizers.Add(tapGestureRecognizer);
            // The child count before adding is the new cell's row. The first item lands in the
            // predefined row 0; the third sees a count of 2, adds a third row definition and goes
            // into row 2.
            var row = grid.Children.Count;
            if (row > 0)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Add(cell, 0, row);
        }
        var frame = new ContentView
        {
            Padding = new Thickness(1, 1, 1, 1),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(0, 0, 0, 120),
            HorizontalOptions = LayoutOptions.End,
            Content = grid
        };
        rootLayout.Children.Add(frame);
        Content = rootLayout;
    }
}
