/*
 * Offers a form in which a user enters a name and email address to request a flyer. When someone
 * is logged in, the form is prefilled with that user's details. The send button rejects empty
 * fields with an alert. Otherwise it runs the service call through a DataRequester, which is also
 * the binding context of the request status view at the top. A reply whose sent value is "yes"
 * shows a success alert and pops the page. Any other reply throws inside the request, so the
 * failure goes to the DataRequester rather than being handled here.
 */
using Microsoft.Maui.Controls;
using rallavio.Util;

using Button = Microsoft.Maui.Controls.Button;

namespace rallavio;

public class FlyerRequestScreen : ZALRARELContentPage
{
    /// <summary>
    /// The same instance is the BindingContext of the status view, so that view is bound to the
    /// requests made through it.
    /// </summary>
    private DataRequester _dataRequester;

    public FlyerRequestScreen()
    {
        _dataRequester = new DataRequester();

        NavigationPage.SetHasNavigationBar(this, false);

        var navigationLayout = new NavigationUtil().Navigate(true, null, null, null, null);
        var eventRequestStatusView = new RequestStateView(true) { BindingContext = _dataRequester };

        // Starts empty and is replaced by the current user's full name below when someone is
        // logged in.
        var nameEntry = new ZALRARELEntry
        {
            Text = ""
        };

        var emailEntry = new ZALRARELEntry
        {
            Text = ""
        };

        // Without a current user both fields stay empty, and the user has to fill them in before
        // sending.
        if (RootModel.Root.CurrentUser != null)
        {
            nameEntry.Text = RootModel.Root.CurrentUser.Fullname;
            emailEntry.Text = RootModel.Root.CurrentUser.Email;
        }

        var sendBecomeParticipantButton = new ZALRARELButton
        {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            BorderColor = Configuration.PRIMARY_APP_COLOR,
            TextColor = Colors.White,
            Text = MessageUtil.getValue("label.send-me-information"),
            Command = new DebounceCommand(async () =>
            {
                // IsNullOrEmpty lets whitespace through, so a name of " " passes this check and is
                // sent.
                if (String.IsNullOrEmpty(nameEntry.Text) || String.IsNullOrEmpty(emailEntry.Text))
                {
                    await DisplayAlert(MessageUtil.getValue("label.input-error"),
                        MessageUtil.getValue("label.message.field.can't.be.empty"), "ok");
                    return;
                }

                // The service call and the handling of its reply both run inside Request. A throw
                // from either one ends up with the DataRequester.
                var success = await _dataRequester.Request(async () =>
                {
                    var response = await AppSessionUtil.getEvnezaService().RequestFlyerAsync(nameEntry.Text, emailEntry.Text);
                    // Only the exact string "yes" counts as sent. Any other value, including null,
                    // takes the throw branch.
                    if (response.sent == "yes")
                    {
                        await DisplayAlert(MessageUtil.getValue("label.message"),
                            MessageUtil.getValue("label.successfully.sent"), "ok");
                        // Runs only after the user dismisses the success alert, and then leaves
                        // the form.
                        await App.PopAsync();
                    }
                    else
                    {
                        // Throwing instead of alerting hands the failed send to
                        // DataRequester.Request.
                        throw new Exception("Message not sent");
                    }
                }
                );
            }
            )
        };

        // Stacks the header, the request status, an explanation text and then the form fields with
        // the send button.
        var mainContentLayout = new ParentStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0),
            BackgroundColor = Color.FromArgb("fcfcfc"),
            Children =
            {
                navigationLayout,
                eventRequestStatusView,
                new ContentView
                {
                    Padding = new Thickness(16),
                    BackgroundColor = Colors.White,
                    Content = new Label
                    {
                        Text = MessageUtil.getValue("label.flyer.receive-text"),
                        FontSize = AppUtil.FontSize14,
                        TextColor = Color.FromArgb("777777")
                    }
                },
                new StackLayout
                {
                    Padding = new Thickness(16, 16, 16, 16),
                    Spacing = 4,
                    Children =
                    {
                        new Label
                        {
                            Text = MessageUtil.getValue("label.name"),
                            FontSize = AppUtil.FontSizeName,
                            TextColor = Color.FromArgb("777777")
                        },
                        nameEntry,
                        new BoxView
                        {
                            HeightRequest = 8
                        },
                        new Label
                        {
                            Text = MessageUtil.getValue("label.email.address"),
                            FontSize = AppUtil.FontSizeName,
                            TextColor = Color.FromArgb("777777")
                        },
                        emailEntry,
                        new ContentView()
                        {
                            HeightRequest = 16
                        },
                        sendBecomeParticipantButton
                    }
                }
            },
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        // The whole form is built in the constructor. Unlike the other screens, this page does no
        // work in AfterPush.
        Content = mainContentLayout;
    }
}
