/*
 * Builds, in its constructor, a scrollable page that greets the session's current user, shows two
 * localized info texts and offers two rounded tap targets plus a round bottom button. The first
 * tap target pushes a HyperLinkScreen whose address is filled with the user's name and e-mail. The
 * second shows the page's activity indicator while it pushes UpgradeOrganizerScreen. The bottom
 * button hands the localized "evneza.url" address to the system launcher. Exceptions from the
 * upgrade push are stored in the inherited CapturedWebException or CapturedNormalException fields
 * instead of propagating.
 */
using rallavio.Util;
using System.Runtime.ExceptionServices;
using rallavio.Views;

namespace rallavio;

public class FlyerScreen : ZALRARELContentPage
{
    /// <summary>
    /// Header bar built by NavigationUtil; it is placed first in the scroll content, above the main
    /// layout and the bottom strip.
    /// </summary>
    readonly StackLayout _navigationLayout;
    /// <summary>
    /// Hidden at start and shared with OpenUpgradeOrCreateOrganizer, which shows it while the
    /// upgrade page is pushed; it sits between the top image and the greeting block.
    /// </summary>
    readonly ActivityIndicator indicator;

    public FlyerScreen()
    {
        // The platform navigation bar is turned off; the NavigationUtil header built next is shown
        // at the top of the scroll content instead.
        NavigationPage.SetHasNavigationBar(this, false);
        _navigationLayout =
            new NavigationUtil().Navigate(
                true,
                Configuration.PRIMARY_APP_COLOR,
                "",
                null,
                null,
                null,
                null
            );

        indicator = new ActivityIndicator()
        {
            IsVisible = false,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start
        };
        Image mainImage = new Image()
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = 0,
            Source = "elma.png"
        };

        // The service is read once here, so the greeting text is fixed at construction and does
        // not follow later changes of CurrentUser.
        EvnezaService service = AppSessionUtil.getEvnezaService();

        // A German locale uses the full name, any other locale only the first name: "Hallo " +
        // Fullname + "," versus "Hi " + First_name + ",". Because CurrentUser is read with ?. and
        // concatenating null adds nothing, a missing user yields just "Hallo ," or "Hi ,".
        Label welcomeLabel = new Label()
        {
            Text = AppUtil.Locale() == "de" ? "Hallo " + service.CurrentUser?.Fullname + "," : "Hi " + service.CurrentUser?.First_name+",",
            TextColor = Configuration.PRIMARY_APP_COLOR,
            FontSize = PlatformHelper.OnPlatform(36, 30, 30),
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center
        };

        Label infoLabel1 = new Label()
        {
            Text = MessageUtil.getValue("flyer.message"),
            TextColor = Color.FromArgb("#515151"),
            FontSize = PlatformHelper.OnPlatform(14, 12, 12),
            Margin = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center
        };

        Label infoLabel2 = new Label()
        {
            Text = MessageUtil.getValue("flyer.message2"),
            TextColor = Color.FromArgb("#515151"),
            FontSize = PlatformHelper.OnPlatform(14, 12, 12),
            Margin = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center
        };


