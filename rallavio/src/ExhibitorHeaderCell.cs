/*
 * Builds a 35-unit-high group header: the group's Key in bold, truncated at the tail, on a padded
 * 34-unit strip with a 1-unit underline beneath it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio
{
    public class ExhibitorHeaderCell : ViewCell
    {
        public ExhibitorHeaderCell(Color primaryColor)
        {
            Height = 35;

            var headerLabel = new Label
            {
                FontSize = AppUtil.HEADER_FONT_SIZE,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.Black,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // nameof yields just "Key", so the binding works for any grouping type that exposes
            // Key, including the exhibitor groups.
            headerLabel.SetBinding(Label.TextProperty, nameof(Grouping<string, PromotionalItem>.Key));
            var headerLabelContainer = new ContentView
            {
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 5),
                Content = headerLabel,
                HeightRequest = 34
            };

            // The 34-unit label strip plus the 1-unit underline fill the fixed cell height of 35.
            View = new StackLayout
            {
                HeightRequest = 35,
                Padding = new Thickness(0),
                Spacing = 0,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                Children = { headerLabelContainer, new BoxView { HeightRequest = 1, Color = Configuration.LIST_HEAD_UNDERLINE_COLOR } }
            };
        }
    }
}
