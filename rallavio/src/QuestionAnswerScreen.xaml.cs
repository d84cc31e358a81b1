/*
 * Shows one question with its answers and, below them, a reply button and a group-invite button,
 * loading the answers only after the page has been pushed. The constructor builds a static layout
 * with a spinner. AfterPush calls GetAnswersForQuestionsAsync, which fetches the answers and
 * replaces any whose attachment link has expired with a freshly fetched copy. GetPageContentAsync
 * then builds the answer list, hides the spinner, and wires pull-to-refresh and the refresh button
 * to RefreshListView. _messageDataList is shared by the list, the invite visibility rule and the
 * invite command, and stays null until the first load reaches GetPageContentAsync, so until then
 * the invite button stays hidden.
 */
using FFImageLoading;
using Microsoft.Maui.Controls;
using rallavio.Util;
using rallavio.Views;
using System.Net;
using ZXing.Net.Maui.Controls;
using Sentry;
using Microsoft.Maui.Layouts;
using Mopups.Interfaces;

namespace rallavio {
    public class QuestionAnswerScreen : ZALRARELContentPage { 
        readonly ActivityIndicator _indicator;
		readonly AskedQuestion _askedQuestion;
		readonly EvnezaService _app;
		readonly StackLayout _answerWrapperLayout;
		QuestionAnswerList _answerListView;
		/// <summary>
		/// Answers currently shown. It is rebuilt on every load and refresh, and null before the
		/// first load succeeds.
		/// </summary>
		List<BindableBase> _messageDataList;
		readonly Event zalrarelEvent;
		readonly Color _primaryColor;
		readonly ScrollView _questionLayoutWrapper;
		readonly StackLayout _questionLayout;
		/// <summary>
		/// Assigned in CreatePostReplyButton, which the constructor calls, so it exists before
		/// SetGroupInviteVisibility first runs.
		/// </summary>
		Button groupInviteButton;

