/*
 * Shows a live voting question and keeps it in step with pushes from a LiveVotingSocketIO client.
 * The constructor wires the socket callbacks. Screen pushes choose between a closed-session
 * screen, a voting-closed screen, results, the post-answer path or the answer input. Results and
 * answer pushes go through ResultsUpdate, and settings pushes are stored for colors.
 * _livevoting.Current holds the active screen state and is written from those callbacks, while
 * every view change is queued onto the main thread. SaveAnswers collects the input into
 * Current.answer and sends it, CallbackSendAnswer handles the reply, and AfterPop disposes the
 * socket client.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Shapes;
using rallavio;
using rallavio.Models;
using rallavio.Services;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views.Components;
using rallavio.Views.NewScheduleList;

namespace rallavio.Views.LiveVoting;

public class LiveVotingQuestionScreen : BaseEnrichmentQuestionScreen
{
    private readonly LiveVotingSocketIO _clientWebSocket;
    /// <summary>
    /// Last settings pushed by the socket; only its footer value is read, as the border color of
    /// favorite text results.
    /// </summary>
    private LiveVotingSettings _settings;
    /// <summary>
    /// Most recent results received; kept across screen pushes that carry none, so they can be
    /// redrawn when results become visible or after an answer is sent.
    /// </summary>
    private LiveVotingEnrichmentResult _lve;
    private readonly Models.LiveVoting _livevoting;
    /// <summary>
    /// True until the first answer-input screen has been built, which forces the first GetAnswer
    /// request.
    /// </summary>
    private bool _first = true;

    public LiveVotingQuestionScreen(Event ev, Models.LiveVoting voting) : base(ev, voting.name, false)
    {
        _livevoting = voting;
        footer.IsVisible = false;

        // Connection indicator at the end of the navigation bar; its glyph and color are bound to
        // the socket client's IsOpen further down.
        Label statusLabel = new()
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 20,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            Text = "\uF0C2",
            TextColor = Colors.Green
        };

        var frame = new Frame
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.White,
            Margin = new Thickness(0, 0, 8, 0),
            WidthRequest = 30,
            HeightRequest = 30,
            CornerRadius = 15,
            Padding = 1,
            Content = statusLabel
        };
        navigationLayout.Children.Add(frame);

        _clientWebSocket = new LiveVotingSocketIO(voting)
        {
            OnScreenUpdate = (e, r) =>
            {
                // A push equal to the current screen is ignored, so repeated broadcasts neither
                // rebuild the view nor re-request the answer. A null push is not filtered here.
                if (e?.Same(_livevoting?.Current) ?? false)
                {
                    return;
                }

                if (e?.question != null)
                {
                    // The id is copied from the nested question so the id comparison below lines
                    // up across pushes.
                    e.id = e.question.id;
                }

                // For the same live voting and question, the answer already held locally is
                // carried over, so a push without answers does not make an answered question look
                // unanswered.
                if (_livevoting?.Current?.answer?.Count > 0 && e.liveVotingId == _livevoting.Current.liveVotingId && e.id == _livevoting.Current.id)
                {
                    e.answer = _livevoting.Current.answer;
                }

                // Both values are taken before Current is replaced; beforeStatus is true when
                // votingEnabled flipped between the old and new screen.
                var beforeQuestionId = _livevoting?.Current?.question?.id;
                var beforeStatus = _livevoting?.Current?.votingEnabled != e?.votingEnabled;

                // Current is replaced here, before the queued UI work runs, so ResultsUpdate and
                // OnAnswerUpdate see the new screen at once.
                _livevoting.Current = e;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    AnswerLayout.Children.Clear();

                    // Session closed: title, description and footer are hidden and the keyboard
                    // dismissed, and the return keeps the later branches from running.
                    if (!e.isLive)
                    {
                        currentState = EnrichmentScreenState.Closed;
                        AnswerLayout.Children.Add(
                            GetInbetweenScreen(zalrarelEvent.GetLocalizedString("livevoting.title-session-close"), zalrarelEvent.GetLocalizedString("livevoting.desc-session-close"), "live_vote_lock.png"));
                        footer.IsVisible = false;
                        titleLayout.IsVisible = false;
                        descriptionLayout.IsVisible = false;

                        if (textEntryField != null)
                        {
                            textEntryField.Unfocus();
                            await textEntryField.HideSoftInputAsync(CancellationToken.None);
                        }

                        return;
                    }

                    // A push without results leaves the previous _lve in place.
                    if (r?.results != null)
                    {
                        _lve = r;
                    }

                    // The empty body means that when results are visible and ResultsUpdate takes
                    // over the view, the other branches are skipped.
                    if (e.resultsVisible && _lve != null && ResultsUpdate(_lve))
                    {
                    }
                    else if (!e.votingEnabled)
                    {
                        currentState = EnrichmentScreenState.Waiting;
                        AnswerLayout.Children.Add(GetInbetweenScreen(
                            zalrarelEvent.GetLocalizedString("livevoting.title-vote-close"), 
                            zalrarelEvent.GetLocalizedString("livevoting.desc-vote-close"), 
                            "live_vote_horses.png"));
                        footer.IsVisible = false;
                        titleLayout.IsVisible = false;
                        descriptionLayout.IsVisible = false;
                        textEntryField?.Unfocus();

                        if (Device.RuntimePlatform == "Android")
                        {
                            DependencyService.Get<IKeyboardNotificationService>()?.HideKeyboard();
                        }
                    }
                    else if (!e.HasNoAnswers)
                    {
                        currentState = EnrichmentScreenState.Thanks;
                        CallbackSendAnswer("success");
                    }
                    else
                    {
                        // The title and description are put back at index 1 when they are not in
                        // the page.
                        if (!contentViewPage.Children.Contains(titleLayout))
                        {
                            PutBackTitleAndDescription(1);
                            AnswerLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1);
                            AnswerLayout.Spacing = 5;
                        }

                        UpdateLayout(e, false);

                        // Example: on the first input screen _first is true, so the answer is
                        // fetched. A later push with the same question id and unchanged
                        // votingEnabled fetches nothing. A push where votingEnabled goes from
                        // false to true makes beforeStatus true and fetches again.
                        if (_first || beforeQuestionId != e?.question?.id || beforeStatus)
                        {
                            (_clientWebSocket)?.GetAnswer(e.question.id);
                        }

                        _first = false;
                    }
                });
            },
            OnResultsUpdate = r => { ResultsUpdate(r); },
            OnAnswerUpdate = a =>
            {
                // Null or whitespace answers are ignored.
                if (!string.IsNullOrWhiteSpace(a) == false) return;
                if (_livevoting?.Current != null)
                {
                    // The pushed answer replaces the whole answer list with a single entry.
                    _livevoting.Current.answer = [a];
                    if (_livevoting.Current.resultsVisible && ResultsUpdate(_lve))
                    {
                        return;
                    }

                    // Clearing the flag makes CallbackSendAnswer show the vote-given screen
                    // instead of results.
                    _livevoting.Current.resultsVisible = false;
                }

                CallbackSendAnswer("success");
            },
            OnSettingsUpdate = s => { _settings = s; }
        };

        // The IsOpen path resolves against the socket client set as BindingContext below: true
        // shows the first glyph in green, false the second in red.
        statusLabel.SetBinding(Label.TextProperty, "IsOpen", BindingMode.Default,
            new CustomConverter<bool, string>(arg => arg ? "\uF0C2" : "\uF127"));

        statusLabel.SetBinding(Label.TextColorProperty, "IsOpen", BindingMode.Default,
            new CustomConverter<bool, Color>(arg => arg ? Colors.Green : Colors.Red));
        statusLabel.BindingContext = _clientWebSocket;
    }

    /// <summary>
    /// Returns false, leaving the view untouched, in three cases: no current screen, radio-button
    /// input with more answers allowed, or voting open with no answer given. Otherwise it queues
    /// the redraw and returns true at once, and the queued block draws only when lve marks results
    /// visible. Callers use the result to decide whether to build another view.
    /// </summary>
    protected bool ResultsUpdate(LiveVotingEnrichmentResult lve)
    {
        if (_livevoting?.Current == null)
        {
            return false;
        }

        if (currentState == EnrichmentScreenState.RadioButtons &&
            (_livevoting?.Current?.MoreAnswersAllowed ?? false))
        {
            return false;
        }

        if ((_livevoting?.Current?.HasNoAnswers ?? false) && (_livevoting?.Current?.votingEnabled ?? false))
        {
            return false;
        }

        // Called from socket callbacks, so all view work is moved to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            textEntryField?.Unfocus();
            if (Device.RuntimePlatform == "Android")
            {
                DependencyService.Get<IKeyboardNotificationService>()?.HideKeyboard();
            }
            // Title and description are refreshed from the current question before any results are
            // drawn.
            var currentQuestion = _livevoting?.Current?.question;
            if (currentQuestion != null)
            {
                pageTitle.Text = currentQuestion.text;
                descriptionLabel.Text = currentQuestion.description;
            }

            // Results are drawn when lve marks them visible and either carries results or voting
            // has closed.
            if (lve?.resultsVisible == true &&
                (lve?.results != null || _livevoting?.Current?.votingEnabled == false))
            {
                currentState = EnrichmentScreenState.Results;
                titleLayout.IsVisible = true;
                descriptionLayout.IsVisible = true;
                if (!contentViewPage.Children.Contains(titleLayout))
                {
                    PutBackTitleAndDescription(1);
                    AnswerLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1);
                    AnswerLayout.Spacing = 5;
                }

                // Current is updated from lve before the graph below reads Current.results.
                _livevoting?.Current?.Update(lve);
                _lve = lve;

                AnswerLayout.Children.Clear();
                if (currentQuestion?.answer_type == "text")
                {
                    if (lve?.results != null)
                    {
                        if (currentQuestion.allow_multiple_text_answers)
                        {
                            // With multiple text answers allowed, this button reopens the input;
                            // its visibility is bound to Current.votingEnabled, so it follows the
                            // voting state.
                            ActionButton actionButton = new(zalrarelEvent)
                            {
                                Text = zalrarelEvent.GetLocalizedString("button.vote.another-answer"),
                                Command = new DebounceCommand(() =>
                                {
                                    UpdateLayout(_livevoting.Current, true);
                                })
                            };
                            actionButton.SetBinding(IsVisibleProperty, "votingEnabled");
                            actionButton.BindingContext = _livevoting?.Current;
                            AnswerLayout.Children.Add(actionButton);
                        }
                        
                        // Each text result becomes a label. Favorites get a BorderContentView with
                        // a 2-wide colored border; others get a Frame with the grey border.
                        foreach (var voting in lve.results)
                        {
                            var borderColor = Microsoft.Maui.Graphics.Color.FromRgb((byte)200, (byte)200, (byte)200);
                            if (voting.favorite)
                            {
                                Microsoft.Maui.Graphics.Color borderColorZalrarel = null;
                                try
                                {
                                    // Example: a blank or null footer gives SecondaryColor. A
                                    // footer FromHex cannot parse throws, and the catch also falls
                                    // back to SecondaryColor. If that is null, the grey
                                    // 200,200,200 stays.
                                    borderColorZalrarel = string.IsNullOrWhiteSpace(_settings?.footer)
                                        ? zalrarelEvent?.SecondaryColor
                                        : Microsoft.Maui.Graphics.Color.FromHex(_settings?.footer);
                                }
                                catch
                                {
                                    borderColorZalrarel = zalrarelEvent?.SecondaryColor;
                                }

                                if (borderColorZalrarel != null)
                                {
                                    borderColor = borderColorZalrarel;
                                }
                            }

                            if (voting.favorite)
                            {
                                AnswerLayout.Children.Add(
                                    new BorderContentView
                                    {
                                        CornerRadius = 10f,
                                        Padding = new Thickness(10, 5, 10, 5),
                                        Margin = 0,
                                        BorderWidth = 2f,
                                        BorderColor = borderColor,
                                        FillColor = Microsoft.Maui.Graphics.Color.FromArgb("ffffff"),
                                        Content = new Label
                                        {
                                            Text = voting.value
                                        }
                                    });
                            }
                            else
                            {
                                AnswerLayout.Children.Add(
                                    new Frame
                                    {
                                        CornerRadius = 10f,
                                        Padding = new Thickness(10, 5, 10, 5),
                                        HasShadow = false,
                                        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("ffffff"),
                                        BorderColor = borderColor,
                                        Content = new Label
                                        {
                                            Text = voting.value
                                        }
                                    });
                            }
                        }
                    }
                }
                else
                {
                    // Non-text answers are shown as a bar chart of Current.results.
                    if (_livevoting?.Current != null)
                    {
                        var viewModel = new PollResultsViewModel(
                            "bar",
                            _livevoting.Current.results,
                            currentQuestion,
                            zalrarelEvent);

                        AnswerLayout.Children.Add(new PollGraphView(viewModel));
                    }
                }

                footer.IsVisible = false;
            }
        });

        return true;
    }

    public override Task<bool> AfterPop()
    {
        // The socket client is disposed when the page is popped, before the base handling runs.
        _clientWebSocket.Dispose();
        return base.AfterPop();
    }

    protected override Task SaveAnswers()
    {
        if (_livevoting?.Current == null)
        {
            return Task.CompletedTask;
        }

        var newAnswer = new List<string>();
        // Options questions take the values of checked checkboxes. Numeric, phone and email take
        // the restricted field. Anything else takes the text field. If no source has input, the
        // list stays empty.
        if (_livevoting?.Current?.question?.answer_type == "options" && checkboxes != null)
        {
            foreach (var checkbox in checkboxes.Where(checkBox => checkBox.getStatus()))
            {
                newAnswer.Add((string)checkbox.Value);
            }
        }
        else if (("numeric" == _livevoting?.Current?.question?.answer_type ||
                  "phone" == _livevoting?.Current?.question?.answer_type ||
                  "email" == _livevoting?.Current?.question?.answer_type) &&
                 !String.IsNullOrWhiteSpace(restrictedEntryField?.Text))
        {
            newAnswer.Add(restrictedEntryField!.Text);
        }
        else if (!String.IsNullOrWhiteSpace(textEntryField?.Text))
        {
            newAnswer.Add(textEntryField!.Text);
        }

        // The list replaces Current.answer even when empty, which is what the required check below
        // tests through HasNoAnswers.
        _livevoting.Current.answer = newAnswer;

        // A required question with no answer shows an alert, stops the busy indicator and returns
        // without sending.
        if (_livevoting.Current.question.required && _livevoting.Current.HasNoAnswers)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.input-error"),
                    zalrarelEvent.GetLocalizedString("label.required.question"),
                    zalrarelEvent.GetLocalizedString("label.ok"));
            });

            indicator.IsRunning = false;
            indicator.IsVisible = false;
            return Task.CompletedTask;
        }

        // The reply goes to CallbackSendAnswer. The returned Task.Delay(1) completes without
        // waiting for that reply.
        _clientWebSocket.SendAnswer(_livevoting.Current, CallbackSendAnswer);
        return Task.Delay(1);
    }

    /// <summary>
    /// Any message containing "success" counts as success; anything else is shown verbatim as the
    /// error text. The socket callbacks also call this directly with "success".
    /// </summary>
    protected void CallbackSendAnswer(string m)
    {
        if (m.Contains("success"))
        {
            currentState = EnrichmentScreenState.Waiting;
            // Stored visible results are redrawn. Otherwise the vote-given screen replaces the
            // input and the keyboard is dismissed.
            if (_livevoting.Current.resultsVisible && _lve != null)
            {
                ResultsUpdate(_lve);
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AnswerLayout.Children.Clear();
                    AnswerLayout.Children.Add(GetInbetweenScreen(
                        zalrarelEvent.GetLocalizedString("livevoting.title-vote-given"),
                        zalrarelEvent.GetLocalizedString("livevoting.desc-vote-given"),
                        "live_vote_given.png"));
                    footer.IsVisible = false;
                    titleLayout.IsVisible = false;
                    descriptionLayout.IsVisible = false;
                    textEntryField?.Unfocus();
                    if (Device.RuntimePlatform == "Android")
                    {
                        DependencyService.Get<IKeyboardNotificationService>()?.HideKeyboard();
                    }
                });
            }
        }
        else
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), m,
                    zalrarelEvent.GetLocalizedString("label.ok"));
            });
        }
    }

    /// <summary>
    /// Skipping a live voting question does nothing.
    /// </summary>
    protected override Task SkipQuestion()
    {
        return Task.CompletedTask;
    }
}
