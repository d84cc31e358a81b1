/*
 * Builds styled MAUI views in code. It makes labels from a Font and one-unit-high separator lines.
 * It also makes header images wrapped in a full-width stack layout, either cached from a URL or
 * loaded from a file.
 */
using FFImageLoading.Maui;

namespace rallavio.Util;

public static class LabelUtil
{
    /// <summary>
    /// Bold is set for any weight at or above Bold, and Italic for any slant other than Default;
    /// the two flags combine.
    /// </summary>
    public static Label createLabel(string text, Font font, Color textColor, Color backgroundColor = null) => new Label
    {
        Text = text,
        FontFamily = font.Family,
        FontSize = font.Size,
        FontAttributes = (font.Weight >= FontWeight.Bold ? FontAttributes.Bold : FontAttributes.None) | (font.Slant == FontSlant.Default ? FontAttributes.None : FontAttributes.Italic),
        FontAutoScalingEnabled = font.AutoScalingEnabled,
        TextColor = textColor,
        BackgroundColor = backgroundColor
    };

    public static BoxView createBorder(Color color) => new BoxView { Color = color, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand };
}

public static class HeaderUtil
{
    static StackLayout HeaderLayout(Image image)
    {
        // AspectFit keeps the whole image visible at its proportions while it fills the width.
        image.Aspect = Aspect.AspectFit;
        image.HorizontalOptions = LayoutOptions.FillAndExpand;
        return new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { image } };
    }

    /// <summary>
    /// CachedImage keeps the downloaded image for 30 days before the URL is fetched again.
    /// </summary>
    public static StackLayout setHeaderImageFromUri(string url) =>
        HeaderLayout(new CachedImage { Source = url, CacheDuration = TimeSpan.FromDays(30) });

    public static StackLayout setHeaderImage(string file) => HeaderLayout(new Image { Source = ImageSource.FromFile(file) });
}