		public QuestionAnswerScreen (AskedQuestion askedQuestion, Event zalrarelEvent)
		{
			_app = AppSessionUtil.getEvnezaService ();
			_askedQuestion = askedQuestion;
			BindingContext = _askedQuestion;
			this.zalrarelEvent = zalrarelEvent;
            _indicator = new ActivityIndicator {
				HorizontalOptions = LayoutOptions.Center,
                IsRunning = true,
                IsVisible = true,
                IsEnabled = true
			};
			_primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
			NavigationPage.SetHasNavigationBar (this, false);
			StackLayout navigationLayout = new NavigationUtil ().Navigate (true, _primaryColor, zalrarelEvent.GetLocalizedString("label.questions"), null, null, null, null);
			_questionLayout = new StackLayout { 
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR
			};
			_questionLayoutWrapper = new ScrollView { 
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				Orientation = ScrollOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Content = _questionLayout
			};
			_answerWrapperLayout = new StackLayout { 
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			_answerListView = new QuestionAnswerList {
				SeparatorColor = Configuration.PAGE_BACKGROUND_COLOR,
				PrimaryColor = _primaryColor,
				VerticalOptions = LayoutOptions.FillAndExpand,
			};

			// The answer list is added later into _answerWrapperLayout, so it sits between the
			// retry controls and the bottom button row.
			ParentStackLayout layout = new ParentStackLayout {
				Padding = new Thickness (0, (double)AppUtil.TopPaddingMainContent, 0, 0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 0,
				Children = {
					navigationLayout,
					new BoxView{HeightRequest = AppUtil.SPACE_UNIT / 2},
					_indicator,
					RetriveLabel,
					RefreshButton,
					_answerWrapperLayout,
					CreatePostReplyButton(),
				}
			};

			Content = layout;
		}

        /// <summary>
        /// Answers load here rather than in the constructor so the page appears with its spinner
        /// first; the method returns true even when loading failed and the page was popped.
        /// </summary>
        public override async Task<bool> AfterPush()
        {
            await GetAnswersForQuestionsAsync();
            _questionLayoutWrapper.IsClippedToBounds = true;
            return true;
        }
        
        /// <summary>
        /// After refetching, the binding context is reset to the same mutated question so its
        /// bindings re-read it, and EventQuestionScreen is marked for refresh.
        /// </summary>
        public override async Task OnRefresh() {
            await RefreshListView();
            this.BindingContext = null;
            this.BindingContext = _askedQuestion;
            MarkToBeRefreshed<EventQuestionScreen>();
        }

        async Task GetAnswersForQuestionsAsync () {
			try {
				AskedQuestionAnswers questionAnswers = await _app.GetAnswerAsync (_askedQuestion.id);
				// The count is taken from the returned list rather than from a separate total, so
				// it matches what the list shows.
				_askedQuestion.answers.count = questionAnswers.result.Count;
				_askedQuestion.answers.mine = questionAnswers.my_answer_count;
				_askedQuestion.answers.data = questionAnswers.result;
                SetGroupInviteVisibility();
                // Setting the context to null and back forces bindings to re-evaluate, because
                // _askedQuestion was changed in place rather than replaced.
                BindingContext = null;
                BindingContext = _askedQuestion;

                List<AnswerData> tmp = new List<AnswerData>();
                foreach (AnswerData answer in questionAnswers.result)
                {
                    // Answers expiring now or earlier are refetched one by one, in order, and if
                    // the refetch returns null the stale answer is kept. Example: A expired
                    // yesterday and B expires tomorrow, so tmp becomes [fresh A, B].
                    if (answer.attachment_expires <= DateTime.Now)
                    {
                        // Retrieve the answer again to get a new link for the expired attachment.
                        AnswerData a = await _app.GetAnswerById(_askedQuestion.id, answer.id) ?? answer;
                        tmp.Add(a);
                    } else
                    {
                        tmp.Add(answer);    
                    }
                }
                questionAnswers.result = tmp;
                await GetPageContentAsync(questionAnswers);
			} catch (Exception ex) {
				await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"), zalrarelEvent.GetLocalizedString("label.ok"));
				await App.PopAsync (false);
				Dictionary<string, string> eventData = new Dictionary<string, string>{	{ "where", GetType().Name }	};
				App.ErrorTracker.LogException (ex, true, eventData);
			}
		}
        /// <summary>
        /// Builds the bottom row: the invite button sits in an auto-width column and the reply
        /// button in a star column that takes the remaining width. The reply button is hidden when
        /// QAEnabled is false.
        /// </summary>
        View CreatePostReplyButton () {
			ZALRARELButton postReplyButton = new ZALRARELButton { 
				CornerRadius = 5,
                Text = zalrarelEvent.GetLocalizedString("label.post.reply"),
                BackgroundColor = zalrarelEvent.PrimaryColor,
                BorderColor = zalrarelEvent.PrimaryColor,
                TextColor = Colors.White,
                StyleId = ButtonUtil.TAP_COMMENT,
				Margin = new Thickness(8),
			};

			postReplyButton.Command = new DebounceCommand(async () => {
                await App.PushAsync(new AddOrEditAnswerScreen(zalrarelEvent, _askedQuestion), true);
			});

			groupInviteButton = new ZALRARELButton
			{
				CornerRadius = 5,
				Text = zalrarelEvent.GetLocalizedString("button.group_invite"),
				TextColor = AppUtil.COLOR_TEXT,
				BackgroundColor = Colors.White,
				BorderColor = zalrarelEvent.PrimaryColor,
				Margin = new Thickness(8),
				IsVisible = false
			};
			// Collects the distinct answerers other than the current user, plus the asker, for
			// CreateInviteScreen. Example: answers by users 5, 5 and 7, with the current user 7
			// and the asker 9, give the participants [5, 9].
			groupInviteButton.Command = new DebounceCommand(async () => {
                List<EventParticipant> participants = new List<EventParticipant>();
                List<int> participantIds = new List<int>();
                if (_messageDataList != null)
                {
                    foreach (var item in _messageDataList)
                    {
                        // The list compares answerer.Id, so it is overwritten from answerer_id
                        // first; an answer without an answerer or answerer_id is skipped.
                        if (item is not AnswerData ans || ans.answerer == null || !ans.answerer_id.HasValue)
                        {
                            continue;
                        }
                        // Take the answerer's id from answerer_id.
                        ans.answerer.Id = ans.answerer_id.Value;
                        if (item is AnswerData answer && !participantIds.Contains(answer.answerer.Id) && answer.answerer.Id != _app.CurrentUser.Id)
                        {
                            participants.Add(new EventParticipant(answer.answerer));
                            participantIds.Add(answer.answerer_id.Value);
                        }
                    }
                }
                // The asker is added only when the question has an asker id.
                if (_askedQuestion.asker_id.HasValue && !participantIds.Contains(_askedQuestion.asker_id.Value) && _askedQuestion.asker_id.Value != _app.CurrentUser.Id)
                {
                    participants.Add(new EventParticipant(_askedQuestion.asker));
                    participantIds.Add(_askedQuestion.asker_id.Value);
                }

                await App.Navigation.PushAsync(
					new CreateInviteScreen(participants, zalrarelEvent, _askedQuestion)
					);
			});
			Grid grid = new Grid
			{
				Padding = 0,
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Star },
				}
			};
			grid.Add(groupInviteButton, 0, 0);
			grid.Add(postReplyButton, 1, 0);
			postReplyButton.IsVisible = zalrarelEvent.QAEnabled;
			return grid; 
		}

