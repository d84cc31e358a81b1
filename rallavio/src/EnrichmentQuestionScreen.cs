using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;


#if ANDROID
using Control = Microsoft.Maui.Controls.View;
using static Google.Android.Material.Slider.Slider;
#endif
#if IOS
using Control = UIKit.UIView;
#endif

using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Views;
using System.Linq;
using rallavio.Util;
using System.Net;
using System.Runtime;
using rallavio.ViewModels;
using rallavio.Views.Components;

namespace rallavio
{
    public class EnrichmentQuestionScreen : BaseEnrichmentQuestionScreen
    {
        
        protected IList<Enrichment> AllEnrichments;
        protected Enrichment Enrichment;
        protected ResultsListScreen resultsListScreen;
        protected EnrichmentCategory category;

        public EnrichmentQuestionScreen(Event ev, IList<Enrichment> all, Enrichment enrichment, bool alreadyVoted = false) : base(ev, ev.EnrichmentCategoryLabel(enrichment.question.Category), true)
        {
            this.AllEnrichments = all;
            this.Enrichment = enrichment;
            this.category = ev.GetEnrichmentCategoryOrDefault(enrichment.question.Category);
            this.NumberOfQuestions = all.Count;
            this.IndexQuestions = enrichment.question.index;

            int index = 1;
            foreach (var a in all)
            {
                a.question.index = index.ToString();
                index++;
            }

            this.pageTitle.Text = this.Enrichment.question.text;
            this.goButton.Text = _save_text(enrichment);
            UpdateLayout(this.Enrichment);

            if (alreadyVoted)
            {
                // vote is already done
                AllResults(AllEnrichments.Where(c => c.results != null));
            }
        }

        protected override async Task SkipQuestion()
        {
            await this.GoToNextEnrichment();
        }

        protected override async Task SaveAnswers()
        {
            EvnezaService nas = AppSessionUtil.getEvnezaService();
            this.indicator.IsRunning = true;
            this.indicator.IsVisible = true;

            List<string> answers = new List<string>();

            if (this.Enrichment.question.answer_type == "rating")
            {
                if(this.rateView.Rating.HasValue)
                {
                    answers.Add(this.rateView.Rating.ToString());
                }
            }
            else if (this.Enrichment.question.answer_type == "numeric" ||
                     this.Enrichment.question.answer_type == "phone"||
                     this.Enrichment.question.answer_type == "email")
            {
                answers.Add(this.restrictedEntryField.Text.Trim());
            }
            else if (this.Enrichment.question.answer_type == "options")
            {
                foreach (var checkbox in this.checkboxes)
                {
                    if (checkbox.getStatus())
                    {
                        answers.Add((string)checkbox.Value);
                    }
                }
            }
            else
            {
                answers.Add(this.textEntryField.Text.Trim());
            }

            this.Enrichment.answer = answers;

            if(this.Enrichment.question.required && this.Enrichment.HasNoAnswers)
            {
                await this.DisplayAlert(this.zalrarelEvent.GetLocalizedString("label.input-error"),
                    this.zalrarelEvent.GetLocalizedString("label.required.question"),
                    this.zalrarelEvent.GetLocalizedString("label.ok")
                );

                this.indicator.IsRunning = false;
                this.indicator.IsVisible = false;
                return;
            }

            this.CapturedNormalException = null;
            this.CapturedWebException = null;

            try
            {
                var response = await nas.SaveEnrichment(this.zalrarelEvent.id, this.Enrichment);

                this.indicator.IsRunning = false;
                this.indicator.IsVisible = false;

                if ((response.Answered ?? false) && response.Response != null)
                {
                    if (response.Response.results != null)
                    {
                        GoToResultBetweenQuestions(response.Response.results);
                    }
                    else
                    {
                        await this.GoToNextEnrichment();
                    }
                }
                else
                {
                    await this.DisplayAlert(this.zalrarelEvent.GetLocalizedString("label.error"),
                        this.zalrarelEvent.GetLocalizedString("message.networkerror"),
                        this.zalrarelEvent.GetLocalizedString("label.ok")
                    );
                }
            }
            catch (WebException portalException)
            {
                this.indicator.IsRunning = false;
                this.indicator.IsVisible = false;

                this.CapturedWebException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(portalException);
            }
            catch (Exception ex)
            {
                this.indicator.IsRunning = false;
                this.indicator.IsVisible = false;
                this.CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
            }

            await this.ProcessException(replaceLoginPage: true);
        }

