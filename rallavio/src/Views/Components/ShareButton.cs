/*
 * Shows a fixed 36-unit share icon that, when tapped, opens the platform share sheet with whatever
 * ShareText and ShareURI hold at that moment, so callers can set them after construction.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Layouts;
using Command = Microsoft.Maui.Controls.Command;

namespace rallavio.Views.Components;

public class ShareButton: AbsoluteLayout
{
    public string ShareURI { get; set; }
    public string ShareText { get; set; }

    public ShareButton(Color iconColor)
	{
        this.HeightRequest = 36;
        this.WidthRequest = 36;

        var icon = new Label
        {
            TextColor = iconColor,
            Text = "\uF1E1", // Share icon
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 32, FontFamily = Fonts.FontAwesome, FontAutoScalingEnabled = false,
            HeightRequest = 32,
            WidthRequest = 32
        };

        // Proportional flags with bounds 0,0,1,1 stretch the icon over the whole layout.
        this.SetLayoutFlags(icon, AbsoluteLayoutFlags.All);
        this.SetLayoutBounds(icon, new Rect(0, 0, 1, 1));

        this.Children.Add(icon);

        var tapGestureRecognizer = new Microsoft.Maui.Controls.TapGestureRecognizer
        {
            Command = new Command(async o =>
            {
                // Title is the fixed English word "Share" regardless of event localization.
                var request = new ShareTextRequest
                {
                    Text = ShareText,
                    Uri = ShareURI,
                    Title = "Share"
                };
                await Share.RequestAsync(request);
            })
        };
        GestureRecognizers.Add(tapGestureRecognizer);

    }
}
