/*
 * Shows the locale-specific user agreement HTML in a web view beneath the navigation bar and
 * title. Any http or https link tapped in the text opens in the system browser instead.
 */
namespace rallavio;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

public class UserAgreement : ZALRARELContentPage
{
    private Layout navigationLayout;
    public UserAgreement()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        this.navigationLayout = new NavigationUtil().Navigate();

        var title = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.user.agreement"), true, false, "", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Color.FromRgb(229, 92, 35), 7, true);

        // The resource name is the locale prefix joined to a fixed suffix, so a locale of "en"
        // reads "en_useragreement.txt".
        string html = AppUtil.GetResourceString(AppUtil.Locale() + "_useragreement.txt");

        var webView = new WebView();
        webView.HorizontalOptions = LayoutOptions.FillAndExpand;
        webView.VerticalOptions = LayoutOptions.FillAndExpand;
        HtmlWebViewSource htmlWebViewSource = new HtmlWebViewSource();
        htmlWebViewSource.Html = html;
        webView.Source = htmlWebViewSource;
        webView.Navigating += (sender, e) =>
        {
            // The case-insensitive "http" prefix also matches "https". Such links are handed to
            // the system launcher without awaiting, and the in-view load is cancelled; any other
            // URL loads inside the web view.
            if (e.Url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                Launcher.OpenAsync(new Uri(e.Url));
                e.Cancel = true;

            }
        };

        this.Content = new ParentStackLayout()
        {
            Spacing = 5,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children =
            {
                this.navigationLayout,
                title,
                webView
            }
        };
    }
}