        /*** send request button ***/
        var innerLayout1 = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 8,
            Children =
            {
                new Image()
                {
                    HeightRequest = 35,
                    WidthRequest = 35,
                    Source = "icon_support.png",
                    Aspect = Aspect.AspectFill,
                    VerticalOptions = LayoutOptions.Start
                },
                new Label()
                {
                    WidthRequest = 180,
                    HeightRequest = 40,
                    Text = MessageUtil.getValue("flyer.helpMeButton"),
                    TextColor = Colors.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = PlatformHelper.OnPlatform(14, 12, 12),
                    FontAttributes = FontAttributes.Bold
                }
            }
        };

        // Pill shape: a CornerRadius of 25 is half the HeightRequest of 50, so both short ends are
        // fully rounded.
        var innerFrame1 = new Frame()
        {
            CornerRadius = 25,
            HeightRequest = 50,
            HasShadow = false,
            HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(20, 8, 20, 8),
            Content = innerLayout1
        };

        // OpenInAppRequestForm is async void, so the command starts it and returns without waiting
        // for the page push to finish.
        var tapGestureRecognizer1 = new TapGestureRecognizer
        {
            Command = new DebounceCommand(() =>
            {
                OpenInAppRequestForm();
            })
        };

        // Add the TapGestureRecognizer to the Frame
        innerFrame1.GestureRecognizers.Add(tapGestureRecognizer1);
        /*** send request button ***/


        /*** whitelabel button ***/
        var innerLayout2 = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 8,
            Children =
            {
                new Image()
                {
                    HeightRequest = 35,
                    WidthRequest = 35,
                    Source = "step_build.png",
                    Aspect = Aspect.AspectFill,
                    VerticalOptions = LayoutOptions.Start
                },
                new Label()
                {
                    WidthRequest = 180,
                    HeightRequest = 40,
                    Text = MessageUtil.getValue("flyer.doSelf"),
                    TextColor = Colors.White,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = PlatformHelper.OnPlatform(14, 12, 12),
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.WordWrap,
                    LineHeight = 1.0
                },
            }
        };

        // Same pill geometry and color as the first frame, so the two actions line up as a
        // matching pair in the grey area.
        var innerFrame2 = new Frame()
        {
            CornerRadius = 25,
            HeightRequest = 50,
            HasShadow = false,
            HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(20, 8, 20, 8),
            Content = innerLayout2
        };


        // A tap starts OpenUpgradeOrCreateOrganizer, which is also async void and runs on without
        // being awaited.
        var tapGestureRecognizer2 = new TapGestureRecognizer
        {
            Command = new DebounceCommand(() =>
            {
                OpenUpgradeOrCreateOrganizer();
            })
        };

        // Add the TapGestureRecognizer to the Frame
        innerFrame2.GestureRecognizers.Add(tapGestureRecognizer2);
        /*** whitelabel button ***/
        
        StackLayout innerMiddleLayout = new StackLayout()
        {
            Spacing = 20,
            Padding = new Thickness(10, 30, 10, 30),
            BackgroundColor = Color.FromArgb("#f6f6f6"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End,
            Children =
            {
                innerFrame1,
                innerFrame2
            }
        };


        // On Android the glyph size rises from 15 to 20 and the square button from 30 to 40; every
        // other platform keeps the smaller values.
        int questionMarkSize = 15;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            questionMarkSize = 20;
        }

        int buttonSizeBottom = 30;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            buttonSizeBottom = 40;
        }

        // CornerRadius is half the side length, which makes the button a circle: 30 gives 15 and
        // 40 gives 20. FontSize is questionMarkSize times 1.5, that is 22.5 elsewhere and 30 on
        // Android. Auto scaling is off so the glyph keeps its size inside the fixed circle.
        var questionMarkButtonBottom = new Button
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            CornerRadius = buttonSizeBottom / 2,
            BorderWidth = 1,
            BorderColor = Colors.White,
            Padding = 0,
            FontSize = questionMarkSize*1.5,
            Text = "\uF0AC",
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            TextColor = Colors.White,
            HeightRequest = buttonSizeBottom,
            WidthRequest = buttonSizeBottom,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // Event handler for button click
        questionMarkButtonBottom.Clicked += async (sender, e) =>
        {
            // The Uri constructor throws UriFormatException on a malformed address; both that and
            // a launcher failure end in the catch below, and the page stays as it is.
            try
            {
                await Launcher.OpenAsync(
                    new Uri(MessageUtil.getValue("evneza.url")));
            }
            catch (Exception)
            {
                
            }
        };

        // Primary-colored strip that ends the scroll content and centres the round button; its End
        // alignment keeps it below the main layout.
        ContentView questionMarkContentBottom = new ContentView
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(5, 10, 5, 8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End,
            Content = questionMarkButtonBottom
        };


        // Column order is image, indicator, greeting block, then the grey button area. Spacing 0
        // leaves every gap to the padding of the inner blocks.
        StackLayout mainLayout = new StackLayout
        {
            BackgroundColor = Colors.White,
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            Children =
            {
                mainImage,
                indicator,
                new StackLayout()
                {
                    Padding = new Thickness(25,10,25,10),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children =
                    {
                        welcomeLabel,
                        infoLabel1,
                        infoLabel2,
                    }
                },
                innerMiddleLayout
            }
        };


        // The content is offset from the top by AppUtil.TopPaddingMainContent. Header, main layout
        // and bottom strip all scroll together as one column.
        var scrollView = new ScrollView
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            Content = new StackLayout()
            {
                Padding = new Thickness(0,AppUtil.TopPaddingMainContent,0,0),
                Spacing = 0,
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Children =
                {
                    _navigationLayout,
                    mainLayout,
                    questionMarkContentBottom
                }
            }
        };
        
        Content = scrollView;
    }
    
    /// <summary>
    /// Shows the indicator, pushes UpgradeOrganizerScreen with animation and hides the indicator
    /// once the push completes. A WebException is caught first and stored in CapturedWebException,
    /// any other exception in CapturedNormalException. ExceptionDispatchInfo keeps the original
    /// stack trace with each stored exception.
    /// </summary>
    protected async void OpenUpgradeOrCreateOrganizer()
    {
        try
        {
            ViewUtil.ShowIndicator(indicator);
            await App.PushAsync(
                new UpgradeOrganizerScreen(
                    ),
                true);
            ViewUtil.HideIndicator(indicator);
        }
        catch (System.Net.WebException wex)
        {
            CapturedWebException = ExceptionDispatchInfo.Capture(wex);
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
        }
    }


    /// <summary>
    /// Fills the placeholders {0} first name, {1} last name and {2} e-mail of the localized
    /// "demo-form.url" template. Each value is URI-escaped, and an empty string is used when no
    /// user is signed in or a value is missing.
    /// </summary>
    protected async void OpenInAppRequestForm()
    {
        EvnezaService service = AppSessionUtil.getEvnezaService();

        bool isLoggedIn = service.CurrentUser is not null;

        // Pushed with animation; HyperLinkScreen receives the filled-in address together with the
        // primary color.
        await App.PushAsync(
            new HyperLinkScreen(
                string.Format(MessageUtil.getValue("demo-form.url"),
                isLoggedIn ? Uri.EscapeDataString(service.CurrentUser?.First_name ?? "") : "",
                isLoggedIn ? Uri.EscapeDataString(service.CurrentUser?.Last_name ?? "") : "",
                isLoggedIn ? Uri.EscapeDataString(service.CurrentUser?.Email ?? "") : ""
                ),
                Configuration.PRIMARY_APP_COLOR
            ),
            true);
    }
    
}
