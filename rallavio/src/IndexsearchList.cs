/*
 * A ListView that fills itself with characters, one label per row, using platform-dependent row
 * height and font size.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio;

public class IndexsearchList : ListView
{
    /// <summary>
    /// Sets the source, row height and template on this instance and returns the instance so it can
    /// be placed directly. Calling it again replaces the earlier list.
    /// </summary>
    public ListView GetAlphabetListView(List<char> alphabetList)
    {
        ItemsSource = alphabetList;
        // PlatformHelper picks one of the three values for the current platform.
        RowHeight = PlatformHelper.OnPlatform<int>(11, 11, 15);
        ItemTemplate = new DataTemplate(() =>
        {
            StackLayout cellWrapper;

            var lbl_name = new Label
            {
                FontSize = PlatformHelper.OnPlatform(AppUtil.FontSizeDetails, AppUtil.FontSizeDetails,
                    AppUtil.FontSizeLabel),
            };
            // The "." path binds the label to the whole item, the character itself.
            lbl_name.SetBinding(Label.TextProperty, ".");

            cellWrapper = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 1,
                Children =
                {
                    lbl_name
                }
            };
            // Each row is a ViewCell wrapping a horizontal stack with the single label.
            return new ViewCell() { View = cellWrapper };
        });
        return this;
    }
}