        private async Task GoToNextEnrichment()
        {
            var next = this.NextEnrichment();
            if (next != null)
            {
                this.Enrichment = next;
                this.UpdateLayout(next);
            }
            else 
            {
                EnrichmentCategory category = this.zalrarelEvent.GetEnrichmentCategoryOrDefault(this.Enrichment.question.Category);

                if (!string.IsNullOrWhiteSpace(category.Confirmation_text) || category.Category == EnrichmentCategory.VOTE || category.Category == EnrichmentCategory.QUESTIONAIRE)
                {

                    IList<Enrichment> allEnrichments = null;
                    try
                    {
                        var list = await AppSessionUtil.getEvnezaService().GetEventEnrichmentsAsync(this.zalrarelEvent.id);

                        allEnrichments = list
                            .Where(c => c.question != null && c.results != null)
                            .ToList();
                    }
                    catch (Exception exc)
                    {
                        App.ErrorTracker.LogException(exc, "EnrichmentQuestionScreen::GoToNextEnrichment");
                    }

                    int index = 1;
                    var all = allEnrichments ?? new List<Enrichment>();
                    foreach (var a in all)
                    {
                        a.question.index = index.ToString();
                        index++;
                    }

                    FinishVotePage(all);
                }
                else
                {
                    await GoBackToEventAsync();
                }
            }
        }

        private async Task GoBackToEventAsync()
        {
            int count = Navigation.NavigationStack.Count;
            // show event home
            Page page = Navigation.NavigationStack[count - 2];
            if(page is EnrichmentScreen)
            {
                await App.PopAsync();
            }
            else if (page is EventHome ev && ev.zalrarelEvent.id == this.zalrarelEvent.id)
            {
                await App.PopAsync();
            }
            else
            {
                await App.ReplaceAsync(new EventHome(this.zalrarelEvent));
            }
        }

        private Enrichment NextEnrichment()
        {
            int index = -1;
            foreach(var e in this.AllEnrichments)
            {
                index++;
                if(e.question.text == this.Enrichment.question.text 
                    && e.question.question_key == this.Enrichment.question.question_key)
                {
                    break;
                }
            }

            index++;
            for(; index < this.AllEnrichments.Count; index++)
            {
                var next = this.AllEnrichments[index];
                if(next.HasNoAnswers || next.CanEdit)
                {
                    return next;
                }
            }

            return null;
        }

        private void GoToResultBetweenQuestions(EnrichmentResult result)
        {
            this.headerImage.IsVisible = false;
            this.pageTitle.Text = this.Enrichment.question.text;
            this.descriptionLabel.Text = this.Enrichment.question.description;
            this._questionNumber.Text = this.Enrichment.question.index + "/" + NumberOfQuestions + "";
            this.descriptionLayout.IsVisible = (!string.IsNullOrWhiteSpace(this.descriptionLabel.Text) || !string.IsNullOrWhiteSpace(this.sessionLabel.Text));
            this.AnswerLayout.Children.Clear();

            this.AnswerLayout.BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;

            this.goButton.Text = this.zalrarelEvent.GetLocalizedString("button.poll.next");
            this.skipButton.Text = this.zalrarelEvent.GetLocalizedString("button.poll.previous");

            this.goButton.Command = new DebounceCommand(async () =>
            {
                await GoToNextEnrichment();
            });
            skipButton.IsVisible = false;

            PollResultsViewModel model = new PollResultsViewModel("bar", result, this.Enrichment.question, this.zalrarelEvent);
            this.AnswerLayout.Children.Add(new PollGraphView(model));
        }

        private void AllResults(IEnumerable<Enrichment> list)
        {
            int index = 1;

            var all = list as IList<Enrichment> ?? list.ToList();

            foreach (var a in all)
            {
                a.question.index = index.ToString();
                index++;
            }
            this.AnswerLayout.Children.Clear();
            this.headerImage.IsVisible = false;
            this.titleLayout.IsVisible = false;
            this.descriptionLabel.IsVisible = false;
            this.descriptionLayout.IsVisible = false;

            this.goButton.IsVisible = false;
            this.skipButton.IsVisible = false;
            this._questionNumber.IsVisible = false;

            var enrichments = list as IList<Enrichment> ?? all.ToList();
            this.resultsListScreen = new ResultsListScreen(enrichments)
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            this.AnswerLayout.Children.Add(this.resultsListScreen);
            NumberOfQuestions = enrichments.Count;

            this.resultsListScreen.ResultsListView.ItemSelected += async (o, args) =>
            {
                await this.ResultsListViewOnItemSelectedAsync(o, args);
            };


        }

        private async Task ResultsListViewOnItemSelectedAsync(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            var observableCollection = this.resultsListScreen.ResultsListView.ItemsSource as ObservableCollection<Enrichment>;
            if (observableCollection != null)
            {
                var index = observableCollection.IndexOf(e.SelectedItem as Enrichment); 
                await NavigateListAsync(index, observableCollection.ToList());
            }
            this.resultsListScreen.ResultsListView.SelectedItem = null;
        }

