/*
 * Shows an organizer sign-up form and submits it. The constructor builds the page once: five
 * entries chained by the Return key, a terms checkbox with links to the agreement and privacy
 * pages, a register button, and a bottom bar with a round link button. All of it sits inside one
 * scroll view under a custom header. The register button runs RegisterAsync, which validates the
 * fields in order and marks the first failure in red. It then calls the service and either shows
 * the server's error, hands thrown exceptions to the base page's ProcessException, or navigates to
 * a thank-you page. The readonly control fields are shared between the constructor and
 * RegisterAsync so it can read and recolour them.
 */
using rallavio.Util;
using System.Runtime.ExceptionServices;

namespace rallavio.Views;

public class RegisterOrganizerScreen : ZALRARELContentPage
{
    private readonly Microsoft.Maui.Controls.StackLayout _navigationLayout;
    private readonly Microsoft.Maui.Controls.ActivityIndicator indicator;
    private readonly CheckBox checkBox;
    private readonly ZALRARELEntry firstName;
    private readonly ZALRARELEntry lastName;
    private readonly ZALRARELEntry email;
    private readonly ZALRARELEntry password;
    private readonly ZALRARELEntry password2;
    private readonly Microsoft.Maui.Controls.Label errorText;
    /// <summary>
    /// Default colours that RegisterAsync restores at the start of every attempt, so that only the
    /// current failure stays red.
    /// </summary>
    private readonly Microsoft.Maui.Graphics.Color textColor = Colors.Gray;
    private readonly Microsoft.Maui.Graphics.Color borderColor = Colors.LightGray;

    public RegisterOrganizerScreen()
    {
        // The system navigation bar is hidden; _navigationLayout is shown at the top of the scroll
        // content instead.
        NavigationPage.SetHasNavigationBar(this, false);

        _navigationLayout = new NavigationUtil().Navigate(true, Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("flyer.freetrial"));

        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            IsVisible = false
        };
        // Empty and hidden until RegisterAsync gets an error reply from the service or fails to
        // parse that reply.
        errorText = new Label() { TextColor = Colors.Red, Text = "", IsVisible = false };

        // The name entries use the email keyboard like the email entry does; both password entries
        // share one StyleId.
        firstName = new ZALRARELEntry { Keyboard = Microsoft.Maui.Keyboard.Email, Placeholder = MessageUtil.getValue("label.firstname").ToUpper(), StyleId = ButtonUtil.FIRST_NAME, FontSize = AppUtil.FontSize14, BorderColor = borderColor, BorderWidth = 2, CornerRadius = 5 };
        lastName = new ZALRARELEntry { Keyboard = Microsoft.Maui.Keyboard.Email, Placeholder = MessageUtil.getValue("label.lastname").ToUpper(), StyleId = ButtonUtil.LAST_NAME, FontSize = AppUtil.FontSize14, BorderColor = borderColor, BorderWidth = 2, CornerRadius = 5 };
        email = new ZALRARELEntry { Keyboard = Microsoft.Maui.Keyboard.Email, Placeholder = MessageUtil.getValue("label.email.address").ToUpper(), StyleId = ButtonUtil.EMAIL_ADDRESS, FontSize = AppUtil.FontSize14, BorderColor = borderColor, BorderWidth = 2, CornerRadius = 5 };
        password = new ZALRARELEntry { Keyboard = Microsoft.Maui.Keyboard.Default, IsPassword = true, Placeholder = MessageUtil.getValue("label.email.password").ToUpper(), StyleId = ButtonUtil.PASSWORD_ENTRY, FontSize = AppUtil.FontSize14, BorderColor = borderColor, BorderWidth = 2, CornerRadius = 5 };
        password2 = new ZALRARELEntry { Keyboard = Microsoft.Maui.Keyboard.Default, IsPassword = true, Placeholder = MessageUtil.getValue("label.email.password2").ToUpper(), StyleId = ButtonUtil.PASSWORD_ENTRY, FontSize = AppUtil.FontSize14, BorderColor = borderColor, BorderWidth = 2, CornerRadius = 5 };
        // Pressing Return moves focus down the form. Password2 has no handler, so the chain ends
        // there without submitting.
        firstName.Completed += (s, e) =>
        {
            lastName.Focus();
        };
        lastName.Completed += (s, e) =>
        {
            email.Focus();
        };
        email.Completed += (s, e) =>
        {
            password.Focus();
        };
        password.Completed += (s, e) =>
        {
            password2.Focus();
        };
        var firstNameBase = AppUtil.GetEntryBaseLayout(firstName);
        var lastNameBase = AppUtil.GetEntryBaseLayout(lastName);
        var emailBase = AppUtil.GetEntryBaseLayout(email);
        var passwordBase = AppUtil.GetEntryBaseLayout(password);
        var password2Base = AppUtil.GetEntryBaseLayout(password2);

