/*
 * Builds and runs the screen where a user types an event code to join an event. The constructor
 * assembles the whole layout from the signup options it is given. It also wires both the
 * keyboard's Completed event and the go button to submit(). submit() validates the code, sends it
 * through the service from AppSessionUtil, and then pushes either a participant disambiguation
 * page or the event home. After that push it removes the page just below the top of the navigation
 * stack. Failures from the call are stored in CapturedWebException or CapturedNormalException, and
 * the inherited ProcessException is always awaited before the entry is enabled again.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using rallavio.Util;

namespace rallavio
{
    public class AddEventCode : ZALRARELContentPage
    {
        Entry eventCodeEntry;
        ActivityIndicator indicator;
        Border eventCodeEntryLayout;

        Microsoft.Maui.Graphics.Color primaryColor = Configuration.PRIMARY_APP_COLOR;
        public AddEventCode(bool isNewAccount = false, string headerImageURL = null, string signupURL = null, string signupText = null, Microsoft.Maui.Graphics.Color primColor = null, bool autoFocus = false)
        {

            if (primColor != null)
            {
                primaryColor = primColor;
            }

            NavigationPage.SetHasNavigationBar(this, false);

            // A signup URL switches the title to the join-event wording; otherwise the add-event
            // wording is used.
            var header = MessageUtil.getValue(!string.IsNullOrWhiteSpace(signupURL) ? "label.join-event-title" : "label.add.event");

            // A remote header image takes precedence, and only when none is given does the
            // locale-prefixed bundled image get used.
            if (!string.IsNullOrWhiteSpace(headerImageURL))
            {
                var im = HeaderUtil.setHeaderImageFromUri(headerImageURL);
                im.Padding = new Thickness(0, 5, 0, 0);
            }
            else
            {
                HeaderUtil.setHeaderImage(AppUtil.Locale() + "_top_img.png");
            }

            // In the new-account flow this label gets an empty string, so the check below hides it
            // even if signupText was supplied.
            var extraLabel = LabelUtil.createLabel(isNewAccount ? "" : signupText, Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeName, weight: Microsoft.Maui.FontWeight.Bold), Microsoft.Maui.Graphics.Colors.White, Colors.Transparent);
            var explainLabel = LabelUtil.createLabel(MessageUtil.getValue("label.eventcode.explain.line1"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeName), Microsoft.Maui.Graphics.Colors.White, Colors.Transparent);

            // Hides empty labels so the stack spacing of 15 does not leave blank gaps.
            if (string.IsNullOrWhiteSpace(extraLabel.Text))
            {
                extraLabel.IsVisible = false;
            }
            if (string.IsNullOrWhiteSpace(explainLabel.Text))
            {
                explainLabel.IsVisible = false;
            }

            // New accounts and signup-driven visits read "already have an event code"; a plain
            // visit asks the user to enter one.
            var eventLabel = LabelUtil.createLabel(MessageUtil.getValue((isNewAccount || !string.IsNullOrWhiteSpace(signupURL)) ? "label.already.have.an.eventcode" : "label.enter.eventcode"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeName, weight: Microsoft.Maui.FontWeight.Bold), Microsoft.Maui.Graphics.Color.FromRgb(69, 68, 68), Colors.Transparent);


            eventCodeEntry = new Entry() { Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence), Placeholder = MessageUtil.getValue("label.enter-code"), StyleId = ButtonUtil.ENTER_CODE, FontSize = AppUtil.FontSize17, MinimumHeightRequest = 44, HeightRequest = 44 };
            // Pressing return on the keyboard runs the same submit() as the go button, so both
            // paths share validation and navigation.
            eventCodeEntry.Completed += async (object sender, EventArgs e) => {
                await submit();
            };

            eventCodeEntryLayout = AppUtil.GetEntryBaseLayout(eventCodeEntry);

            var eventEntryLayout = new StackLayout
            {
                Padding = new Thickness(0),
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Children = {
                    eventCodeEntryLayout
                }

            };

            indicator = new ActivityIndicator { IsRunning = false, IsVisible = false };
            
            var joinEventButton = new ZALRARELButton() { Text = MessageUtil.getValue("label.go.eventcode"), BackgroundColor = Configuration.TERTIAR_APP_COLOR, BorderColor = Configuration.TERTIAR_APP_COLOR, TextColor = Colors.White };
            
            var brStack = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 15, Children = { extraLabel, explainLabel, indicator, eventEntryLayout, joinEventButton } };
            // The text link below the form reads as a signup link when signupURL is set, or as a
            // "no event code" help link otherwise; the tap handler below makes the same choice.
            var buttonLayout = ViewUtil.getOneImageButtonLayoutRedesign(MessageUtil.getValue(string.IsNullOrEmpty(signupURL) ? "label.not.have.eventcode" : "label.event-signup"), true, false, Colors.Transparent, Colors.White,Colors.White, 0, true);

            buttonLayout.Label.TextDecorations = TextDecorations.Underline;
            buttonLayout.Label.HorizontalTextAlignment = TextAlignment.Center;
            buttonLayout.StyleId = ButtonUtil.NO_EVENTCODE;

            joinEventButton.Command = new DebounceCommand(async () => { await submit(); });
            joinEventButton.StyleId = ButtonUtil.CONTINUE;

            buttonLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // With a signup URL the link opens it outside the app; otherwise it pushes the
                    // ExplainEventCode page.
                    if (!string.IsNullOrWhiteSpace(signupURL))
                    {
                        // new Uri throws on a malformed string, and both that and launch failures
                        // are swallowed, so the tap then does nothing.
                        try
                        {
                            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(signupURL));
                        }
                        catch (Exception)
                        {
                            //URI not matching.
                        }

                    }
                    else
                    {
                        await Navigation.PushAsync(new ExplainEventCode());
                    }
                })
            });

            // In the new-account flow the circle shows a step-3 marker instead of a back arrow.
            ContentView backImage = new ContentView { WidthRequest = 44, HeightRequest = 44, HorizontalOptions = LayoutOptions.Start, Content = new Microsoft.Maui.Controls.Image() { Source = (isNewAccount ? "step3_circle_active.png" : "back_circle.png"),HeightRequest=30,WidthRequest=30,HorizontalOptions=Microsoft.Maui.Controls.LayoutOptions.Center,VerticalOptions=LayoutOptions.Center} };

            // Only the non-new-account flow gets a tap handler here, so in the signup sequence the
            // circle cannot pop the page.
            if (!isNewAccount)
            {
                TapGestureRecognizer imageTapGestureRecognizer = new TapGestureRecognizer();

                imageTapGestureRecognizer.Command = new DebounceCommand(async () =>
                   {
                       await App.PopAsync(true);
                   });

                backImage.GestureRecognizers.Add(imageTapGestureRecognizer);
            }

            var newAccountBackLayout = new StackLayout { BackgroundColor = Configuration.PRIMARY_APP_COLOR, Padding = new Thickness(44, 0, 44, 15), Orientation = StackOrientation.Vertical, Spacing = 20, Children = { brStack, buttonLayout } };
            
            var headerLayout = ViewUtil.StartupHeader();
            
            var topGrid = new StackLayout { Padding = new Thickness(0, 5), BackgroundColor = Configuration.PRIMARY_APP_COLOR, Children = { backImage, new Label { VerticalOptions = LayoutOptions.Center, Text = header, TextColor = Colors.White, HorizontalOptions = LayoutOptions.StartAndExpand } }, Orientation = StackOrientation.Horizontal, Spacing = 0 };

            var joinEventScreenContent = new StackLayout { Spacing = 0 };

            // The new-account flow puts the startup header and a completed "new account" step
            // above the form, and a pending "start networking" step below it.
            if (isNewAccount)
            {
                joinEventScreenContent.Children.Add(headerLayout);
                joinEventScreenContent.Children.Add(ViewUtil.StartupStep("checkmark.png", MessageUtil.getValue("label.new.account"), 0.7));
            }

            joinEventScreenContent.Children.Add(topGrid);

            joinEventScreenContent.Children.Add(newAccountBackLayout);

            if (isNewAccount)
            {
                joinEventScreenContent.Children.Add(ViewUtil.StartupStep("step4_circle.png", MessageUtil.getValue("label.start-networking"), 0.7));
            }

            // Empty expanding filler pushes the content up so it stays at the top of the scroll
            // view.
            joinEventScreenContent.Children.Add(new ContentView { VerticalOptions = LayoutOptions.FillAndExpand });

            ScrollView main = new ScrollView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = joinEventScreenContent };


            Content = new ParentStackLayout
            {
                BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,

                Children = { main }

            };

            // Focus is requested on Appearing, not in the constructor, because the entry is not
            // yet on screen at construction.
            if (autoFocus)
            {
                this.Appearing += (sender, e) => eventCodeEntry.Focus();
            }

            main.IsClippedToBounds = true;
        }

        /// <summary>
        /// Always returns true. Its result does not signal success; outcomes show up as navigation,
        /// an alert, or the captured exceptions.
        /// </summary>
        public async Task<bool> submit()
        {

            EvnezaService service = AppSessionUtil.getEvnezaService();

            // The entry stays disabled for the whole attempt and is re-enabled on the empty-code
            // return and at the end.
            eventCodeEntry.IsEnabled = false;

            // Blank or whitespace-only input never reaches the service; the entry border turns red
            // and an alert explains why.
            if (string.IsNullOrWhiteSpace(eventCodeEntry.Text))
            {
                eventCodeEntryLayout.Stroke= Colors.Red;
                await DisplayAlert("Error", MessageUtil.getValue("error.not.valid.event.code"), "OK");
                eventCodeEntry.IsEnabled = true;
                return true;
            }

            // Clears results from any earlier attempt so ProcessException below only sees
            // exceptions from this call.
            CapturedNormalException = null;
            CapturedWebException = null;

            try
            {
                indicator.IsRunning = true;
                indicator.IsVisible = true;

                EventAddedResponse resp = await service.AddEvent(eventCodeEntry.Text);

                indicator.IsRunning = false;
                indicator.IsVisible = false;

                // Counts as success when the response says added, carries no error, or reports
                // "event already exists". A null response goes to the error branch.
                if (resp != null && (resp.added == true || string.IsNullOrEmpty(resp.error) || (resp.error == "event already exists")))
                {
                    //This means it matched to an existing participant
                    if (resp.participant != null && (resp.participant.exact_match != null || resp.participant.fuzzy_matches.Count > 0))
                    {
                        // A participant with an exact match or at least one fuzzy match must be
                        // confirmed first, so the disambiguation page receives the whole response.
                        await Navigation.PushAsync(new ParticipantDisambiguation(resp));
                        // Remove only [AddEvent]
                        int currentpage_count = App.Navigation.Navigation.NavigationStack.Count;
                        // After the push, the page second from top is the one that was on top
                        // before it. For example, stack [A, AddEvent] becomes [A, AddEvent, P], so
                        // count 3 removes index 1. With a count of 2 or less nothing is removed,
                        // which keeps the root page.
                        if (currentpage_count > 2)
                        {
                            App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[currentpage_count - 2]);
                        }
                    }
                    else
                    {
                        indicator.IsRunning = true;
                        indicator.IsVisible = true;
                        // The event is fetched by the id in the response before going to its home
                        // screen, and the spinner shows during this second call.
                        Event e = await service.GetUserEventAsync(resp.Event_id);

                        indicator.IsRunning = false;
                        indicator.IsVisible = false;
                        await EventHome.GoToEventHome(e, false);
                        // Remove [AddEvent]
                        int currentpage_count = App.Navigation.Navigation.NavigationStack.Count;
                        if (currentpage_count > 2)
                        {
                            App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[currentpage_count - 2]);
                        }
                    }
                }
                else
                {
                    // Maps known server error strings to localized messages: "code already used",
                    // and "status_404" or "code does not exist". Any other error text is shown as
                    // is, and a null response or empty error gets the generic unknown-error
                    // message.
                    string errorMessage = "";
                    if (resp != null && !string.IsNullOrEmpty(resp.error))
                    {
                        if (resp.error == "code already used")
                        {
                            errorMessage = MessageUtil.getValue("error.event-code-used");
                        }
                        else if (resp.error == "status_404" || resp.error == "code does not exist")
                        {
                            errorMessage = MessageUtil.getValue("error.not.valid.event.code");
                        }
                        else
                        {
                            errorMessage = resp.error;
                        }
                    }
                    else
                    {
                        errorMessage = MessageUtil.getValue("message.unknownerror");
                    }

                    await DisplayAlert("", errorMessage, "OK");

                }
            }
            catch (WebException we)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = ExceptionDispatchInfo.Capture(we);
            }
            catch (Exception ie)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(ie);
            }

            await ProcessException();
            eventCodeEntry.IsEnabled = true;

            return true;
        }
    }
}
