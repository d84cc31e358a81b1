/*
 * Shows the LinkedIn OAuth sign-in in a web view and exchanges the code from its callback address
 * for a session. The constructor builds the layout and starts the spinner, AfterPush points the
 * web view at the login URI, and LoadFinished hides the spinner again. Each Uri or Source change
 * runs w_PropertyChanged, which acts only once the address starts with the callback URL: it pulls
 * out the code, calls LoginLinkedinAsync, then navigates on success or offers a Retry/Cancel
 * dialog. Exceptions from that call go into the base page's captured-exception properties and are
 * handed to ProcessException.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Controls;
using rallavio.data.model;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;

public class LinkedinLoginPage : ZALRARELContentPage
{
    private readonly ActivityIndicator _indicator;
    private readonly ZALRARELWebView _webView;
    /// <summary>
    /// One service instance builds both the first login URI in AfterPush and the URI reloaded when
    /// the user picks Retry.
    /// </summary>
    private readonly LinkedinOauthService _oauthService = new LinkedinOauthService();

    public LinkedinLoginPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        var navigationLayout = new NavigationUtil().Navigate();

        var webViewContainer = new ContentView()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0)
        };

        _webView = new ZALRARELWebView()
        {
            AutoResize = true, VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = true, IsEnabled = true
        };
        // Both handlers are attached before any Source is set, so the very first navigation and
        // load are seen.
        _webView.PropertyChanged += w_PropertyChanged;
        _webView.LoadFinished += w_LoadFinished;

        _indicator = new ActivityIndicator();

        webViewContainer.Content = _webView;

        var parentLayout = new ParentStackLayout()
        {
            Spacing = 0,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children = { navigationLayout, _indicator, webViewContainer },
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        Content = parentLayout;

        // The spinner stays visible from construction until the web view raises its first
        // LoadFinished.
        ShowIndicator();
    }

    public override async Task<bool> AfterPush()
    {
        // Loading starts here rather than in the constructor, so the page is already on the stack
        // when the sign-in page begins to load; the method always returns true.
        var loginURI = _oauthService.LoginURI();
        Console.Out.WriteLine("Login URI: " + loginURI);

        _webView.Source = loginURI;
        return true;
    }

    private void w_LoadFinished(object? sender, EventArgs e)
    {
        HideIndicator();
    }

    private void ShowIndicator()
    {
        _indicator.IsRunning = true;
        _indicator.IsVisible = true;
        // The height is set only when showing; HideIndicator leaves it at 40 and relies on
        // IsVisible alone.
        _indicator.HeightRequest = 40;
    }

    private void HideIndicator()
    {
        _indicator.IsRunning = false;
        _indicator.IsVisible = false;
    }

    /// <summary>
    /// Runs on every property change of the web view, so everything below is filtered by property
    /// name and then by URL prefix.
    /// </summary>
    private async void w_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The current address may be reported through either property, so a change to either one
        // triggers the callback check.
        if (e.PropertyName == "Uri"
            || e.PropertyName == "Source")
        {
            if (sender is ZALRARELWebView webView)
            {
                var url = string.Empty;
                // Prefers the web view's Uri and falls back to a UrlWebViewSource's Url; with
                // neither, url stays empty.
                if (webView?.Uri != null)
                {
                    url = webView!.Uri.ToString();
                }
                else if (webView?.Source is UrlWebViewSource urlWebViewSource)
                {
                    url = urlWebViewSource.Url;
                }

                if (url.StartsWith(Configuration.LINKEDIN_CALLBACK))
                {
                    // The web view is hidden so the callback page itself is not shown while the
                    // code is exchanged.
                    _webView.IsVisible = false;
                    HideIndicator();
                    Uri uri = new Uri(url);
                    // Splitting on '?', '&' and '=' flattens names and values into one array, e.g.
                    // "?code=abc&state=x" gives ["", "code", "abc", "state", "x"], so the value
                    // follows its name and the loop finds "abc" at index 2.
                    var queryParams = uri.Query.Split('?', '&', '=');

                    string? code = null;
                    for (int i = 0; i < queryParams.Length; i++)
                    {
                        if (queryParams[i].Equals("code"))
                        {
                            code = queryParams[i + 1];
                            break;
                        }
                    }

                    // A callback without a code falls to the same Retry/Cancel dialog that a
                    // failed login shows.
                    if (!string.IsNullOrEmpty(code))
                    {
                        EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                        ShowIndicator();
                        // Both captured exceptions are cleared first, so ProcessException sees
                        // only what this attempt captured.
                        CapturedNormalException = null;
                        CapturedWebException = null;
                        try
                        {
                            SessionUser sessionUser = await evnezaService.LoginLinkedinAsync(code);
                            // Success needs a non-null user with no Error_msg; anything else shows
                            // the Retry/Cancel dialog.
                            if (sessionUser != null && sessionUser.Error_msg == null)
                            {
                                HideIndicator();

                                // On Windows the app pops back to its root page and does not push
                                // MyEvneZaScreen or the confirm screen.
                                if (AppUtil.IsWindows())
                                {
                                    await App.Navigation.PopToRootAsync(false);
                                }
                                else
                                {
                                    await Navigation.PushAsync(new MyEvneZaScreen(), false);

                                    // New users get ConfirmLinkedinDetailsScreen on top of
                                    // MyEvneZaScreen.
                                    if (sessionUser.Is_new == true)
                                    {
                                        await Navigation.PushAsync(new ConfirmLinkedinDetailsScreen(), false);
                                    }

                                    // Clean linkedin register screens
                                    for (int i = App.Navigation.Navigation.NavigationStack.Count - (sessionUser.Is_new == true?3:2); i >= 0                                ; i--)
                                    {
                                        // Counting down from the top of App.Navigation's stack,
                                        // the loop keeps the top three pages for new users and the
                                        // top two otherwise and removes every page below them;
                                        // e.g. with 5 pages and Is_new, i starts at 2 and removes
                                        // indices 2, 1 and 0.
                                        App.Navigation.Navigation.RemovePage(
                                            App.Navigation.Navigation.NavigationStack[i]);
                                    }
                                }
                            }
                            else
                            {
                                // The web view is shown again before the dialog; Retry reloads the
                                // login URI and Cancel pops this page.
                                _webView.IsVisible = true;
                                if (await DisplayAlert("Error",
                                        "Something went wrong during login, you may want to try again", "Retry",
                                        "Cancel"))
                                {
                                    _webView.Source = _oauthService.LoginURI();
                                }
                                else
                                {
                                    await App.PopAsync();
                                }
                            }
                        }
                        catch (WebException webException)
                        {
                            CapturedWebException = ExceptionDispatchInfo.Capture(webException);
                        }
                        catch (Exception exception)
                        {
                            CapturedNormalException = ExceptionDispatchInfo.Capture(exception);
                        }

                        // This runs on every path through the code branch, including success,
                        // after the try/catch has stored any exception.
                        await ProcessException();
                        HideIndicator();
                    }
                    else
                    {
                        _webView.IsVisible = true;
                        if (await DisplayAlert("Error",
                                "Something went wrong during login, you may want to try again", "Retry",
                                "Cancel"))
                        {
                            _webView.Source = _oauthService.LoginURI();
                        }
                        else
                        {
                            await App.PopAsync();
                        }
                    }
                }
            }
        }
    }
}
