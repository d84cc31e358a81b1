/*
 * Lets the user decline a meeting by picking a reason and, for most reasons, typing an
 * explanation, then sends a "reject" confirmation. All changing state lives in a RejectViewModel
 * set as the binding context. Bindings on Reject_code switch the page between the reason list and
 * the text entry. A reason option either only records its code or, in the reschedule flow, also
 * replaces this screen with an invite screen. Submit checks CanSubmit, sends the code, and on
 * success pops the page; on failure it hides the spinner and stays on the page so the user can try
 * again.
 */
using rallavio.Converters;
using rallavio.Util;
using rallavio.Views;
using System.Net;

namespace rallavio
{
    public class MeetingRejectScreen : ZALRARELContentPage
    {
        StackLayout navigationLayout;
        ActivityIndicator indicator;
        StackLayout innerContent;
        RejectViewModel viewModel;

        public MeetingRejectScreen(Event _event, Meeting meeting)
        {
            this.viewModel = new RejectViewModel()
            {
                Event = _event,
                Meeting = meeting
            };
                // Has to be set before the SetBinding calls below so that every bound property
                // reads from this view model.
                this.BindingContext = viewModel;

            Label headerContent = new Label()
            {
                HeightRequest = EventTab.MainNavigationBarSize,
                Text = "...",
                TextColor = Colors.White,
                FontSize = AppUtil.FontSize14,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true, _event.PrimaryColor, null, null, null, null, headerContent);
            // The "..." text is only an initial value; the binding replaces it with
            // RejectHeaderString from the view model.
            headerContent.SetBinding(Label.TextProperty, "RejectHeaderString");
            indicator = new ActivityIndicator { Margin = new Thickness(20), IsVisible = false };
            Label reasonLabel = LabelUtil.createLabel(viewModel.Event.GetLocalizedString("label.reason"), Font.SystemFontOfSize(AppUtil.FontSizeSmall, FontWeight.Regular),
                                Color.FromRgb(87, 86, 86), Colors.Transparent);

            Picker reasonView = new Picker
            {
                StyleId = ButtonUtil.REJECT_REASON
            };

            // Holds the reason prompt followed by one option per reason; shown through
            // buttonContent only while no reason has been chosen.
            innerContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1,
                Children = {
                    new ContentView
                    {
                        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                        Content = new Label
                        {
                            Text = viewModel.Event.GetLocalizedString("label.choose-reason"),
                            FontSize = AppUtil.FontSize14,
                            TextColor = AppUtil.COLOR_TEXT,
                        }
                    }
                },
            };

            var entry = new CustomEditor()
            {
                HeightRequest = 125,
                TextColor = AppUtil.COLOR_TEXT
            };
            // Two-way by Editor default, so typed text lands in viewModel.Reason, which Submit
            // sends.
            entry.SetBinding(Editor.TextProperty, "Reason");

            foreach (var pair in viewModel.Reasons)
            {
                // Reason 4 is only offered when the meeting allows proposing a reschedule; every
                // other reason is always listed.
                if (pair.Key == 4 && !viewModel.Meeting.can_propose_reschedule) 
                {
                    continue;
                }
                // Each option captures its own pair, because a C# foreach variable is new on every
                // iteration.
                View reasonOption = ViewUtil.CreateOptionButton(viewModel.Event,
                                                  viewModel.Event.GetLocalizedString(pair.Value),
                                                  viewModel.Event.GetLocalizedString(
                                                          viewModel.Reasons_Subheading[pair.Key]
                                                      ),
                                                  async () =>
                                                  {
                                                      // Setting the code changes the bound visibility: the
                                                      // reason list hides and, for codes other than 4, the
                                                      // text entry shows.
                                                      viewModel.Reject_code = pair.Key;
                                                      if (viewModel.is_reschedule_flow)
                                                      {
                                                          //close the invites screen underneath
                                                          await App.ReplaceAsync(new CreateInviteScreen(viewModel.Meeting, viewModel.Event), true);
                                                          // Count - 2 is the page directly below the top of
                                                          // the stack after the replace call, so at least two
                                                          // pages must be on the stack at this point.
                                                          Page inviteScreen = App.Navigation.Navigation.NavigationStack[App.Navigation.Navigation.NavigationStack.Count - 2];
                                                          if (inviteScreen is MeetingDetailScreen)
                                                          {
                                                              App.Navigation.Navigation.RemovePage(inviteScreen);
                                                              // Clearing the binding context detaches the removed
                                                              // page from its data once it has left the stack.
                                                              inviteScreen.BindingContext = null;
                                                          }
                                                      }
                                                  },
                                                  viewModel.Reasons_icon[pair.Key]);

                innerContent.Children.Add(reasonOption);
            };


