/*
 * Shows a loading page with a centered activity indicator and, once it appears, decides where the
 * user goes next. OnAppearing stops database updates and awaits App.InitializeUser, then reads the
 * session service's CurrentUser. A signed-in user is pushed onto the main screen, and new users
 * also get the registration-complete page. Without a user, the app either jumps straight to email
 * login when registration is disabled, or calls BuildStartScreen. BuildStartScreen swaps the
 * content of the shared wrapper scroll view, which the constructor first fills with the indicator
 * placeholder.
 */
namespace rallavio;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.Views;

public class StartupScreen : LoginPage
{
    /// <summary>
    /// Kept as a field so BuildStartScreen can replace its Content after construction; the outer
    /// ParentStackLayout built in the constructor is never rebuilt.
    /// </summary>
    private ScrollView wrapper;

    public StartupScreen()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        var indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Color = Colors.White
        };
        // The same indicator is also exposed through the inherited Indicator property and placed
        // in the placeholder layout below.
        ViewUtil.ShowIndicator(indicator);
        this.Indicator = indicator;

        wrapper = new ScrollView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            Content = new StackLayout {
                BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new BoxView {
                        // These two 1-unit spacers sit on either side of the indicator and share
                        // the leftover height equally through FillAndExpand, which keeps the
                        // indicator vertically centered on the dark background.
                        HeightRequest = 1,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    indicator,
                    new BoxView {
                        HeightRequest = 1,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    }
                }
            }
        };

        BackgroundColor = Configuration.DARK_BACKGROUND_COLOR;
        Content = new ParentStackLayout
        {
            BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = {
                this.wrapper
            }
        };
    }

    /// <summary>
    /// Runs only from OnAppearing when there is no current user and registration is enabled. From
    /// top to bottom it builds the header, the active step row, the registration and login block,
    /// two further step rows, a stretching spacer and the footer.
    /// </summary>
    private void BuildStartScreen()
    {
        var loginlabel = new ContentView
        {
            Padding = new Thickness(5),
            Content = new Label
            {
                FontSize = AppUtil.FontSizeName,
                Text = MessageUtil.getValue("label.statupscreen.loginlabel"),
                TextColor = Colors.White,
                TextDecorations = TextDecorations.Underline,
                HorizontalTextAlignment = TextAlignment.Center
            }
        };
        loginlabel.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                // The login page is opened with an empty string rather than a prefilled value.
                await this.Navigation.PushAsync(new LoginWithEmail(""));
            })
        });
        // The ButtonUtil constants give each tappable element a fixed StyleId that identifies it
        // independently of its localized text.
        loginlabel.StyleId = ButtonUtil.LOGIN_BUTTON;

        var linkedinRegister = ViewUtil.getLeftImageButton("LinkedIn_icon.png", false, MessageUtil.getValue("label.register.by.linkedin"), Colors.White, Color.FromArgb("1980b9"));
        var emailRegister = ViewUtil.getLeftImageButton(null, false, MessageUtil.getValue("label.register.by.email"), Colors.White, Configuration.TERTIAR_APP_COLOR);

        linkedinRegister.StyleId = ButtonUtil.LINKEDIN_REGISTER;
        linkedinRegister.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await this.Navigation.PushAsync(new LinkedinRegistrationPage());
            })
        });
        // Only this button is tied to ENABLE_LINKEDIN; the "or" label and the email button below
        // stay visible when it is hidden.
        linkedinRegister.IsVisible = Configuration.ENABLE_LINKEDIN;
        var registerLabelTapRecognizer = new TapGestureRecognizer();
        registerLabelTapRecognizer.Command = new DebounceCommand(async ()  =>
        {
            await this.Navigation.PushAsync(new RegisterScreen());
        });

        emailRegister.StyleId = ButtonUtil.EMAIL_REGISTER;
        emailRegister.GestureRecognizers.Add(registerLabelTapRecognizer);

        var zalrarelLogo = new StackLayout
        {
            Padding = new Thickness(0, 0, 0, 15),
            Spacing = 3,
            Children =
            {
                new Image
                {
                    Source = "Icon.png",
                    WidthRequest = AppUtil.USER_ICON_SIZE,
                    HeightRequest = AppUtil.USER_ICON_SIZE,
                    HorizontalOptions = LayoutOptions.Center
                }
            }
        };

        var layout = new StackLayout{
            Padding = new Thickness(0, 0, 0, 0),
            Spacing = 8,
            Children =
            {
                zalrarelLogo,
                linkedinRegister,
                new Label
                {
                    TextColor = Colors.White,
                    Text = MessageUtil.getValue("label.or"),
                    FontSize = AppUtil.FontSize14,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center,
                },
                emailRegister
            }
        };
        // The logo, both register buttons and the "or" label are hidden together under
        // ENABLE_REGISTRATION, while the login link stays outside this block.
        layout.IsVisible = Configuration.ENABLE_REGISTRATION;

        var eventIcon = new Image
        {
            Source = "eventinfo.png",
            HeightRequest = 22,
            HorizontalOptions = LayoutOptions.Start
        };
        eventIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                ExplainRallaVio explainPage = new ExplainRallaVio();
                await this.Navigation.PushAsync(explainPage);
            })
        });

        var privacyStatement = new UnderLineLabel(MessageUtil.getValue("label.PrivacyPolicy.title"), AppUtil.FontSizeLabel, Colors.White)
        {
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment = TextAlignment.Center
        };
        privacyStatement.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                PrivacyPolicy page = new PrivacyPolicy();
                await this.Navigation.PushAsync(page);
            })
        });

        // The empty ContentView between the icon and the privacy label takes all spare width,
        // which pushes the icon to the left edge and the label to the right edge.
        var footer = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            Padding = new Thickness(15),
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                eventIcon,
                new ContentView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                },
                privacyStatement
            }
        };

        // The 44-unit side padding matches the 44-unit width of stepItemCircle, so this block
        // lines up with the step label text rather than with the circle.
        var wrapperStack = new StackLayout
        {
            Spacing = 15,
            Padding = new Thickness(44, 0, 44, 25),
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Children =
            {
                layout,
                loginlabel
            }
        };

        var stepItemCircle = new ContentView
        {
            WidthRequest = 44,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Start,
            Content = new Image{
                Source = "step2_circle_active.png",
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };

        var stepHeader = ViewUtil.StartupHeader();

        // Replacing the wrapper's content removes the loading indicator from view.
        this.wrapper.Content = new StackLayout{
            Spacing = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                stepHeader,
                new StackLayout
                {
                    Padding = new Thickness(0, 5),
                    BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                    Children =
                    {
                        stepItemCircle,
                        new Label{
                            VerticalOptions = LayoutOptions.Center,
                            Text = MessageUtil.getValue("label.new.account"),
                            TextColor = Colors.White,
                            HorizontalOptions = LayoutOptions.StartAndExpand
                        }
                    },
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                },

                wrapperStack,
                //third.
                ViewUtil.StartupStep("step3_circle.png", MessageUtil.getValue("label.add.event"), 0.7),
                //fourth
                ViewUtil.StartupStep("step4_circle.png", MessageUtil.getValue("label.start-networking"), 0.7),
                new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                },
                footer
            }
        };
    }

    /// <summary>
    /// Runs every time the page becomes visible, not just the first time, so the user check and the
    /// navigation below repeat on each appearance.
    /// </summary>
    protected async override void OnAppearing()
    {
        base.OnAppearing();
        System.Console.Out.WriteLine("StartupScreen OnAppearing");
        ((App)Microsoft.Maui.Controls.Application.Current).StopDatabaseUpdates();
        System.Console.Out.WriteLine("StartupScreen Start InitializeUser");
        await App.InitializeUser();
        System.Console.Out.WriteLine("StartupScreen Finished InitializeUser");
        var evnezaService = AppSessionUtil.getEvnezaService();
        // After InitializeUser, a non-null CurrentUser means a signed-in session is available.
        if (evnezaService.CurrentUser != null)
        {
            System.Console.Out.WriteLine("StartupScreen Start pushing MyEvneza");
            // The push has no animation, so the transition away from the loading screen is not
            // shown.
            await App.Navigation.Navigation.PushAsync(new MyEvneZaScreen(), false);
            // Comparing with true means only an explicit true value shows the
            // registration-complete page.
            if (evnezaService.CurrentUser.Is_new == true)
            {
                await this.Navigation.PushAsync(new RegistrationComplete(), false);
            }
            // On platforms other than Windows, the page at the bottom of the stack is removed so
            // back navigation cannot return to it. Any exception from the removal is swallowed so
            // the token registration still runs.
            if (!AppUtil.IsWindows())
            {
                try
                {
                    App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[0]);
                }
                catch { }
            }
            try
            {
                Console.Out.WriteLine("StartupScreen.OnAppearing before register device token");
                // A failure here is only logged; navigation has already happened and is not
                // undone.
                await evnezaService.RegisterDeviceToken();
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "StartupScreen.OnAppearing");
            }
        }
        else
        {
            System.Console.Out.WriteLine("StartupScreen Start buildstartscreen");
            //skip registration page
            if (!Configuration.ENABLE_REGISTRATION)
            {
                // With registration disabled, the user skips the start screen and goes straight to
                // email login. The bottom page is then dropped on platforms other than Windows.
                await App.Navigation.PushAsync(new LoginWithEmail(""), false);
                if (!AppUtil.IsWindows())
                {
                    App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[0]);
                }
            }
            else
            {
                this.BuildStartScreen();
            }
            System.Console.Out.WriteLine("StartupScreen finished buildstartscreen");
        }
    }
}