		/// <summary>
		/// Runs once per successful load and always returns true. The list view instance is
		/// replaced with the one GetAllQuestionAnswerListView returns.
		/// </summary>
		async Task<bool> GetPageContentAsync (AskedQuestionAnswers questionAnswers) {
			_messageDataList = new List<BindableBase>();
			_messageDataList.AddRange(questionAnswers.result);
			_answerListView = _answerListView.GetAllQuestionAnswerListView (_messageDataList, _askedQuestion, zalrarelEvent);
			_answerWrapperLayout.Children.Add (_answerListView);

			_indicator.IsRunning = false;
			_indicator.IsVisible = false;

            _answerListView.IsPullToRefreshEnabled = true;
            // RefreshListView catches its own exceptions, so IsRefreshing is always cleared
            // afterwards.
            _answerListView.RefreshCommand = new Command(async () =>
            {
                await RefreshListView();
                _answerListView.IsRefreshing = false;
            });
			SetGroupInviteVisibility();
            // The refresh button reuses the pull-to-refresh path, setting IsRefreshing first so
            // the list shows its refresh indicator.
            RefreshButton.Clicked += (sender, e) =>
            {
                _answerListView.IsRefreshing = true;
                _answerListView.RefreshCommand.Execute(null);
            };
			App.MarkQuestionRead(zalrarelEvent.id, _askedQuestion.id);
			return true;
		}

        /// <summary>
        /// The button shows only when answers are loaded, meetings are not disabled and the user
        /// has joined. If the user is the asker, there must be more than one answer by others.
        /// Otherwise the user needs at least one own answer and at least one by someone else.
        /// Answers are counted, not people: an asker with two answers from the same user still sees
        /// the button.
        /// </summary>
        private void SetGroupInviteVisibility()
        {
            groupInviteButton.IsVisible = _messageDataList != null && 
				!zalrarelEvent.settings.disable_meetings && 
				zalrarelEvent.joined && 
				((_askedQuestion.asker_id == _app.CurrentUser.Id && _messageDataList.Count(x => x is AnswerData && ((AnswerData)x).answerer_id != _app.CurrentUser.Id) > 1) ||
				(_askedQuestion.asker_id != _app.CurrentUser.Id && _messageDataList.Count(x => x is AnswerData && ((AnswerData)x).answerer_id == _app.CurrentUser.Id) > 0 && _messageDataList.Count(x => x is AnswerData && ((AnswerData)x).answerer_id != _app.CurrentUser.Id) > 0));
		}

        async Task RefreshListView()
        {
            try
            {
                AskedQuestionAnswers questionAnswers = await _app.GetAnswerAsync(_askedQuestion.id, true);
                _askedQuestion.answers.count = questionAnswers.result.Count;
                _askedQuestion.answers.mine = questionAnswers.my_answer_count;
                _askedQuestion.answers.data = questionAnswers.result;
                _messageDataList = new List<BindableBase>();
                _messageDataList.AddRange(questionAnswers.result);
                // Refreshing swaps ItemsSource on the existing view instead of building a new list
                // view as the first load does.
                _answerListView.ItemsSource = _messageDataList;
                SetGroupInviteVisibility();
                _questionLayout.Children.Clear();
                // On success the retry label and button are hidden. A WebException shows them
                // without logging, and any other exception shows them and is logged.
                HideRefreshTab(false);
                BindingContext = null;
                BindingContext = _askedQuestion;
            }
            catch (WebException)
            {
                HideRefreshTab(true);
            }
            catch (Exception ex)
            {
                HideRefreshTab(true);
                Dictionary<String, string> eventData = new Dictionary<string, string>
                    {
                        { "where", this.GetType().Name }
                    };
                    App.ErrorTracker.LogException(ex, true, eventData);
            }
        }
        
        void HideRefreshTab(Boolean bHide)
        {
            RetriveLabel.IsVisible = bHide;
            RefreshButton.IsVisible = bHide;
        }
    }
}
