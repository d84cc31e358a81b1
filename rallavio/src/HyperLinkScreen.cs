/*
 * Shows a web page in a web view under a custom navigation bar with a loading indicator and, when
 * a chat URI is given, a collapsible chat web view next to it. The constructor builds the views
 * but does not place them. UpdateLayout places them in the root grid, called first from AfterPush
 * through GetSponsorHyperLinkScreen and again from OnSizeAllocated whenever the size changes. With
 * chat, wide sizes put the chat on the left and a toggle button in a middle column, and other
 * sizes put the chat below the page. The bar's right button is a favorite toggle when a sponsor is
 * passed, otherwise a share button when share text is present.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using rallavio.Util;
using Microsoft.Maui.Storage;
using rallavio.Views.Components; // Importeer de ShareButton component
using static rallavio.Views.Fonts;

namespace rallavio;

public class HyperLinkScreen : ZALRARELContentPage
{
    private Grid parentLayout;
    private StackLayout navigationBarAndIndicatorLayout;
    private StackLayout navigationLayout;
    private ActivityIndicator indicator;
    private ContentView browserLayout;
    private ZALRARELWebView browser;
    private string uri;

    // primitives
    private PromotionalItem sponsor;

    /// <summary>
    /// Last size handed to OnSizeAllocated; it decides whether a rebuild is needed and which
    /// orientation layout and button icon to use.
    /// </summary>
    private double width;
    private double height;
    private Color primaryColor;

    // Chat vars

    private ZALRARELWebView chatBrowser;
    private Button chatIcon;
    private string _chatUri;
    /// <summary>
    /// True while the chat browser is shown; it is set once the chat browser exists and flipped on
    /// every button tap.
    /// </summary>
    private bool _IsExpanded;
    /// <summary>
    /// Re-entrancy guard for the chat toggle handler.
    /// </summary>
    private bool _IsExpanding;

    public HyperLinkScreen(string uri, Color primColor, PromotionalItem sponsor = null,
        string shareText = null, string chatUri = null)
    {
        this.uri = uri;
        primaryColor = primColor;
        this.sponsor = sponsor;
        // These hold whatever the page reports before it is laid out, so the first allocation with
        // a different size runs UpdateLayout.
        width = Width;
        height = Height;

        // Initialize parent layout
        parentLayout = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            RowSpacing = 0,
            ColumnSpacing = 0,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            }
        };

        // Initialize activity indicator
        indicator = new ActivityIndicator
        {
            IsRunning = true,
            IsEnabled = true,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(10),
        };

        // Initialize browser layout
        navigationLayout = new StackLayout();

        browserLayout = new ContentView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0),
        };

        // The chat views are created only for a non-empty chat URI; elsewhere a null chatBrowser
        // means the page has no chat.
        if (!string.IsNullOrEmpty(chatUri))
        {
            // Zet de chat URI
            _chatUri = chatUri;

            // Must run after primaryColor is set, because the button takes its background and
            // border colour from it.
            CreateChatButton();

            CreateChatBrowser();
        }

        // Initialize web view
        browser = new ZALRARELWebView
        {
            AutoResize = true,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsVisible = true,
            IsEnabled = true,
        };

        // The platform bar is hidden because NavigationUtil supplies the page's own bar.
        NavigationPage.SetHasNavigationBar(this, false);

        // setup favorite button if sponsor exists
        View rightIcon = null;

        if (sponsor != null)
        {
            // make favorite icon
            var favoriteIcon = new FavoriteButton
            {
                HeightRequest = EventTab.MainNavigationBarImageSize,
                WidthRequest = EventTab.MainNavigationBarImageSize,
                BindingContext = sponsor
            };
            // Both bindings resolve by property name against the sponsor set as BindingContext, so
            // the icon hides itself for non-exhibitors and shows the favorite state.
            favoriteIcon.SetBinding(IsVisibleProperty, "Is_exhibitor");
            favoriteIcon.SetBinding(FavoriteButton.SelectedProperty, "Is_Favorite");
            EventTabButton favoriteButton = EventTab.GetTabLayout(favoriteIcon);
            // The request is chosen from the current Is_Favorite value. Network WebExceptions are
            // swallowed silently, and any other exception is logged with this page's type name.
            favoriteIcon.Clicked += async (source, args) =>
            {
                var apicall = AppSessionUtil.getEvnezaService();
                try
                {
                    if (sponsor.Is_Favorite)
                        await apicall.DeleteFavoriteSponsorAsync(sponsor);
                    else
                        await apicall.FavoriteSponsorAsync(sponsor);
                }
                catch (System.Net.WebException)
                {
                }
                catch (Exception ex)
                {
                    var dataDictionary = new Dictionary<string, string> { { "where", this.GetType().Name } };
                    App.ErrorTracker.LogException(ex, true, dataDictionary);
                }
            };

            // The wrapper from GetTabLayout goes into the bar, not the bare icon.
            rightIcon = favoriteButton; // override right icon
        }
        // Gebruik de ShareButton als sponsor null is
        else if (!string.IsNullOrWhiteSpace(shareText))
        {
            // The shared link is the same URI the page loads.
            rightIcon = new ShareButton(Colors.White)
            {
                ShareText = shareText,
                ShareURI = uri // Gebruik de URI als het te delen artikel
            };
        }

        // Use the NavigationUtil to create the navigation bar
        navigationLayout =
            new NavigationUtil().Navigate(true, primaryColor, rightButton: rightIcon);

        // attach the load finished event
        browser.LoadFinished += w_LoadFinished;

        // Add the navigation layout to the top
        navigationLayout.MinimumHeightRequest = EventTab.MainNavigationBarSize;
        navigationLayout.HorizontalOptions = LayoutOptions.FillAndExpand;

        // Row 0 of the root grid: the bar with the indicator below it, which stays until a load
        // finishes.
        navigationBarAndIndicatorLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Spacing = 0
        };

        // Voeg navigatiebar toe aan de bovenkant van het scherm
        navigationBarAndIndicatorLayout.Children.Add(navigationLayout);
        // Ondersteuningsanimatie toevoegen
        navigationBarAndIndicatorLayout.Children.Add(indicator);

        // Layouts move browserLayout between grids, so the web view itself keeps a single parent.
        browserLayout.Content = browser;
    }

    private void CreateChatBrowser()
    {
        // Initialize chat browser with the chat URI
        chatBrowser = new ZALRARELWebView
        {
            Source = _chatUri,
            IsVisible = true,
            IsEnabled = true,
            AutoResize = true,
        };

        // Attach LoadFinished event handler to the chatBrowser
        chatBrowser.LoadFinished += w_LoadFinished;

        // Starts expanded, matching IsVisible = true above.
        _IsExpanded = true;
    }

    /// <summary>
    /// Loads the page only after the page has been pushed. It returns true even when the URL was
    /// invalid and the page was popped again.
    /// </summary>
    public override async Task<bool> AfterPush()
    {
        // Call GetSponsorHyperLinkScreen method
        await GetSponsorHyperLinkScreen(uri);

        // Return true to indicate that the operation was successful
        return true;
    }


    /// <summary>
    /// UpdateLayout runs first so the web view is in the tree before its Source is set. new Uri
    /// throws on a malformed or relative string; the catch then shows a localized alert, pops this
    /// page and logs the exception.
    /// </summary>
    public async Task GetSponsorHyperLinkScreen(string uri)
    {
        try
        {
            UpdateLayout(); // make sure layout is up to date

            // update the url
            browser.Source = new Uri(uri);
        }
        catch (Exception e)
        {
            await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("msg.invalid.web.url"),
                MessageUtil.getValue("label.ok"));
            await App.PopAsync();
            App.ErrorTracker.LogException(e, "HyperLinkScreen");
        }
    }

    /// <summary>
    /// Shared by both web views, so a load finishing in either one hides the indicator.
    /// </summary>
    void w_LoadFinished(object sender, EventArgs e)
    {
        indicator.IsVisible = false;

        // Sets every viewport meta tag to device width with the scale fixed at 1.
        var script =
            "var v=document.getElementsByName('viewport'); for(var i=0;i<v.length;i++){    v[i].setAttribute('content', 'width=device-width, initial-scale=1.0, maximum-scale=1.0, minimum-scale=1.0');}";

        // The script runs on the main thread and only when a chat browser exists.
        Device.BeginInvokeOnMainThread(async () =>
        {
            if (chatBrowser != null)
            {
                await chatBrowser.EvaluateJavaScriptAsync(script);
            }
        });
    }


    // message center


    private void OnChatButtonTapped(object? sender, EventArgs e)
    {
        if (_IsExpanding) return;

        if (chatBrowser != null)
        {
            _IsExpanding = true;

            // The new visibility is the opposite of the current state; the flag is flipped
            // afterwards so the icon shows the new state.
            if (!_IsExpanded)
            {
                // Expand the browser
                chatBrowser.IsVisible = true;
            }
            else
            {
                // Collapse the browser
                chatBrowser.IsVisible = false;
            }

            _IsExpanded = !_IsExpanded;

            // Change the icon based on the expanded state
            ChangeChatButtonIcon(_IsExpanded);

            _IsExpanding = false;
        }

        Console.WriteLine("Expander tapped.");
    }


    /// <summary>
    /// Rebuilding clears and re-adds every child, so it only happens when width or height really
    /// changes.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        System.Diagnostics.Debug.WriteLine(@"grid on size allocated...");

        if (this.width != width || this.height != height)
        {
            // Update layout of the grid
            this.width = width;
            this.height = height;

            // update the layout
            UpdateLayout();
        }
    }

    /// <summary>
    /// Rebuilds the whole tree: the root grid is emptied, views are placed for the current case,
    /// and the grid is set as Content again.
    /// </summary>
    void UpdateLayout()
    {
        // remove all children
        parentLayout.Children.Clear();

        // Views reused from a previous build must leave their old containers before being added again
        if (chatBrowser != null)
        {
            // These views may still sit in the inner grid or container from the previous build,
            // which clearing the root grid does not empty.
            DetachFromParent(browserLayout);
            DetachFromParent(chatBrowser);
            DetachFromParent(chatIcon);
        }

        // Controleer of chatBrowser is ingesteld
        if (chatBrowser != null)
        {
            // Landscape only when strictly wider than tall; a square size gets the portrait
            // layout.
            if (width > height)
            {
                SetupLandscapeLayout();
            }
            else
            {
                SetupPortraitLayout();
            }
        }
        else
        {
            // Wanneer chatBrowser niet is ingesteld, toon alleen de navigatiebar en de browserLayout
            parentLayout.Add(navigationBarAndIndicatorLayout, 0, 0);
            // Without chat, the page fills row 1 directly.
            parentLayout.Add(browserLayout, 0, 1);
        }

        // Set content
        Content = parentLayout;
    }

    /// <summary>
    /// Only Layout and ContentView parents are handled; a null view or a view without such a parent
    /// is left as is.
    /// </summary>
    private static void DetachFromParent(View view)
    {
        if (view?.Parent is Layout layout)
            layout.Remove(view);
        else if (view?.Parent is ContentView contentView)
            contentView.Content = null;
    }

    /// <summary>
    /// Three columns on one row: the chat, the toggle button, then the page filling the remaining
    /// width.
    /// </summary>
    private void SetupLandscapeLayout()
    {
        var chatGrid = new Grid
        {
            ColumnSpacing = 0,
            Padding = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
        };

        // Voeg kolommen toe aan de nieuwe grid
        chatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        // Both auto columns follow their content, so a hidden chat browser lets the page widen.
        chatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        chatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        chatIcon.VerticalOptions = LayoutOptions.Center;
        chatIcon.HorizontalOptions = LayoutOptions.Start;

        var chatContainer = new ContentView
        {
            Content = chatIcon
        };

        // Voeg chatBrowser toe aan linkerkant op rij 0
        chatGrid.Add(chatBrowser, 0, 0);

        // Voeg browser toe aan rechterkant op rij 0
        chatGrid.Add(browserLayout, 2, 0);

        // The button is wrapped in a new ContentView on every build, which is why DetachFromParent
        // also handles ContentView parents.
        chatGrid.Add(chatContainer, 1, 0); // Midden op rij 0

        // Stel hoogte in voor chatBrowser
        chatBrowser.HeightRequest = height;
        // For example, width 1080 gives a chat column 400 wide, with the full page height.
        chatBrowser.WidthRequest = width / 2.7;

        // Voeg navigatiebar toe aan bovenkant
        parentLayout.Add(navigationBarAndIndicatorLayout, 0, 0);
        // Voeg chatGrid toe aan onderkant
        parentLayout.Add(chatGrid, 0, 1);

        // Re-applies the glyph and margin that match this orientation.
        ChangeChatButtonIcon(_IsExpanded);
    }

    /// <summary>
    /// Three rows: the page fills the space, then the button, then the chat along the bottom.
    /// </summary>
    private void SetupPortraitLayout()
    {
        var portraitGrid = new Grid
        {
            RowSpacing = 0,
            Padding = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
        };

        // Voeg rijen toe aan de nieuwe grid
        portraitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The auto rows collapse when the chat is hidden, giving the page the height.
        portraitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        portraitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        chatIcon.VerticalOptions = LayoutOptions.End;
        chatIcon.HorizontalOptions = LayoutOptions.Center;

        var chatContainer = new ContentView
        {
            Content = chatIcon
        };

        // Voeg browser toe aan bovenkant
        portraitGrid.Add(browserLayout, 0, 0);

        // Voeg chatContainer toe op rij 1
        portraitGrid.Add(chatContainer, 0, 1);

        // Voeg chatBrowser toe aan onderkant
        portraitGrid.Add(chatBrowser, 0, 2);

        // Stel hoogte in voor chatBrowser
        chatBrowser.HeightRequest = height / 2.3;
        // For example, height 920 gives a chat 400 tall across the full width.
        chatBrowser.WidthRequest = width;

        // Voeg navigatiebar toe
        parentLayout.Add(navigationBarAndIndicatorLayout, 0, 0);
        // Voeg portraitGrid toe
        parentLayout.Add(portraitGrid, 0, 1);

        ChangeChatButtonIcon(_IsExpanded);
    }

    private void CreateChatButton()
    {
        // A 34 by 34 round button, since the corner radius is half its size. Its text is a
        // FontAwesome glyph with scaling off so it keeps this fixed size.
        chatIcon = new Button
        {
            TextColor = Colors.White,
            BackgroundColor = primaryColor,
            Text = "\uF078",
            BorderColor = primaryColor,
            Padding = 0,
            FontSize = 30,
            FontFamily = FontAwesome,
            FontAutoScalingEnabled = false,
            HeightRequest = 34,
            WidthRequest = 34,
            CornerRadius = 17,
            BorderWidth = 3,
            Margin = new Thickness(0, -5, 0, 0),
        };

        chatIcon.Clicked += OnChatButtonTapped;
    }

    private void ChangeChatButtonIcon(bool isExpanded)
    {
        // Each orientation has its own glyph pair and margin, so this must run again after an
        // orientation change as well as after a toggle.
        var isLandscape = width > height;

        if (isLandscape)
        {
            // The negative right margin in landscape replaces the negative top margin used in
            // portrait.
            chatIcon.Margin = new Thickness(0, 0, -5, 0);

            if (isExpanded)
            {
                chatIcon.Text = "\uF053";
            }
            else
            {
                chatIcon.Text = "\uF054";
            }
        }
        else
        {
            chatIcon.Margin = new Thickness(0, -5, 0, 0);

            if (isExpanded)
            {
                chatIcon.Text = "\uF078";
            }
            else
            {
                chatIcon.Text = "\uF077";
            }
        }
    }
}
