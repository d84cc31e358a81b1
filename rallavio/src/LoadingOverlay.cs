using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio;

public class LoadingOverlay : StackLayout
{
    public LoadingOverlay(ActivityIndicator indicator)
    {
#if IOS
                indicator.TranslationY = -40;
#endif

#if ANDROID
        indicator.TranslationY = 90;
#endif
        indicator.Color = Colors.Black;
        WidthRequest = 200;
        HeightRequest = 200;
        Children.Add(indicator);
        IsVisible = false;
    }
}
