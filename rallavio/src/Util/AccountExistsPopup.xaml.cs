/*
 * Shows a popup telling the user that an account already exists for the given email, with ways to
 * proceed. The constructor builds the labels and buttons in code and picks which ones appear based
 * on hasLinkedIn. It then puts them in the wrapper element that the XAML defines. Each button
 * action first calls PopupIfAny to close the topmost popup, then usually pushes a new page onto
 * App.Navigation, so the popup is gone before the next page opens.
 */
using Acr.UserDialogs;
using Mopups.Pages;
using Mopups.Services;

namespace rallavio.Util;

public partial class AccountExistsPopup : PopupPage
{
    public AccountExistsPopup(string email, bool hasLinkedIn = false)
    {
        // InitializeComponent must run first because it creates wrapper, which is filled with the
        // built layout at the end of the constructor.
        InitializeComponent();

        var backToLoginButton = new ZALRARELButton
        {
            Text = MessageUtil.getValue("label.login.by.email"),
            BackgroundColor = Configuration.TERTIAR_APP_COLOR,
            BorderColor = Configuration.TERTIAR_APP_COLOR,
            TextColor = Colors.White,
            Margin = new Thickness(0, 0, 0, 20)
        };
        // The closure captures hasLinkedIn and email. With hasLinkedIn false it opens email login
        // with the address pre-filled. With true it opens the LinkedIn login page, which matches
        // the button text swapped in later for that case.
        backToLoginButton.Command = new DebounceCommand(async () =>
        {
            await PopupIfAny();
            if (!hasLinkedIn)
                await App.Navigation.PushAsync(new LoginWithEmail(email));
            else
            {
                await App.Navigation.PushAsync(new LinkedinLoginPage());
            }
        });

        var setPasswordButton = new ZALRARELButton()
        {
            Text = MessageUtil.getValue("label.account-already-exists-set-password"),
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            BorderColor = Configuration.PRIMARY_APP_COLOR,
            TextColor = Colors.White,
            Margin = new Thickness(0, 0, 0, 20)
        };
        // Setting a password reuses the ForgetPassword page, passing the same email.
        setPasswordButton.Command = new DebounceCommand(async () =>
        {
            await PopupIfAny();
            await App.Navigation.PushAsync(new ForgetPassword(email));
        });
        var redirectRegistrationButton = ViewUtil.getOneImageButtonLayoutRedesign(MessageUtil.getValue("label.account-already-exists-register"),
            true, false, Colors.Transparent, Color.FromArgb("0e81fd"),
            Configuration.DEFAULT_CATEGORY_BACKGROUND_COLOR,
             0, true);
        redirectRegistrationButton.Label.TextDecorations = TextDecorations.Underline;
        redirectRegistrationButton.Label.HorizontalTextAlignment = TextAlignment.Center;
        redirectRegistrationButton.StyleId = ButtonUtil.NO_EVENTCODE;

        // The registration option is a layout, not a button, so a tap recognizer makes it respond
        // to taps. After the warning dialog, confirming only closes the popup and pushes no page.
        // Choosing back leaves the popup open.
        var tapGestureRecognizer = new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                var confirm = await UserDialogs.Instance.ConfirmAsync(MessageUtil.getValue("label.account-already-exists-register-warning"),
                    MessageUtil.getValue("label.warning"), MessageUtil.getValue("label.continue"), MessageUtil.getValue("label.back"));
                if (confirm)
                {
                    await PopupIfAny();
                }
            })
        };
        redirectRegistrationButton.GestureRecognizers.Add(tapGestureRecognizer);
        var titleLabel = LabelUtil.createLabel(MessageUtil.getValue("label.account-already-exists"),
                                                  Microsoft.Maui.Font.SystemFontOfSize(20, FontWeight.Regular, FontSlant.Default, true),
                                                  AppUtil.COLOR_TEXT, Colors.Transparent);
        titleLabel.HorizontalOptions = LayoutOptions.Center;
        titleLabel.HorizontalTextAlignment = TextAlignment.Center;

        var descLabel = LabelUtil.createLabel(MessageUtil.getValue("label.account-already-exists-desc"),
                                                  Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, FontWeight.Regular, FontSlant.Default, true),
                                                  AppUtil.COLOR_TEXT, Colors.Transparent);
        descLabel.HorizontalOptions = LayoutOptions.Center;
        descLabel.HorizontalTextAlignment = TextAlignment.Center;

        var bottomLabel = LabelUtil.createLabel(MessageUtil.getValue("label.account-already-exists-no-password"),
                                                  Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, FontWeight.Regular, FontSlant.Default, true),
                                                  AppUtil.COLOR_TEXT, Colors.Transparent);
        bottomLabel.HorizontalOptions = LayoutOptions.Center;
        bottomLabel.HorizontalTextAlignment = TextAlignment.Center;

        var StackLayout = new StackLayout()
        {
            Spacing = 10,
            BackgroundColor = Colors.Transparent
        };
        // Both variants show the title, the description and the login button, in that order. The
        // LinkedIn variant changes only that button's text and leaves out the no-password label,
        // the set-password button and the registration link.
        if (hasLinkedIn)
        {
            StackLayout.Children.Add(titleLabel);
            StackLayout.Children.Add(descLabel);
            backToLoginButton.Text = MessageUtil.getValue("label.login.by.linkedin");
            StackLayout.Children.Add(backToLoginButton);
        }
        else
        {
            StackLayout.Children.Add(titleLabel);
            StackLayout.Children.Add(descLabel);
            StackLayout.Children.Add(backToLoginButton);
            StackLayout.Children.Add(bottomLabel);
            StackLayout.Children.Add(setPasswordButton);
            StackLayout.Children.Add(redirectRegistrationButton);
        }
        // The layout is built in code and assigned as the content of the XAML wrapper, so the
        // visible controls come only from the branch above.
        wrapper.Content = StackLayout; 
    }

    /// <summary>
    /// Pops just the top entry of the shared Mopups stack, with animation. The Any check skips
    /// PopAsync when no popup is open, for example after a second tap on an action.
    /// </summary>
    private async Task PopupIfAny()
    {
        if (MopupService.Instance.PopupStack.Any())
        {
            await MopupService.Instance.PopAsync(true);
        }
    }
}
