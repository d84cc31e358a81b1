/*
 * Shows a page that opens the social network's share page in a web view, with text built from the
 * event's template. The placeholders are filled from the event and the asked question, and the
 * result is URL-encoded.
 */
namespace rallavio;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

public class TwitterShareScreen : ZALRARELContentPage
{
    private Layout navigationLayout;
    /// <summary>
    /// Builds a page that opens the share dialog of the social network prefilled with the asked
    /// question. Expects zalrarelEvent.settings and its template to be non-null.
    /// </summary>
    public TwitterShareScreen(Event zalrarelEvent, AskedQuestion askedQuestion) {
        NavigationPage.SetHasNavigationBar(this, false);
        this.navigationLayout = new NavigationUtil().Navigate();

        var stackLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
        };

        // Each Replace swaps every occurrence of its placeholder. For example, "%question% at
        // %event% %hashtag%" with question "Why?", event "Expo" and hashtag "#x" becomes "Why? at
        // Expo #x".
        string tweet = string.Empty;
        EventSetting settings = zalrarelEvent.settings;
        tweet = settings.twitter_template;
        tweet = tweet.Replace("%question%", askedQuestion.content);
        tweet = tweet.Replace("%event%", zalrarelEvent.name);
        tweet = tweet.Replace("%hashtag%", settings.hashtag);

        var webView = new WebView();
        UrlWebViewSource urlWebViewSource = new UrlWebViewSource();
        // EscapeDataString percent-encodes spaces, '#' and '&', so "#x" becomes "%23x" and the
        // whole text stays within the single text parameter.
        urlWebViewSource.Url = $"http://twitter.com/share?text={Uri.EscapeDataString(tweet)}";
        webView.Source = urlWebViewSource;
        webView.HorizontalOptions = LayoutOptions.FillAndExpand;
        webView.VerticalOptions = LayoutOptions.FillAndExpand;

        stackLayout.Children.Add(webView);

        this.Content = new ParentStackLayout()
        {
            Spacing = 5,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children =
            {
                this.navigationLayout,
                stackLayout
            }
        };
    }
}