        private async Task NavigateListAsync(int index, List<Enrichment> list)
        {
            if (index + 1 > list.Count)
            {
                await GoBackToEventAsync();
                return;
            }


            this.headerImage.IsVisible = false;
            this.pageTitle.Text = list[index].question.text;
            this.descriptionLabel.Text = list[index].question.description;
            this._questionNumber.Text = (index + 1) + "/" + NumberOfQuestions + "";
            this._questionNumber.IsVisible = true;
            this.descriptionLayout.IsVisible = true;
            this.titleLayout.IsVisible = true;
            this.descriptionLabel.IsVisible = true;
            this.AnswerLayout.Children.Clear();
            this.AnswerLayout.BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;

            this.goButton.Text = this.zalrarelEvent.GetLocalizedString("button.poll.next");
            this.skipButton.Text = this.zalrarelEvent.GetLocalizedString("button.poll.previous");
            this.goButton.Command = new DebounceCommand(async () =>
            {
                await NavigateListAsync(index + 1, list);
            });

            this.skipButton.IsVisible = index != 0;
            this.goButton.IsVisible = true;

            this.skipButton.Command = new DebounceCommand(async () =>
            {
                await NavigateListAsync(index - 1, list);
            });

            PollResultsViewModel model = new PollResultsViewModel("bar", list[index].results, list[index].question, this.zalrarelEvent);
            this.AnswerLayout.Children.Add(new PollGraphView(model));
        }

        private void FinishVotePage(IEnumerable<Enrichment> list)
        {
            if (!string.IsNullOrWhiteSpace(this.category.Image_URL))
            {
                this.headerImage = HeaderUtil.setHeaderImageFromUri(this.category.Image_URL);
                this.contentViewPage.Children.RemoveAt(0);
                this.contentViewPage.Children.Insert(0, this.headerImage);
            }
            else
            {
                headerImage.IsVisible = false;
            }
            this.descriptionLayout.IsVisible = false;
            this.titleLayout.IsVisible = false;
            this.goButton.IsVisible = false;
            this._questionNumber.IsVisible = false;
            this.skipButton.IsVisible = false;

            this.AnswerLayout.Children.Clear();
            this.AnswerLayout.BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;
            var category = this.zalrarelEvent.GetEnrichmentCategoryOrDefault(this.Enrichment.question.Category);
            var confirmation_text = category.Confirmation_text;
            if (string.IsNullOrEmpty(confirmation_text))
            {
                confirmation_text = this.zalrarelEvent.GetLocalizedString("label.text.finished.vote");
            }

            Grid grid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection()
                {
                    new RowDefinition{Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 40,
                ColumnDefinitions = new ColumnDefinitionCollection()
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            Label lbl1 = new UnderLineLabel(  this.zalrarelEvent.GetLocalizedString("label.title.finished.vote"), 23, Colors.Black)
            {
                FontAttributes = FontAttributes.Bold, Opacity = .9, VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 60, 0, 0), HorizontalOptions = LayoutOptions.Center
            };
            grid.Add(lbl1, 0, 0);

            var enrichments = list as IList<Enrichment> ?? list.ToList();
            if (enrichments.Any() && category.Category != EnrichmentCategory.QUESTIONAIRE)
            {
                Label lbl2 = new Label
                {
                    Text = confirmation_text,
                    TextColor = Colors.Black,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Opacity = .7,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.Center,
                };

                Button resultBtn = new Button()
                {
                    Text = this.zalrarelEvent.GetLocalizedString("button.view.results"),
                    TextColor = Colors.White,
                    Margin = new Thickness(20, 0, 20, 0),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Command = new DebounceCommand(() =>
                    {
                        this.AllResults(enrichments);
                    }),
                    BackgroundColor = primaryColor
                };

                grid.Add(lbl2, 0, 1);
                grid.Add(resultBtn, 0, 2);
            }
            else
            {
                var confirmation_text2 = category.Confirmation_text;
                if (string.IsNullOrEmpty(confirmation_text2))
                {
                    confirmation_text2 = this.zalrarelEvent.GetLocalizedString("label.text.finished.vote.hidden-results");
                }

                Label lbl2 = new Label()
                {
                    Text = confirmation_text2,
                    TextColor = Colors.Black,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Opacity = .7,
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.Center,
                };

                Button continueBtn = new Button()
                {
                    Text = this.zalrarelEvent.GetLocalizedString("label.continue"),
                    TextColor = Colors.White,
                    Margin = new Thickness(20, 0, 20, 0),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Command = new DebounceCommand(async () =>
                    {
                        await GoBackToEventAsync();
                    }),
                    BackgroundColor = primaryColor
                };
                grid.Add(lbl2, 0, 1);
                grid.Add(continueBtn, 0, 2);

            }

            this.AnswerLayout.Children.Add(grid);        
        }
    }
}
