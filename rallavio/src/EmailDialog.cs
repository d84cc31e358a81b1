/*
 * Builds a full-screen page for writing and sending a message, then routes the text to one of
 * three service calls chosen by a sender-kind string. The constructor creates the empty container
 * layouts and sets the page content, and GetPopUp must then be called to fill them with the
 * header, labels, subject entry, message editor and Send button; each call appends fresh children.
 * Tapping Send validates the fields, calls SendEmail, SendMessageToUser or
 * SendMessageToParticipant, and then hands any captured exception to ProcessException. Each send
 * method shows its own result alert, closes the page on success and logs its own failures.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio;

public class EmailDialog : ZALRARELContentPage
{   

    /// <summary>
    /// Spacer row above the form; it is built at field initialisation while the other layouts are
    /// created in the constructor, and GetPopUp gives it its only child.
    /// </summary>
    private StackLayout titleLayout = new StackLayout(){HorizontalOptions = LayoutOptions.Fill, Spacing = 0};
    private StackLayout messageLayout;
    private StackLayout sendButtonBaseLayout;
    private StackLayout separatorLayout;
    private View sendButton;
    private Entry subjectEntry;
    private Editor messageEntry;
    private StackLayout subjectLabelLayout;
    private StackLayout messageLabelLayout;
    private StackLayout messageEntryLayout;
    private Border subjectEntryLayout;
    private ParentStackLayout parentLayout;

    public EmailDialog()
    {
        sendButtonBaseLayout = new StackLayout(){HorizontalOptions = LayoutOptions.Fill, Padding = new Thickness(10), Spacing = 0};

        separatorLayout = new StackLayout (){HeightRequest = 0.5, BackgroundColor = Configuration.PRIMARY_APP_COLOR};

        messageLayout = new StackLayout (){HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start, Padding = new Thickness(10), Spacing = 0};

        subjectLabelLayout = new StackLayout(){HorizontalOptions = LayoutOptions.Fill};

        messageLabelLayout = new StackLayout(){HorizontalOptions = LayoutOptions.Fill};

        messageEntryLayout = new StackLayout(){HorizontalOptions = LayoutOptions.Fill, Padding = new Thickness(5, 0, 5, 0)};

        subjectEntry = new Entry(){HorizontalOptions = LayoutOptions.Fill, BackgroundColor = Colors.White, StyleId = ButtonUtil.SUBJECT_ENTRY, TextColor = Colors.Black};
        // The entry is wrapped in a bordered base layout; that Border, not the entry itself, is
        // what GetPopUp adds to the form and hides for participant messages.
        subjectEntryLayout = AppUtil.GetEntryBaseLayout(subjectEntry);
        subjectEntryLayout.Padding =new Thickness(5, 0, 5, 0);


        // The fixed 120-unit height gives a multi-line box; GetPopUp later wraps it in a grey
        // stack whose padding acts as its border.
        messageEntry = new CustomEditor(){HeightRequest = 120, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.White, TextColor = Colors.Black, StyleId = ButtonUtil.MESSAGE_ENTRY};

        parentLayout = new ParentStackLayout(){VerticalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0), Spacing = 0 };


        // Content is set to the still-empty parent layout here, so the page shows nothing until
        // GetPopUp adds the header and the scrolling form.
        this.Content = parentLayout;
    }


   /// <summary>
   /// Populates the page for one recipient. sendFrom selects the route: "participant" hides the
   /// subject and sends through the event, "sponsor" sends via SendEmail, and any other value goes
   /// to SendMessageToUser. _event supplies the colour when present, and the participant route
   /// reads its id.
   /// </summary>
   public void GetPopUp(int receiver_id, string sendFrom, Event _event)
    {
        var btnBackgroundColor = Configuration.PRIMARY_APP_COLOR;
        // Without an event, the app's primary colour is used for both the header and the Send
        // button; with one, the event's own colour replaces it.
        if (_event != null)
        {
            btnBackgroundColor = _event.PrimaryColor;
        }
        var tapcloseShadow = new TapGestureRecognizer();
        var tapGestureRecognizerClose = new TapGestureRecognizer();
        // The built-in navigation bar is hidden because the header built below is placed at the
        // top of the page instead.
        NavigationPage.SetHasNavigationBar(this, false);

        var headerLayout = new NavigationUtil().Navigate(true, btnBackgroundColor, MessageUtil.getValue("label.message"));


        sendButton = new ZALRARELButton()
        {
            BackgroundColor = btnBackgroundColor,
            BorderColor = btnBackgroundColor,
            Text = MessageUtil.getValue("label.send"),
            TextColor = Colors.White,
            Command = new DebounceCommand(async () =>
            {

                // Both captured exceptions are cleared on every tap so that ProcessException below
                // reports only a failure from this attempt, not one left over from a previous tap.
                CapturedNormalException = null;
                CapturedWebException = null;

                try
                {

                    // The order of checks matters: the subject is checked first except for
                    // participant messages, which have no subject, and then the message. Only null
                    // or empty text fails, so whitespace passes. Example: sendFrom "sponsor" with
                    // subject "" shows the subject alert and nothing is sent; "participant" with
                    // subject "" goes straight to the message check.
                    if ((!sendFrom.Equals("participant")) && (string.IsNullOrEmpty(subjectEntry.Text)))
                    {
                        await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("label.subject.field.can't.be.empty"), "ok");
                    }
                    else if (string.IsNullOrEmpty(messageEntry.Text))
                    {
                        await DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("label.message.field.can't.be.empty"), "ok");
                    }
                    else if (sendFrom.Equals("sponsor"))
                    {
                        await SendEmail(receiver_id, subjectEntry.Text, messageEntry.Text);
                    }
                    else if (sendFrom.Equals("participant"))
                    {
                        await SendMessageToParticipant(_event.id, receiver_id, messageEntry.Text);
                    }
                    else
                    {
                        await SendMessageToUser(receiver_id, subjectEntry.Text, messageEntry.Text);
                    }
                    

                }
                catch (WebException e)
                {
                    // Failures in the service call are caught inside each send method, so these
                    // catches see only exceptions thrown outside those handlers, such as from the
                    // validation alerts or from the handlers' own alert and logging. WebException
                    // is kept apart from other errors, and ExceptionDispatchInfo keeps each one's
                    // original stack trace.
                    CapturedWebException = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                }

                // Called after every tap, including successful sends, where both captured fields
                // are still null.
                await ProcessException(false, true);
            })

        };


        subjectLabelLayout.Children.Add(new Label { Text = MessageUtil.getValue("label.subject"), TextColor = AppUtil.COLOR_TEXT, 
                                                       HeightRequest = 30, VerticalTextAlignment = TextAlignment.Center, 
                                                        TranslationX = 5, FontSize = AppUtil.FontSizeName, FontAttributes = FontAttributes.Bold});

        messageLabelLayout.Children.Add(new Label { Text = MessageUtil.getValue("label.message"), TextColor = AppUtil.COLOR_TEXT, 
                                                     HeightRequest = 30, VerticalTextAlignment = TextAlignment.Center, 
                                                     TranslationX = 5, FontSize = AppUtil.FontSizeName, FontAttributes = FontAttributes.Bold});
        

        // Participant messages carry no subject, so its label and bordered entry are hidden,
        // matching the validation that skips the subject for this sender.
        if (sendFrom.Equals("participant"))
        {
            subjectLabelLayout.IsVisible = false;
            subjectEntryLayout.IsVisible = false;
        }
            

        // This is the width of the grey frame: the wrapper's padding lets its grey background show
        // around the editor, so 1 gives a one-unit border and 0 gives none.
        int clickedBorderPadding = PlatformHelper.OnPlatform(1, 1, 0);

        messageEntryLayout.Children.Add(new StackLayout()
        {
            Children = { messageEntry },
            Padding = new Thickness(clickedBorderPadding),
            BackgroundColor = Color.FromRgb(200, 200, 200)
        });

        messageLayout.Children.Add(subjectLabelLayout);
        messageLayout.Children.Add(subjectEntryLayout);
        messageLayout.Children.Add(messageLabelLayout);
        messageLayout.Children.Add(messageEntryLayout);


        // Half a spacing unit of empty height above the form.
        titleLayout.Children.Add(new BoxView() { HeightRequest = AppUtil.SPACE_UNIT/2 });
        sendButtonBaseLayout.Children.Add(sendButton);

        parentLayout.Children.Add(headerLayout);
        var contentLayout = new VerticalStackLayout{
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Spacing = 5, 
            Children = {titleLayout, messageLayout, sendButtonBaseLayout}
        };

        // The form sits in a ScrollView below the fixed header, so only the fields and the button
        // scroll.
        parentLayout.Children.Add(new ScrollView()
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Content = contentLayout
        });
    }


    /// <summary>
    /// Sends through the service's SendMessage to the given id. A status of "yes" shows a success
    /// alert and pops the page; any other value shows a not-sent alert and keeps the page open with
    /// the typed text. Returns the status string, or null after an exception, which is shown as a
    /// generic error and logged. The Send handler discards the result.
    /// </summary>
    public async Task<String> SendEmail(int sponsor_id, string subject, string message)
    {
        Label statusLabel = new Label()
        {
            Text = "sending",
            HeightRequest = 50,
            WidthRequest = 50,
            TextColor = Colors.Black,
            TranslationY = 200,
            TranslationX = 100,
            Opacity = 50
        };


        try
        {
            MessageStatus status = await AppSessionUtil.getEvnezaService().SendMessage(sponsor_id, subject, message);
            // The sent flag is compared exactly, case-sensitively, with "yes"; a null status or a
            // null flag throws and lands in the catch below.
            if (status.sent.Equals("yes"))
            {
                await DisplayAlert(MessageUtil.getValue("label.message"), MessageUtil.getValue("label.successfully.sent"), "ok");
                await App.PopAsync();
            }
            else
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("label.message.not.send"), "ok");
            }
            return status.sent;

        }
        catch (Exception ex)
        {
            await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
            // The "where" property tags the log entry with GetType().Name, the runtime class of
            // this page.
            var properties = new Dictionary<string, string> { { "where", this.GetType().Name } };
            App.ErrorTracker.LogException(ex, true, properties);
        }

        return null;
    }


    /// <summary>
    /// Same flow as SendEmail but through the service's SendMessageToUser; it is used when sendFrom
    /// is neither "sponsor" nor "participant".
    /// </summary>
    public async Task<String> SendMessageToUser(int reciever_id, string subject, string message)
    {
        Label statusLabel = new Label()
        {
            Text = "sending",
            HeightRequest = 50,
            WidthRequest = 50,
            TextColor = Colors.Black,
            TranslationY = 200,
            TranslationX = 100,
            Opacity = 50
        };


        try
        {
            MessageStatus status = await AppSessionUtil.getEvnezaService().SendMessageToUser(reciever_id, subject, message);
            if (status.sent.Equals("yes"))
            {
                await DisplayAlert(MessageUtil.getValue("label.message"), MessageUtil.getValue("label.successfully.sent"), "ok");
                await App.PopAsync();
            }
            else
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("label.message.not.send"), "ok");
            }
            return status.sent;

        }
        catch (Exception ex)
        {
            await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
            var properties = new Dictionary<string, string> { { "where", this.GetType().Name } };
            App.ErrorTracker.LogException(ex, true, properties);
        }

        return null;
    }


    /// <summary>
    /// Same flow again but through SendPoke, which takes an event id and no subject; the Send
    /// handler passes the id of the event given to GetPopUp.
    /// </summary>
    public async Task<String> SendMessageToParticipant(int eventId, int reciever_id, string message)
    {
        Label statusLabel = new Label()
        {
            Text = "sending",
            HeightRequest = 50,
            WidthRequest = 50,
            TextColor = Colors.Black,
            TranslationY = 200,
            TranslationX = 100,
            Opacity = 50
        };


        try
        {
            MessageStatus status = await AppSessionUtil.getEvnezaService().SendPoke(eventId, reciever_id, message);
            if (status.sent.Equals("yes"))
            {
                await DisplayAlert(MessageUtil.getValue("label.message"), MessageUtil.getValue("label.successfully.sent"), "ok");
                await App.PopAsync();
            }
            else
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("label.message.not.send"), "ok");
            }
            return status.sent;

        }
        catch (Exception ex)
        {
            await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
            var properties = new Dictionary<string, string> { { "where", this.GetType().Name } };
            App.ErrorTracker.LogException(ex, true, properties);
        }

        return null;
    }

}
