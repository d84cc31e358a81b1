/*
 * Shows the support page in a web view under a navigation header. A spinner starts when the page
 * is built and stops when the web view reports that its load has finished. The URL is only
 * assigned in AfterPush, so nothing loads until the page has been pushed.
 */
using Microsoft.Maui.Controls;
using rallavio.data.model;
using rallavio.data.service;
using rallavio.Util;

namespace rallavio;

public class FAQScreen : ZALRARELContentPage
{
    private readonly ActivityIndicator _indicator;
    private readonly ZALRARELWebView _webView;


    public FAQScreen()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        var layout = new NavigationUtil().Navigate(true, null, MessageUtil.getValue("label.support-page"), null, null);

        _webView = new ZALRARELWebView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
        };
        // Subscribed before any Source is set, so the first finished load always hides the
        // spinner.
        _webView.LoadFinished += w_LoadFinished;

        _indicator = new ActivityIndicator();

        var mainContentLayout = new ParentStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children =
            {
                layout,
                _indicator,
                _webView
            },
            VerticalOptions = LayoutOptions.FillAndExpand
        };


        // Started here and stopped only by w_LoadFinished, so it keeps running until the first
        // load finishes.
        ShowIndicator();

        Content = mainContentLayout;
    }

    public override async Task<bool> AfterPush()
    {
        // Read from the message resources at push time rather than hard-coded.
        _webView.Source = MessageUtil.getValue("url.support");
        return true;
    }

    void w_LoadFinished(object? sender, EventArgs e)
    {
        HideIndicator();
    }

    private void ShowIndicator()
    {
        _indicator.IsRunning = true;
        _indicator.IsVisible = true;
        // HideIndicator leaves this height in place and only clears IsRunning and IsVisible.
        _indicator.HeightRequest = 40;
    }

    private void HideIndicator()
    {
        _indicator.IsRunning = false;
        _indicator.IsVisible = false;
    }
}
