/*
 * Lets a signed-in user prove their current password before changing it, or ask for a
 * password-recovery email instead. The constructor builds the whole page. Two debounced commands
 * carry the behaviour. The Continue command checks the typed password with a login call against
 * the user's email. On success it stores the password on the user and opens ChangePassword. The
 * forgot-password tap calls RecoverPassword. Both handlers share the activity indicator and the
 * base page's captured-exception fields, and ProcessException(false) then handles whatever they
 * captured.
 */
using rallavio.Util;
using System.Net;
using System.Runtime.ExceptionServices;


namespace rallavio.Views;
public class ConfirmOldPassword : ZALRARELContentPage
{
    /// <summary>
    /// Spinner shared by both commands; it is shown during the password check and hidden on every
    /// exit path.
    /// </summary>
    ActivityIndicator indicator;
    public ConfirmOldPassword(SessionUser user)
    {
        NavigationPage.SetHasNavigationBar(this, false);
        var backImage = new NavigationUtil().Navigate(true);
        var emailConfirmButton = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.word.change"),true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);
        indicator = new ActivityIndicator();

        Label introductionLabel = LabelUtil.createLabel(MessageUtil.getValue("message.change_password.enter_old"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86));
        introductionLabel.VerticalOptions = LayoutOptions.Center;
        var forgotPasswordLabel = LabelUtil.createLabel(MessageUtil.getValue("button.dont_know_password"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromArgb("#3096a5"));
        forgotPasswordLabel.VerticalOptions = LayoutOptions.Center;
        // Tapping the "don't know password" label asks the service to send a recovery message to
        // the user's stored email, then opens ForgotPasswordUserProfile if the server accepted it.
        var forgotPasswordRecognizer = new TapGestureRecognizer { Command = new DebounceCommand(async () => 
        {
            EvnezaService netService = AppSessionUtil.getEvnezaService();
            // Both captured exceptions are cleared first so that a capture left from an earlier
            // tap is not handled again by the ProcessException call below.
            CapturedNormalException = null;
            CapturedWebException = null;
            try
            {
                var result = await netService.RecoverPassword(user.Email);
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                // Answered false is treated as a network failure; Answered true with Response
                // false is treated as an unknown server-side error.
                if (result.Answered == true)
                {
                    if (result.Response == true)
                    {
                        await this.Navigation.PushAsync(new ForgotPasswordUserProfile());
                    }
                    else
                        await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
                }
                else
                    await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.networkerror"), MessageUtil.getValue("label.ok"));
            }
            catch (WebException wex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception ex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            // Runs after both success and failure; the exceptions captured above are what it has
            // to handle.
            await ProcessException(false);
        })};
        forgotPasswordLabel.GestureRecognizers.Add(forgotPasswordRecognizer);
        Entry oldPasswordEntry;
        // Masked entry; its StyleId comes from ButtonUtil.OLD_PASSWORD.
        oldPasswordEntry = new Entry { Keyboard = Keyboard.Text, IsPassword = true, Placeholder = "",StyleId=ButtonUtil.OLD_PASSWORD};
        
        var oldPasswordEntryBaseLayout = AppUtil.GetEntryBaseLayout(oldPasswordEntry);
        var continueButton = new ZALRARELButton()
        {
            Text = MessageUtil.getValue("label.continue"),
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            BorderColor = Configuration.PRIMARY_APP_COLOR,
            BorderWidth =1,
            FontSize = AppUtil.PARTICIPANT_HEADER_SIZE,
            TextColor = Colors.White,
            Margin = new Thickness(AppUtil.LEFT_MARGIN_1)
        };
        continueButton.Command = new DebounceCommand(async () =>
        {
            EvnezaService netService = AppSessionUtil.getEvnezaService();
            CapturedNormalException = null;
            CapturedWebException = null;
            try
            {
                
                indicator.IsRunning = true;
                indicator.IsVisible = true;
                // An empty or null entry counts as wrong without any network call. Otherwise the
                // password counts as correct only when LoginAsync returns a non-null result. For
                // example, an empty field leads straight to the invalid-password alert.
                var correctPwd = string.IsNullOrEmpty(oldPasswordEntry.Text) ? false : (await netService.LoginAsync(user.Email, oldPasswordEntry.Text) != null);
                if (!correctPwd)
                {
                    ViewUtil.HideIndicator(indicator);
                    await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.invalid-password"), "OK");
                }
                else
                {
                    ViewUtil.HideIndicator(indicator);
                    // The verified old password is stored on the same SessionUser passed to
                    // ChangePassword, so that page receives it.
                    user.Password = oldPasswordEntry.Text;
                    await this.Navigation.PushAsync(new ChangePassword(user));
                }
            }
            catch (UnauthorizedException unAuthex)
            {
                ViewUtil.HideIndicator(indicator);
                // Password_reset on the exception selects the "password recovered" message and a
                // pop back. Any other rejection is shown as an invalid password.
                if (unAuthex.Password_reset)
                {
                    await DisplayAlert(MessageUtil.getValue("label.forgotPassword"), MessageUtil.getValue("message.forgottenPasswordRecovered"), "OK");
                    await App.PopAsync(true);
                }
                else
                {
                    await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.invalid-password"), "OK");
                }
            }
            catch (WebException wex)
            {
                ViewUtil.HideIndicator(indicator);
                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
                await ProcessException(false);
            }
            catch (Exception ex)
            {
                ViewUtil.HideIndicator(indicator);
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                await ProcessException(false);
            }
        });

        var wrapper = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 15),
            Orientation = StackOrientation.Vertical,
            Spacing = 15,
            Children = {

                introductionLabel,
                oldPasswordEntryBaseLayout,
                forgotPasswordLabel
            },
        };


        // Stack order from the top is the Change button layout, the spinner, the label/entry/link
        // block, then Continue.
        var wrappper2 = new ScrollView
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            IsClippedToBounds = true,
            Content = new StackLayout
            {
                Children = {
                    emailConfirmButton,
                    indicator,
                    wrapper,
                    continueButton
                },
                
            },
        };
        Content = new ParentStackLayout
        {
            Padding = new Thickness(0,AppUtil.TopPaddingMainContent,0,0),
            Spacing = 5,
            Children =
            {
                backImage,
                wrappper2
            }

        };
    }
}
