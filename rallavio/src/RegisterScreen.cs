/*
 * Builds and runs a sign-up page that collects a first name, last name and email, requires the
 * terms checkbox to be ticked, and sends the data to the session's registration service. The
 * constructor only wires up controls and layout. The register button reaches register(), which
 * turns away a call that arrives while another is still running and then hands off to _register().
 * _register() checks each field in order and stops at the first failure with an alert. On success
 * it rebuilds the navigation stack so the new screens are the only ones left. Web and other
 * exceptions are stored in the base page's captured-exception fields and handled together by
 * ProcessException after the indicator is hidden.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Windows.Input;
using Mopups.Pages;
using rallavio.Util;
using Mopups.Services;

namespace rallavio
{
    public class RegisterScreen : ZALRARELContentPage
    {
        private Entry firstName;
        private Entry lastName;
        private Entry email;
        /// <summary>
        /// Custom checkbox type: its visible control comes from getCheckBox() and its ticked state
        /// from getStatus(), which _register reads once at the start.
        /// </summary>
        private CheckBox checkBox;
        private Layout navigationLayout;
        private Border firstNameLayout, lastNameLayout, emailLayout;
        private StackLayout termsAgreeLayout;
        private ActivityIndicator indicator;
        /// <summary>
        /// Count of register() calls currently in progress; only the call that finds it at zero
        /// goes on to _register.
        /// </summary>
        private int busy = 0;

        public RegisterScreen() 
        {
            // The system navigation bar is hidden, so going back relies on the backImage tap
            // handler built below.
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true,null, null, null,null, null, null);
            Layout topScreenLayout = ViewUtil.StartupHeader();
            indicator = new ActivityIndicator
            {
                Margin = 10,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false,
                IsRunning = false
            };

            firstName = new Entry { Keyboard = Keyboard.Email, Placeholder = MessageUtil.getValue("label.firstname").ToUpper(), StyleId = ButtonUtil.FIRST_NAME, FontSize = AppUtil.FontSize14 };
            // While any entry has focus the top header is hidden, and it is shown again on
            // unfocus. All three entries share this behaviour.
            firstName.Focused += (sender, e) =>
            {
                topScreenLayout.IsVisible = false;
            };

            firstName.Unfocused += (sender, e) =>
            {
                topScreenLayout.IsVisible = true;
            };

            // Pressing return moves focus from the first name to the last name, and from the last
            // name to the email.
            firstName.Completed += (sender, e) =>
            {
                lastName.Focus();
            };

            lastName = new Entry { Keyboard = Keyboard.Email, Placeholder = MessageUtil.getValue("label.lastname").ToUpper(), StyleId = ButtonUtil.LAST_NAME, FontSize = AppUtil.FontSize14 };
            lastName.Focused +=  (sender, e) =>
            {
                topScreenLayout.IsVisible = false;
            };

            lastName.Unfocused += (sender, e) =>
            {
                topScreenLayout.IsVisible = true;
            };

            lastName.Completed += (sender, e) =>
            {
                email.Focus();
            };

            email = new Entry { Keyboard = Keyboard.Email, Placeholder = MessageUtil.getValue("label.email.address").ToUpper(), StyleId = ButtonUtil.EMAIL_ADDRESS, FontSize = AppUtil.FontSize14 };
            email.Focused += (sender, e) =>
            {
                topScreenLayout.IsVisible = false;
            };

            email.Unfocused += (sender, e) =>
            {
                topScreenLayout.IsVisible = true;
            };

            email.Completed += async (sender, e) =>
            {
                
            };

            // Each Entry is wrapped in a Border by AppUtil. The form adds the wrappers, not the
            // bare entries.
            firstNameLayout = AppUtil.GetEntryBaseLayout(firstName);
            lastNameLayout = AppUtil.GetEntryBaseLayout(lastName);
            emailLayout = AppUtil.GetEntryBaseLayout(email);

            checkBox = new CheckBox();
            checkBox.Color = Colors.White;
            // The 44x44 control returned here, not checkBox itself, is what goes into
            // termsAgreeLayout.
            CheckBox btnCheck = checkBox.getCheckBox();
            btnCheck.HeightRequest = 44;
            btnCheck.WidthRequest = 44;
            btnCheck.TranslationX = 0;
            btnCheck.TranslationY = 0;
            btnCheck.VerticalOptions = LayoutOptions.Start;

            // This int overload takes 0–255 channels, so this is white with alpha 200/255, about
            // 78% opacity.
            Color lblColor = Color.FromRgba(255, 255, 255, 200);

            Label agreeLabel = LabelUtil.createLabel(MessageUtil.getValue("label.agree.terms.privacy.policy"), Font.SystemFontOfSize(AppUtil.FontSizeLabel, FontWeight.Regular), lblColor, Colors.Transparent);
            agreeLabel.VerticalOptions = LayoutOptions.Center;

            UnderLineLabel termsOfUse = new UnderLineLabel(MessageUtil.getValue("label.user.agreement"), AppUtil.FontSizeLabel, Colors.White);
            termsOfUse.VerticalOptions = LayoutOptions.Center;
            // Tapping an underlined link pushes its page. DebounceCommand wraps the push so
            // repeated taps are filtered by that command.
            termsOfUse.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () => await Navigation.PushAsync(new UserAgreement())),
            });

            Label andLabel = LabelUtil.createLabel(MessageUtil.getValue("label.and"), Font.SystemFontOfSize(AppUtil.FontSizeLabel, FontWeight.Regular), lblColor, Colors.Transparent);
            andLabel.VerticalOptions = LayoutOptions.Center;

            UnderLineLabel privacyPolicy = new UnderLineLabel(MessageUtil.getValue("label.privacy.statement"), AppUtil.FontSizeLabel, Colors.White);
            privacyPolicy.VerticalOptions = LayoutOptions.Center;
            privacyPolicy.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () => await Navigation.PushAsync(new PrivacyPolicy())),
            });

            // The checkbox sits on the left. To its right is a vertical stack of two rows: "agree
            // + user agreement" and "and + privacy statement".
            termsAgreeLayout = new StackLayout
            {
                TranslationX = -10,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 5),
                Children =
                 {
                     btnCheck,
                     new StackLayout
                     {
                         VerticalOptions = LayoutOptions.Start,
                         Padding = new Thickness(0, 15, 0 , 0),
                         Spacing = 5,
                         Orientation = StackOrientation.Vertical,
                         Children =
                         {
                            new StackLayout
                            {
                                 VerticalOptions = LayoutOptions.Center,
                                 Padding = new Thickness(0, 0, 0, 0),
                                 Spacing = 1,
                                 Orientation = StackOrientation.Horizontal,
                                 Children =
                                 {
                                     agreeLabel,
                                     termsOfUse
                                 }
                            },
                            new StackLayout
                            {
                                 VerticalOptions = LayoutOptions.Center,
                                 Padding = new Thickness(0, 0, 0, 0),
                                 Spacing = 1,
                                 Orientation = StackOrientation.Horizontal,
                                 Children =
                                 {
                                     andLabel,
                                     privacyPolicy
                                 }
                            },
                         }
                     }
                 }
            };

            // The button's command runs register(), which applies its own busy-count guard in
            // addition to the debounce.
            var btnRegister = new ZALRARELButton
            {
                Text = MessageUtil.getValue("label.register"),
                StyleId = ButtonUtil.SUBMIT_BUTTON,
                BackgroundColor = Configuration.TERTIAR_APP_COLOR,
                BorderColor = Configuration.TERTIAR_APP_COLOR,
                TextColor = Colors.White,
                Command = new DebounceCommand(async () => await register()),
            };

            // The entry wrappers, terms row, button and indicator are stacked here in that order,
            // with 15 units of spacing, on the primary app colour.
            StackLayout topInnerBackgroundLayout = new StackLayout
            {
                Spacing = 15,
                Padding = new Thickness(44, 0, 44, 25),
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                Children =
                {
                    firstNameLayout,
                    lastNameLayout,
                    emailLayout,
                    termsAgreeLayout,
                    btnRegister,
                    indicator
                }
            };

            ContentView backImage = new ContentView
            {
                WidthRequest = 44,
                HeightRequest = 44,
                HorizontalOptions = LayoutOptions.Start,
                Content = new Image { Source = "back_circle.png", HeightRequest = 30, WidthRequest = 30, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
            };

            // Back navigation goes through App.PopAsync(true) rather than this page's Navigation
            // property.
            TapGestureRecognizer tgr = new TapGestureRecognizer()
            {
                Command = new DebounceCommand(async () => await App.PopAsync(true)),
            };
            backImage.GestureRecognizers.Add(tgr);

            ParentStackLayout parentLayout = new ParentStackLayout()
            {
                BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0,0)
            };

            // The scrollable content runs top to bottom as follows: the startup header, the
            // back/title row, the form, two step rows, and a ContentView that fills and expands to
            // take any remaining height.
            var sv = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = new StackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        topScreenLayout,
                        new StackLayout
                        {
                            Padding = new Thickness(0, 5),
                            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                            Children = 
                            {
                                backImage,
                                new Label
                                {
                                    VerticalOptions = LayoutOptions.Center,
                                    Text = MessageUtil.getValue("label.new.account"),
                                    TextColor = Colors.White,
                                    HorizontalOptions = LayoutOptions.StartAndExpand
                                }

                            },
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 0
                        },
                        topInnerBackgroundLayout,
                        ViewUtil.StartupStep("step3_circle.png", MessageUtil.getValue("label.add.event"), 0.7),
                        ViewUtil.StartupStep("step4_circle.png", MessageUtil.getValue("label.start-networking"), 0.7),
                        new ContentView { VerticalOptions = LayoutOptions.FillAndExpand }
                    }
                }
            };

            parentLayout.Children.Add(sv);

            Content = parentLayout;
        }

        /// <summary>
        /// Example of the guard: the first call reads 0 and raises busy to 1, then awaits
        /// _register. A second tap during that await reads 1, raises busy to 2, drops it back to 1
        /// and returns false. Only the first call decrements busy after _register finishes.
        /// </summary>
        public async Task<bool> register()
        {
            int localBusy = this.busy;
            busy += 1;

            if (localBusy > 0)
            {
                busy--;

                return false;
            }

            var status = await _register();
            busy--;
            return status;
        }

        public async Task<bool> _register()
        {
            bool status = true;
            bool check = checkBox.getStatus();
            var service = AppSessionUtil.getEvnezaService();

            // Clearing both captured exceptions stops ProcessException from acting on an exception
            // stored by an earlier attempt.
            CapturedNormalException = null;
            CapturedWebException = null;

            try
            {
                // Checks run in order: first name, last name, email present, email format, then
                // terms. The first failure turns its field dark red with white text, shows the
                // message looked up by key, and returns false. The finally block still runs on
                // these returns.
                if (string.IsNullOrWhiteSpace(firstName.Text))
                {
                    firstName.TextColor = Colors.White;
                    firstName.BackgroundColor = Colors.DarkRed;
                    
                    await DisplayError("message.require_firstname");

                    return false;
                }

                if (string.IsNullOrWhiteSpace(lastName.Text))
                {
                    lastName.TextColor = Colors.White;
                    lastName.BackgroundColor = Colors.DarkRed;

                    await DisplayError("message.require_lastname");

                    return false;
                }

                if (string.IsNullOrWhiteSpace(email.Text))
                {
                    email.TextColor = Colors.White;
                    email.BackgroundColor = Colors.DarkRed;

                    await DisplayError("message.emailfield");

                    return false;
                }

                // A non-blank email that AppUtil.IsValidEmail rejects gets the same highlight and
                // the same message key as a blank one.
                if (!AppUtil.IsValidEmail(email.Text))
                {
                    email.TextColor = Colors.White;
                    email.BackgroundColor = Colors.DarkRed;

                    await DisplayError("message.emailfield");

                    return false;
                }

                if (!check)
                {
                    // With mixed double literals the 0–1 overload is chosen, so this is red at 20%
                    // opacity behind the terms row.
                    termsAgreeLayout.BackgroundColor = Color.FromRgba(1, 0.1, 0.1, 0.2);

                    await DisplayError("message.check_terms");

                    return false;
                }

                indicator.IsRunning = true;
                indicator.IsVisible = true;

                // The fourth argument passed to RegisterAsync is null. A null result is taken to
                // mean the user is already registered, and any non-null result counts as success.
                var result = await service.RegisterAsync(firstName.Text, lastName.Text, email.Text, null);

                if (result != null)
                {
                    // Pushes happen without animation before the pages underneath are removed.
                    await Navigation.PushAsync(new MyEvneZaScreen(), false);

                    // skip is the number of newly pushed pages plus one, so Count - skip is the
                    // index of the page directly under them.
                    var skip = 2;

                    if(Configuration.ENABLE_ADD_EVENTCODE == true)
                    {
                        skip = skip + 1;
                        await Navigation.PushAsync(new RegistrationComplete(), false);
                    }

                    // Removes every page below the ones just pushed. Example: stack of 4 with
                    // MyEvneZaScreen on top and skip 2 starts at index 2, the page that
                    // launched registration, and removes indices 2, 1 and 0, leaving only
                    // MyEvneZaScreen. With the extra RegistrationComplete page a stack of 5
                    // and skip 3 removes indices 2 to 0 and keeps both new pages.
                    for (int i = App.Navigation.Navigation.NavigationStack.Count - skip; i >= 0; i--)
                    {
                        // Pages are removed from the highest index downward, so the lower indices
                        // still to be visited stay valid while the stack shrinks.
                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[i]);
                    }
                }
                else
                {
                    await DisplayError("message.user.already.registered");
                }
            }
            catch (EmailAlreadyInUseException ex)
            {
                // This local string is a different variable from the email Entry field.
                var email = (string)ex.Data["email"];

                // The bool overload of the popup is used only when has_linkedin exists and its
                // text parses as a bool. For example, "True" passes true, while a missing value or
                // "yes" falls back to the email-only popup.
                if (ex.Data["has_linkedin"]!=null && bool.TryParse(ex.Data["has_linkedin"].ToString(), out bool has_linkedin))
                {
                    await MopupService.Instance.PushAsync(new AccountExistsPopup(email, has_linkedin), true);
                }
                else
                {
                    await MopupService.Instance.PushAsync(new AccountExistsPopup(email), true);
                }
            }
            catch (System.NullReferenceException nullRefEx)
            {
                if (nullRefEx.GetType() == new System.NullReferenceException().GetType())
                {
                    await DisplayError("message.allfieldsrequired");
                }

                // This path returns before ProcessException runs, so nothing captured earlier in
                // this call is processed.
                return false;
            }
            catch (WebException webException)
            {
                // Capturing keeps the original stack trace. The exception is not rethrown here; it
                // is handled after the finally block by ProcessException.
                CapturedWebException = ExceptionDispatchInfo.Capture(webException);
            }
            catch (System.Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // This runs on every exit from the try block, including the validation returns
                // where the indicator was never started.
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            }

            // Reached after success, the already-registered alert, the account-exists popup, or a
            // captured web or general exception. Only in the last two cases is a captured field
            // non-null.
            await ProcessException(log: false);

            return status;
        }

        private async Task DisplayError(string key)
        {
            // The title, message and button text are all resolved through MessageUtil, so callers
            // pass only the message key.
            await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue(key), MessageUtil.getValue("label.ok"));
        }
    }

    /// <summary>
    /// A subclass of AddEventCode that passes true to the base constructor. _register pushes it
    /// when Configuration.ENABLE_ADD_EVENTCODE is true.
    /// </summary>
    public class RegistrationComplete : AddEventCode
    {
        public RegistrationComplete() : base(true)
        {

        }
    }
}
