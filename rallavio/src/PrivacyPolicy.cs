/*
 * Builds a page that shows the privacy policy as HTML in a WebView, under a custom navigation bar
 * and a title bar, and hands mailto links to the system.
 */
using rallavio.Util;

namespace rallavio;

public class PrivacyPolicy : ZALRARELContentPage
{
    private Layout navigationLayout;

    public PrivacyPolicy()
    {
        // The built-in bar is hidden because navigationLayout supplies the page's own navigation.
        NavigationPage.SetHasNavigationBar(this, false);
        navigationLayout = new NavigationUtil().Navigate(true);

        var titleLayout = ViewUtil.getOneImageButtonLayout(
            MessageUtil.getValue("label.PrivacyPolicy.title"),
            true, false, "",
            Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Color.FromRgb(229, 92, 35),
            7,
            true);

        // The resource name starts with the locale, so a locale of "en" loads
        // "en_privacypolicy.txt".
        var html = AppUtil.GetResourceString(AppUtil.Locale() + "_privacypolicy.txt");

        var privacyPolicyWebView = new WebView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Source = new HtmlWebViewSource { Html = html }
        };
        privacyPolicyWebView.Navigating += async (sender, e) =>
        {
            if (e.Url.StartsWith("mailto", StringComparison.InvariantCultureIgnoreCase))
            {
                // Cancelling keeps the WebView from loading the mailto link itself; other links
                // navigate as usual.
                e.Cancel = true;
                await Launcher.OpenAsync(new Uri(e.Url));
            }
        };

        Content = new ParentStackLayout
        {
            Spacing = 5,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children = { navigationLayout, titleLayout, privacyPolicyWebView }
        };
    }
}
