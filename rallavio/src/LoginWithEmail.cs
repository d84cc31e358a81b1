/*
 * Builds the email and password login form and signs the user in with it. Pressing Go on the
 * password field and tapping the login button both run login, and completing the email field moves
 * focus to the password field. login checks the inputs, calls LoginAsync, saves the returned user,
 * pushes MyEvneZaScreen, and removes every page beneath it. Invalid credentials get their own
 * alerts, while network and other exceptions are stored in the base page's captured-exception
 * properties and handed to ProcessException. Other links open the forgot-password page, the
 * LinkedIn login page, or pop back when registration is enabled.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using rallavio.data.model;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;

public class LoginWithEmail : LoginPage
{
    private Entry emailEntry;
    private Entry passwordEntry;

    private StackLayout loginFormLayout;
    private Border emailEntryLayout;
    private Border passwordEntryLayout;
    private ParentStackLayout parentLayout;
    private ActivityIndicator indicator;
    
    public LoginWithEmail(string prefilledEmail = "")
    {
        NavigationPage.SetHasNavigationBar(this, false);

        this.emailEntry = new Entry() { Keyboard = Keyboard.Email, Placeholder = MessageUtil.getValue("label.email.address").ToUpper(), StyleId = ButtonUtil.EMAIL_ENTRY, FontSize = AppUtil.FontSize14 };
        // The handler reads passwordEntry only when it fires, so that field can be assigned a few
        // lines later without trouble.
        this.emailEntry.Completed += (sender, e) =>
        {
            this.passwordEntry.Focus();
        };
        this.emailEntryLayout = AppUtil.GetEntryBaseLayout(emailEntry);

        this.indicator = new ActivityIndicator();
        // The same control is handed to the base page's Indicator property, so this page and its
        // base both refer to one spinner.
        Indicator = indicator;

        this.passwordEntry = new Entry() { Keyboard = Keyboard.Text, IsPassword = true, Placeholder = MessageUtil.getValue("label.password").ToUpper(), StyleId = ButtonUtil.PASSWORD_ENTRY, FontSize = AppUtil.FontSize14, ReturnType = ReturnType.Go };
        // Pressing Go on the password keyboard runs the same login as the button, with no
        // debounce.
        this.passwordEntry.Completed += async (sender, e) =>
        {
            await this.login();
        };
        this.passwordEntryLayout = AppUtil.GetEntryBaseLayout(passwordEntry);
        
        var loginButton = new ZALRARELButton()
        {
            Text = MessageUtil.getValue("label.loginAction"),
            BackgroundColor = Configuration.TERTIAR_APP_COLOR,
            BorderColor = Configuration.TERTIAR_APP_COLOR,
            TextColor = Colors.White,
            StyleId = ButtonUtil.SUBMIT_BUTTON
        };

        this.loginFormLayout = new StackLayout()
        {
            Padding = new Thickness(0),
            Orientation = StackOrientation.Vertical,
            Spacing = 15,
            Children =
            {
                emailEntryLayout,
                passwordEntryLayout,
                loginButton
            }
        };

        var forgotPasswordLabel = new UnderLineLabel(MessageUtil.getValue("label.forgotPassword").ToUpper(), AppUtil.FontSizeSmall, Colors.White);
        forgotPasswordLabel.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                // The current email text, which may be null or empty, is passed on so the
                // forgot-password page can start from it.
                var email = this.emailEntry.Text;
                await this.Navigation.PushAsync(new ForgetPassword(email));
            })
        });

        forgotPasswordLabel.HorizontalOptions = LayoutOptions.Center;

        var linkedinRegister = ViewUtil.getLeftImageButton("LinkedIn_icon.png", false,
            MessageUtil.getValue("label.login.by.linkedin"),
            Colors.White, Color.FromArgb("#1980b9"));
        linkedinRegister.StyleId = ButtonUtil.LINKEDIN_REGISTER;
        linkedinRegister.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                // This button is hidden unless ENABLE_LINKEDIN is set and pushes a fresh
                // LinkedinLoginPage on each tap.
                await this.Navigation.PushAsync(new LinkedinLoginPage());
            })
        });
        linkedinRegister.IsVisible = Configuration.ENABLE_LINKEDIN;
        
        // The spinner sits in a ContentView with a fixed HeightRequest of 30, so its slot keeps
        // that size whether the spinner is shown or hidden.
        var forgotPasswordStackLayout = new StackLayout()
        {
            Padding = new Thickness(0,25,0,0),
            Spacing = 10,
            Children =
            {
                forgotPasswordLabel,
                new ContentView()
                {
                    Content = indicator,
                    HeightRequest = 30,
                },
                linkedinRegister
            }
        };

        loginButton.Command = new DebounceCommand((async () =>
        {
            await this.login();
        }));

        var registerBackButton = new ContentView()
        {
            WidthRequest = 44,
            HeightRequest = 44,
            Content = new Image()
            {
                Source = "back_circle.png",
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
            HorizontalOptions = LayoutOptions.Start
        };
        
        var registerBackGesture = new TapGestureRecognizer() { Command = new DebounceCommand(async () => { await App.PopAsync(true); }) };
        registerBackButton.GestureRecognizers.Add(registerBackGesture);

        // The back arrow pops this page and is shown only when ENABLE_REGISTRATION is set.
        registerBackButton.IsVisible = Configuration.ENABLE_REGISTRATION;
        
        var registerLayout = new StackLayout()
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(44, 0, 44, 25),
            Orientation = StackOrientation.Vertical,
            Spacing = 0,
            Children =
            {
                this.loginFormLayout,
                forgotPasswordStackLayout
            }
        };
        
        //Startup Layout
        var startupHeader = ViewUtil.StartupHeader();
        var startupLayout = new StackLayout
        {
            Spacing = 0,
            Children =
            {
                startupHeader,
                new StackLayout()
                {
                    Padding = new Thickness(0,5),
                    BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                    Children =
                    {
                        registerBackButton,
                        new Label() { VerticalOptions = LayoutOptions.Center, Text = MessageUtil.getValue("label.login.by.email"), TextColor = Colors.White, HorizontalOptions = LayoutOptions.StartAndExpand },
                    }, Orientation = StackOrientation.Horizontal, Spacing = 0
                },
                registerLayout,
                ViewUtil.StartupStep("step3_circle.png", MessageUtil.getValue("label.add.event"), 0.7),
                ViewUtil.StartupStep("step4_circle.png", MessageUtil.getValue("label.start-networking"), 0.7),
                new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                }
            }
        };

        parentLayout = new ParentStackLayout() { BackgroundColor = Configuration.DARK_BACKGROUND_COLOR };
        parentLayout.Padding = new Thickness(0,AppUtil.TopPaddingMainContent,0,0);
        parentLayout.Spacing = 0;

        parentLayout.Children.Add(new ScrollView() { VerticalOptions = LayoutOptions.StartAndExpand, Content = startupLayout });
        
        // The default "" leaves the email field empty; any non-empty value is placed in it as
        // given.
        if (!String.IsNullOrEmpty(prefilledEmail))
        {
            emailEntry.Text = prefilledEmail;
        }
        
        Content = parentLayout;
    }
        
    /// <summary>
    /// Returns false only when validation fails; after a failed login it still returns true, with
    /// the error reported through alerts or ProcessException instead.
    /// </summary>
    private async Task<bool> login()
    {
        var email = this.emailEntry.Text?.Trim();
        // Both values are trimmed, so spaces at either end of the password are not sent.
        var password = this.passwordEntry.Text?.Trim();
        var result = true;
        // Both captured exceptions are cleared, so ProcessException sees only what this attempt
        // captured.
        CapturedNormalException = null;
        CapturedWebException = null;
        try
        {
            // Each check marks the offending field with a red border, alerts the user and returns
            // before any network call or ProcessException.
            if (String.IsNullOrEmpty(email))
            {
                this.emailEntryLayout.Stroke = Colors.Red;
                await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.allfieldsrequired"), MessageUtil.getValue("label.ok"));
                return false;
            }

            if (String.IsNullOrEmpty(password))
            {
                this.passwordEntryLayout.Stroke = Colors.Red;
                await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.allfieldsrequired"), MessageUtil.getValue("label.ok"));
                return false;
            }

            var regex = new System.Text.RegularExpressions.Regex(@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match = regex.IsMatch(email);
            if (!match)
            {
                this.emailEntryLayout.Stroke = Colors.Red;
                await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.emailfield"), MessageUtil.getValue("label.ok"));
                return false;
            }

            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            // The spinner is started only after validation passes, just before the network call.
            this.indicator.IsRunning = true;
            this.indicator.IsVisible = true;
            SessionUser sessionUser = await evnezaService.LoginAsync(email, password);
            
            // The returned user is saved before navigating, so the next screen starts with a
            // stored session.
            await SessionUserService.Instance.SaveUser(new SessionUserModel(sessionUser));
            
            // After the push, the loop counts down from the second page from the top and removes
            // every page below MyEvneZaScreen; e.g. with [root, LoginWithEmail, MyEvneZaScreen], i
            // runs 1 then 0 and leaves only MyEvneZaScreen.
            await App.Navigation.PushAsync(new MyEvneZaScreen());
            // Clean login/register screens
            for (int i = App.Navigation.Navigation.NavigationStack.Count - 2; i >= 0                   ; i--)
            {
                App.Navigation.Navigation.RemovePage(
                    App.Navigation.Navigation.NavigationStack[i]);
            }
        }
        catch (UnauthorizedException unauthorizedException)
        {
            this.indicator.IsRunning = false;
            this.indicator.IsVisible = false;
            // The Password_reset flag on the exception chooses between the forced-reset message
            // and the invalid-credentials message.
            if (unauthorizedException.Password_reset)
            {
                await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.forced-password-reset"), MessageUtil.getValue("label.ok"));
            }
            else
            {
                await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.invalid.username.password"), MessageUtil.getValue("label.ok"));
            }
        }
        catch (WebException webException)
        {
            this.indicator.IsRunning = false;
            this.indicator.IsVisible = false;
            // A web exception is stored rather than rethrown, and ProcessException handles it
            // after the try.
            CapturedWebException = ExceptionDispatchInfo.Capture(webException);
        }
        catch (Exception exception)
        {
            this.indicator.IsRunning = false;
            this.indicator.IsVisible = false;
            // Any other exception is stored the same way and also handed to ProcessException after
            // the try.
            CapturedNormalException = ExceptionDispatchInfo.Capture(exception);
        }
        finally
        {
            // The finally block stops the spinner on every path, including success and the early
            // validation returns.
            this.indicator.IsRunning = false;
            this.indicator.IsVisible = false;
        }

        // This runs only when no validation check returned early.
        await ProcessException();

        return result;
    }
}
