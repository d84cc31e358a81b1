/*
 * Builds a password-recovery page with an e-mail field, a submit button and a back tap target, and
 * focuses the field once the page has appeared. Submitting calls RecoverPassword on the session
 * service and maps the response flags to one of four outcomes. These are a success alert followed
 * by popping the page, a not-found alert, an unknown-error alert, or a network-error alert when
 * the server gave no answer. Exceptions are captured into the inherited CapturedWebException or
 * CapturedNormalException fields and then handed to ProcessException.
 */
using rallavio.Util;

namespace rallavio;

using System.Runtime.ExceptionServices;

public class ForgetPassword : ZALRARELContentPage
{
    /// <summary>
    /// Read by submit and focused by AfterAppearing; its starting text is the constructor's email
    /// argument.
    /// </summary>
    Entry emailEntry;
    Border emailEntryLayout;
    ParentStackLayout parentLayout;
    /// <summary>
    /// Starts hidden and stopped. Submit switches both flags on before the request and off again
    /// after the response or in either catch block.
    /// </summary>
    ActivityIndicator indicator;

    /// <summary>
    /// The optional email pre-fills the field; the default empty string leaves it blank and shows
    /// the placeholder.
    /// </summary>
    public ForgetPassword(string email = "")
    {
        NavigationPage.SetHasNavigationBar(this, false);
        indicator = new ActivityIndicator()
        {
            IsRunning = false,
            IsVisible = false
        };
        emailEntry = new Entry()
        {
            Keyboard = Keyboard.Email,
            Text = email,
            Placeholder = MessageUtil.getValue("label.email.address"),
            FontSize = AppUtil.FontSize14
        };

        // AppUtil wraps the entry in a Border, and it is the Border, not the bare Entry, that goes
        // into the form.
        emailEntryLayout = AppUtil.GetEntryBaseLayout(emailEntry);
        
        var submitButton = new ZALRARELButton()
        {
            Text = MessageUtil.getValue("label.submit"),
            BackgroundColor = Configuration.TERTIAR_APP_COLOR,
            BorderColor = Configuration.TERTIAR_APP_COLOR,
            TextColor = Colors.White,
        };

        ContentView backButtonLayout = new ContentView
        {
            WidthRequest = 44,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Start,
            Content = new Image
            {
                Source = "back_circle.png",
                HeightRequest = 30,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        // A tap on the back image pops this page through the debounced command.
        var tapGestureRecognizer2 = new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                await App.PopAsync();
            })
        };
        backButtonLayout.GestureRecognizers.Add(tapGestureRecognizer2);
        
        var formLayout = new StackLayout
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(44, 0, 44, 25),
            Orientation = StackOrientation.Vertical,
            Spacing = 15,
            Children =
            {
                new Label()
                {
                    Text = MessageUtil.getValue("label.forgotPassword"),
                    FontSize = AppUtil.FontSize14,
                    TextColor = Colors.White
                },
                indicator,
                emailEntryLayout,
                submitButton
            }
        };
        
        var topLayout = ViewUtil.StartupHeader();

        var mainLayout = new StackLayout
        {
            Spacing = 0,
            Children =
            {
                topLayout,
                new StackLayout()
                {
                    Padding = new Thickness(0, 5),
                    BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                    Children =
                    {
                        backButtonLayout,
                        new Label()
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Text = MessageUtil.getValue("label.login.by.email"),
                            TextColor = Colors.White,
                            HorizontalOptions = LayoutOptions.StartAndExpand
                        }
                    },
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                },
                formLayout,
                new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                }
            }
        };

        // The command is attached after the layout exists; the bool that submit returns is not
        // used.
        submitButton.Command = new DebounceCommand(async () =>
        {
            await submit();
        });
        
        // Offsets the whole page by AppUtil.TopPaddingMainContent from the top over the dark
        // background color.
        parentLayout = new ParentStackLayout
        {
            BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
            Padding = new Thickness(0,AppUtil.TopPaddingMainContent,0,0),
            Spacing = 0
        };
        parentLayout.Children.Add(mainLayout);

        Content = parentLayout;
    }

    /// <summary>
    /// Focus is requested only after the page has appeared, so the e-mail field is active as soon
    /// as the page shows. The method returns true.
    /// </summary>
    public override async Task<bool> AfterAppearing()
    {
        emailEntry.Focus();
        return true;
    }


    /// <summary>
    /// Blank or whitespace-only input shows the all-fields-required alert and sends no request. The
    /// method returns false whenever it completes.
    /// </summary>
    private async Task<bool> submit()
    {
        EvnezaService service = AppSessionUtil.getEvnezaService();
        if (!String.IsNullOrWhiteSpace(emailEntry.Text))
        {
            indicator.IsRunning = true;
            indicator.IsVisible = true;
            // Clearing both captured fields first means ProcessException sees only an exception
            // from this attempt, not one left from an earlier submit.
            CapturedNormalException = null;
            CapturedWebException = null;
            try
            {
                var response = await service.RecoverPassword(emailEntry.Text);
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                // Each flag is compared with == true, so a null nullable flag counts as not true.
                // Answered not true gives the network alert. Response true gives success.
                // Otherwise NotFound true gives the not-found alert, and anything else the
                // unknown-error alert.
                if (response.Answered == true)
                {
                    if (response.Response == true)
                    {
                        await DisplayAlert(
                            MessageUtil.getValue("label.success"),
                            MessageUtil.getValue("message.forgottenPasswordRecovered"),
                            MessageUtil.getValue("label.ok"));
                        // The page is popped only on success, after the user dismisses the alert.
                        await App.PopAsync();
                    }
                    else
                    {
                        if (response.NotFound == true)
                        {
                            await DisplayAlert(
                                MessageUtil.getValue("label.input-error"),
                                MessageUtil.getValue("message.emailNotFound"),
                                MessageUtil.getValue("label.ok"));
                        }
                        else
                        {
                            await DisplayAlert(
                                MessageUtil.getValue("label.error"),
                                MessageUtil.getValue("message.unknownerror"),
                                MessageUtil.getValue("label.ok"));
                        }
                    }
                }
                else
                {
                    await DisplayAlert(
                        MessageUtil.getValue("label.error"),
                        MessageUtil.getValue("message.networkerror"),
                        MessageUtil.getValue("label.ok"));
                }
            }
            catch (System.Net.WebException wex)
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
            // Runs after every request, including one without an exception, where both captured
            // fields are still null from the reset above.
            await ProcessException();
        }
        else
        {
            await DisplayAlert(
                MessageUtil.getValue("label.input-error"),
                MessageUtil.getValue("message.allfieldsrequired"),
                MessageUtil.getValue("label.ok"));
        }
        return false;
    }
    
}
