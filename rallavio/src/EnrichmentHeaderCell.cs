/*
 * Defines the header row for a grouped list: a bold label bound to the group's Key on a coloured
 * band, with a one-unit underline below it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio;

public class EnrichmentHeaderCell : ViewCell
{
    public EnrichmentHeaderCell()
    {
        Height = AppUtil.EnhancementHeaderCellHeight;


        var alphabetkeyLabel = new Label
        {
            FontSize = AppUtil.HEADER_FONT_SIZE,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        };
        // nameof yields only "Key", so the binding works for any group object that exposes Key,
        // not only Grouping<char, Enrichment>.
        alphabetkeyLabel.SetBinding(Label.TextProperty, nameof(Grouping<char, Enrichment>.Key));
  

        // The band is one unit shorter than the cell height set above, which leaves exactly one
        // unit for the BoxView underline; for a height of 40, the band gets 39 and the line gets
        // 1.
        var sortLabelLayout = new StackLayout()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 5),
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                alphabetkeyLabel
                
            },
            HeightRequest = AppUtil.EnhancementHeaderCellHeight - 1
          
        };


        var stackCell = new StackLayout
        {
            Padding = new Thickness(0),
            Children = { sortLabelLayout },
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,

        };
        stackCell.Children.Add(new BoxView() { HeightRequest = 1, Color = Configuration.LIST_HEAD_UNDERLINE_COLOR });
          
        View = stackCell;
    }
}
