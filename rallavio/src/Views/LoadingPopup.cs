using Mopups.Pages;

namespace rallavio;

/// <summary>
/// A dimmed popup with a spinner that stays until it is popped; taps on the background are ignored.
/// </summary>
public class LoadingPopup : PopupPage
{
    public LoadingPopup()
    {
        CloseWhenBackgroundIsClicked = false;
        BackgroundColor = Color.FromRgba(0, 0, 0, 0.4);
        Content = new ActivityIndicator
        {
            IsRunning = true,
            Color = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
    }
}