            // Takes up the space left under the options so the list is pushed to the top of the
            // scroll view.
            innerContent.Children.Add(new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.FillAndExpand });

            var buttonContent = new ScrollView
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = innerContent
            };
            // The reason list is visible only while Reject_code is 0, meaning no reason picked
            // yet.
            buttonContent.SetBinding(VisualElement.IsVisibleProperty, "Reject_code", converter:
                                    new TypeValueConverter<int, bool>(code => code == 0));

            var freeTextHeader = new Label
            {
                TextColor = AppUtil.COLOR_TEXT,
                FontAttributes = FontAttributes.Bold,
                FontSize = AppUtil.FontSize14,
            };
            freeTextHeader.SetBinding(Label.TextProperty, "Reject_text");

            var entryView = new StackLayout
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Children =
                {
                    freeTextHeader,
                    new Label
                    {
                        TextColor = AppUtil.COLOR_TEXT,
                        FontSize = AppUtil.FontSizeName,
                        Text = viewModel.Event.GetLocalizedString("label.enter-custom-reason")
                    },
                    entry
                }
            };

            // The free-text panel is shown for any picked reason except 4; with code 4 both this
            // panel and the reason list are hidden.
            entryView.SetBinding(VisualElement.IsVisibleProperty, "Reject_code", converter:
                                    new TypeValueConverter<int, bool>(code => code > 0 && code != 4));

            // When the panel becomes visible, the editor gets focus so the user can type right
            // away.
            entryView.PropertyChanged += (sender, e) => {
                if (e.PropertyName == IsVisibleProperty.PropertyName)
                {
                    if (entryView.IsVisible)
                    {
                        if(viewModel.Reject_code == 4)
                        {
                            entry.Text = viewModel.Event.GetLocalizedString("suggestion.i-will-suggest-another-time");
                        }
                        entry.Focus();
                    }
                }
            };

            var submitButton = new ZALRARELButton
            {
                CornerRadius = 5,
                Text = viewModel.RejectButtonLabel,
                BackgroundColor = viewModel.Event.PrimaryColor,
                BorderColor = viewModel.Event.PrimaryColor,
                TextColor = Colors.White,
                StyleId = ButtonUtil.APPOINTMENT_BUTTON
            };
            // Submit checks CanSubmit itself, so the command does nothing when submitting is not
            // allowed.
            submitButton.Command = new DebounceCommand(async () => await Submit());
            submitButton.SetBinding(Button.TextProperty, "RejectButtonLabel");
            // The button is hidden while CanSubmit is false.
            submitButton.SetBinding(Button.IsVisibleProperty, "CanSubmit"); 




            Content = new ParentStackLayout
            {
                Spacing = 0,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 10),
                Children =
                {
                    navigationLayout,
                    new BoxView { HeightRequest = 5 },
                    indicator,
                    buttonContent,
                    entryView,
                    new FooterView
                    {
                        Content = submitButton
                    }
                }
            };

            
        }

        async Task Submit()
        {

            // Guards calls that arrive while the view model does not allow submitting.
            if (!viewModel.CanSubmit)
            {
                return;
            }
            
            try
            {
                ViewUtil.ShowIndicator(indicator);
                EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                var reason_code = viewModel.Reject_code;
                // Code 4 is sent to the service as code 1; for example, picking the reschedule
                // reason sends reason_code 1 together with the typed text.
                if(reason_code == 4)
                {
                    reason_code = 1;
                }
                await evnezaService.SetMeetingConfirmationAsync(                           
                            viewModel.Meeting, "reject", viewModel.Reason, reason_code);
                // The spinner is not hidden on success because the page is popped.
                await App.PopAsync(true);
            }
            catch (WebException)
            {
                // On a network error the page stays open with the chosen reason and text kept, so
                // the user can retry.
                ViewUtil.HideIndicator(indicator);
                await DisplayAlert(viewModel.Event.GetLocalizedString("label.error"),
                            viewModel.Event.GetLocalizedString("message.networkerror"),
                            viewModel.Event.GetLocalizedString("label.ok"));
                return;
            }
            catch (Exception ex)
            {
                ViewUtil.HideIndicator(indicator);
                await DisplayAlert(viewModel.Event.GetLocalizedString("label.error"),
                            viewModel.Event.GetLocalizedString("message.unknownerror"),
                            viewModel.Event.GetLocalizedString("label.ok"));

                Dictionary<string, string> parameters = new Dictionary<string, string> 
                                                { { "where", GetType().Name } };
                // Unlike network errors, unexpected failures are logged, tagged with this page's
                // type name under "where".
                App.ErrorTracker.LogException(ex, true, parameters);

                return;
            }
        }
    }

}
