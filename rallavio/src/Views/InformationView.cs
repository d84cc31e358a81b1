/*
 * Builds a vertical stack with a centered message and a button styled in the event's primary
 * color. The button starts hidden and gets no click handler here, and the constructor keeps no
 * reference to it, so any code that shows or wires the button has to reach it through Children.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio.Views;

public class InformationView : StackLayout
{
    public InformationView(string messageText, string buttonText, Event zalrarelEvent)
    {
        Children.Add(new Label { FontSize = AppUtil.FontSize14, TextColor = AppUtil.COLOR_TEXT, Text = messageText, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 30, 0, 0) });
        Children.Add(new ZALRARELButton()
        {
            Text = buttonText,
            BorderColor = zalrarelEvent.PrimaryColor,
            BackgroundColor = zalrarelEvent.PrimaryColor,
            TextColor = Colors.White,
            CornerRadius = 5,
            WidthRequest = PlatformHelper.OnPlatform(100,100, 190),
            VerticalOptions = LayoutOptions.EndAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsVisible = false
        });
        VerticalOptions = LayoutOptions.FillAndExpand;
        // Spacing of 60 separates the message from the button, which EndAndExpand pushes toward
        // the bottom.
        Spacing = 60;
        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_2, 0);
    }
}