        checkBox = new CheckBox
        {
            Color = textColor
        };
        // Any toggle queues a reset of the box colour to gray on the main thread, clearing a red
        // mark left by failed validation. The new state is passed through unchanged.
        checkBox.OnChange = (state) =>
        {
            return Task.Run(() =>
            {
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
                {
                    checkBox.Color = textColor;
                });
                return state;
            });
        };

        // The view returned by getCheckBox is fixed at 44 by 44 units with no translation and
        // pinned to the top of its row.
        var checkBoxView = checkBox.getCheckBox();
        checkBoxView.HeightRequest = 44;
        checkBoxView.WidthRequest = 44;
        checkBoxView.TranslationX = 0;
        checkBoxView.TranslationY = 0;
        checkBoxView.VerticalOptions = LayoutOptions.Start;

        var agreeLabel = LabelUtil.createLabel(MessageUtil.getValue("label.agree.terms.privacy.policy"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeLabel), textColor);
        agreeLabel.VerticalOptions = LayoutOptions.Center;

        var agreementLabel = new UnderLineLabel(MessageUtil.getValue("label.user.agreement"), AppUtil.FontSizeLabel, textColor);
        agreementLabel.VerticalOptions = LayoutOptions.Center;
        // Tapping the agreement or privacy label pushes the matching page onto this page's
        // navigation stack.
        agreementLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new DebounceCommand(async() => {
            await Navigation.PushAsync(new UserAgreement());
        }) });

        var andLabel = LabelUtil.createLabel(MessageUtil.getValue("label.and"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeLabel), textColor);
        andLabel.VerticalOptions = LayoutOptions.Center;

        var privacyLabel = new UnderLineLabel(MessageUtil.getValue("label.privacy.statement"), AppUtil.FontSizeLabel, textColor);
        privacyLabel.VerticalOptions = LayoutOptions.Center;
        privacyLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new DebounceCommand(async () => {
            await Navigation.PushAsync(new PrivacyPolicy());
        }) });

        // The checkbox sits left of two rows of labels: the agree text plus the agreement link,
        // then the "and" text plus the privacy link. The inner column's 15-unit top padding lowers
        // the text relative to the box.
        var checkboxLayout = new StackLayout()
        {
            TranslationX = -13,
            Orientation = StackOrientation.Horizontal,
            Spacing = 0,
            Padding = new Thickness(0, 0, 0, 5),
            Children = { checkBoxView, new StackLayout
                {
                    VerticalOptions = LayoutOptions.Start,
                    Padding = new Thickness(0, 15, 0, 0),
                    Spacing = 5,
                    Orientation = StackOrientation.Vertical,
                    Children = {
                        new StackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Padding = 0,
                            Spacing = 1,
                            Orientation = StackOrientation.Horizontal,
                            Children = {
                                agreeLabel,
                                agreementLabel
                            }
                        },
                        new StackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Padding = 0,
                            Spacing = 1,
                            Orientation = StackOrientation.Horizontal,
                            Children = {
                                andLabel,
                                privacyLabel
                            }
                        }
                    }
                }
            }
        };

        var submitButton = new ZALRARELButton { Text = MessageUtil.getValue("label.register"), BackgroundColor = Configuration.TERTIAR_APP_COLOR, BorderColor = Configuration.TERTIAR_APP_COLOR, TextColor = Colors.White };
        submitButton.StyleId = ButtonUtil.SUBMIT_BUTTON;
        submitButton.Command = new DebounceCommand(async () =>
        {
            await RegisterAsync();
        });
        // The error text and the indicator sit above the fields, so server messages and progress
        // show at the top of the form.
        var layout = new StackLayout
        {
            Spacing = 15,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(44, 15),
            BackgroundColor = Colors.White,
            Children =
                {
                    errorText, indicator,
                    firstNameBase,
                    lastNameBase,
                    emailBase,
                    passwordBase,
                    password2Base,
                    checkboxLayout,
                    submitButton
                }
        };

        // Sizes grow on Android. The font size is 15 × 1.5 = 22.5 elsewhere versus 20 × 1.5 = 30.
        // The corner radius is half the button size (15 or 20), which makes the 30- or 40-unit
        // button a circle.
        var facebookSize = 15;
        var facebookButtonSize = 30;
        if(DeviceInfo.Platform == DevicePlatform.Android)
        {
            facebookSize = 20;
            facebookButtonSize = 40;
        }
        var facebookLink = new Button
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            CornerRadius = facebookButtonSize / 2,
            BorderWidth = 1,
            BorderColor = Colors.White,
            Padding = 0,
            FontSize = facebookSize * 1.5,
            Text = "\uF0AC",
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            TextColor = Colors.White,
            HeightRequest = facebookButtonSize,
            WidthRequest = facebookButtonSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Opens the URL stored under the message key "evneza.url". An exception thrown while
        // building the Uri or starting the launch is swallowed, so the page stays as it is.
        facebookLink.Clicked += (sender, e) =>
        {
            try
            {
                Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(MessageUtil.getValue("evneza.url")));
            }
            catch (Exception) { }
        };
        var bottomButton = new ContentView
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(5, 10, 5, 8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End,
            Content = facebookLink
        };

        // The header, form and bottom bar scroll together as one column.
        var scroll = new ScrollView
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                BackgroundColor = Colors.White,
                Children = {
                    _navigationLayout,
                    layout,
                    bottomButton
                }
            }
        };
        Content = scroll;
    }

    /// <summary>
    /// Validates the form, registers through the service and moves on to the thank-you page on
    /// success. Checks run in a fixed order and stop at the first failure, which is marked red. For
    /// example, with both names filled and the email "abc", only the email border turns red; the
    /// passwords and the checkbox are not checked on that attempt.
    /// </summary>
    protected async Task RegisterAsync()
    {
        // Reset all marks and hide the previous error first, so a repeated tap shows only the
        // current problem.
        checkBox.Color = textColor;
        firstName.BorderColor = borderColor;
        lastName.BorderColor = borderColor;
        email.BorderColor = borderColor;
        password.BorderColor = borderColor;
        password2.BorderColor = borderColor;
        errorText.IsVisible = false;
        if (string.IsNullOrWhiteSpace(firstName.Text))
        {
            firstName.BorderColor = Colors.Red;
            return;
        }
        if (string.IsNullOrWhiteSpace(lastName.Text))
        {
            lastName.BorderColor = Colors.Red;
            return;
        }
        if (!AppUtil.IsValidEmail(email.Text))
        {
            email.BorderColor = Colors.Red;
            return;
        }
        if (string.IsNullOrWhiteSpace(password.Text))
        {
            password.BorderColor = Colors.Red;
            return;
        }
        if (string.IsNullOrWhiteSpace(password2.Text))
        {
            password2.BorderColor = Colors.Red;
            return;
        }
        // Both entries are marked when the non-empty passwords differ, since neither one alone is
        // wrong.
        if (password.Text != password2.Text)
        {
            password.BorderColor = Colors.Red;
            password2.BorderColor = Colors.Red;
            return;
        }
        if (!checkBox.getStatus())
        {
            checkBox.Color = Colors.Red;
            return;
        }
        var evnezaService = AppSessionUtil.getEvnezaService();
        // Clearing the captured exceptions first keeps one from an earlier attempt from being
        // processed again after this call.
        CapturedNormalException = null;
        CapturedWebException = null;
        // Shown before the service call; the finally block hides it on every path, including the
        // returns inside the try.
        ViewUtil.ShowIndicator(indicator);
        try
        {
            var res = await evnezaService.RegisterOrganizerAsync(firstName.Text, lastName.Text, email.Text, password.Text);
            // Item2 false means the service refused the registration, and Item1 holds its reply.
            if (!res.Item2)
            {
                try
                {
                    // Item1 is parsed as a JSON object of strings. "field" picks the entry to
                    // mark: "email" or "password", while any other value marks nothing. "error" is
                    // the text shown.
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(res.Item1);
                    if(data.ContainsKey("field"))
                    {
                        switch(data["field"])
                        {
                            case "email":
                                email.BorderColor = Colors.Red;
                                break;
                            case "password":
                                password.BorderColor = Colors.Red;
                                break;
                        }
                    }
                    if(data.ContainsKey("error"))
                    {
                        errorText.Text = data["error"];
                        errorText.IsVisible = true;
                    }
                    // A refusal reported by the server ends the attempt without exception
                    // processing or navigation.
                    return;
                }
                catch (Exception ex)
                {
                    // A reply that cannot be parsed as a string dictionary shows the exception
                    // message instead. A reply of JSON null also ends here, because ContainsKey is
                    // then called on a null dictionary.
                    errorText.Text = ex.Message;
                    errorText.IsVisible = true;
                    return;
                }
            }
        }
        catch(System.Net.WebException ex)
        {
            // Network errors are kept in their own property, separate from all other exceptions,
            // and neither kind is rethrown here.
            CapturedWebException = ExceptionDispatchInfo.Capture(ex);
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
        }
        finally
        {
            ViewUtil.HideIndicator(indicator);
        }

        // If ProcessException returns true the method stops here. Reaching the next line without a
        // captured exception means the service reported success.
        if (await ProcessException(shouldTerminate: false, hideAsyncIndicator: true))
            return;
        
        // Pops to the root page without animation, then pushes the thank-you page. That page gets
        // an Event of id 0 whose settings carry the primary app colour as hex, plus the message
        // stored under "flyer.createOrgThankYou".
        await App.Navigation.PopToRootAsync(false);
        await App.PushAsync(new ThankYouPage(new Event
        {
            id = 0,
            settings = new EventSetting { primary_color = Configuration.PRIMARY_APP_COLOR.ToHex() }
        }, MessageUtil.getValue("flyer.createOrgThankYou")), true);
    }
}
