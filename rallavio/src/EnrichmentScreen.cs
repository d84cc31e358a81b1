/*
 * Shows one enrichment category of an event as a page. After the page appears it loads the event's
 * enrichments from the service and keeps only those whose question belongs to the chosen category.
 * It then rebuilds a list of tappable question rows. For vote categories, and for questionnaires
 * with nothing answered yet, the list is hidden: a start button leads to the first unanswered
 * question, or a notice/results panel takes its place once nothing is left to answer. The
 * constructor builds a fixed layout with the changing parts hidden, and UpdateLayout decides what
 * shows. The firstAppearance flag limits a one-time redirect for single-question categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using rallavio.Util;
using rallavio.Views;
using rallavio.Views.Components;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace rallavio;

/// <summary>
/// Page for one enrichment category; all question state lives in the Enrichments field, which is
/// reloaded in AfterAppearing and then narrowed in place by UpdateLayout.
/// </summary>
public class EnrichmentScreen : ZALRARELContentPage
{
    private Event zalrarelEvent;
    /// <summary>
    /// Fallback used when the event has no entry for the requested category number; the constructor
    /// replaces it otherwise.
    /// </summary>
    private EnrichmentCategory category = new EnrichmentCategory() { Category = 1 };
    /// <summary>
    /// Null until AfterAppearing loads it; after UpdateLayout it holds only entries whose question
    /// category matches category.Category.
    /// </summary>
    List<Enrichment> Enrichments;
    private Color primaryColor;
    private View startView;
    
    private StackLayout noQuestionsView;
    private Layout navigationLayout;
    private Layout introText;
    private StackLayout questionsStack;

    /// <summary>
    /// When false, UpdateLayout never jumps straight to the single unanswered question, so the
    /// category list stays on screen.
    /// </summary>
    private bool redirectToFirstUnanswered = true;
    /// <summary>
    /// Cleared at the end of the first UpdateLayout, so the auto-redirect runs at most once and
    /// pressing back cannot re-trigger it in a loop.
    /// </summary>
    private bool firstAppearance = true;

    public EnrichmentScreen(Event ev, int category = 1, bool redirectToFirstUnanswered = true)
    {
        this.zalrarelEvent = ev;
        this.redirectToFirstUnanswered = redirectToFirstUnanswered;
        if (ev.Enrichment_Categories.ContainsKey(category))
        {
            this.category = ev.Enrichment_Categories[category];
        }
        this.primaryColor = ev.PrimaryColor;
        NavigationPage.SetHasNavigationBar(this, false);
        this.navigationLayout = new NavigationUtil().Navigate(true, primaryColor, ev.EnrichmentCategoryLabel(category));
        
        EvnezaService service = AppSessionUtil.getEvnezaService();

        questionsStack = new StackLayout { BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR, VerticalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, AppUtil.SPACE_UNIT, 0, AppUtil.SPACE_UNIT), Spacing = 1 };

        this.introText = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
            Children =
            {
                new Label
                {
                    // Read once here, so the intro label shows the text of the category resolved
                    // above.
                    Text = this.category.Intro_text,
                    FontSize = AppUtil.HEADER_FONT_SIZE,
                    TextColor = AppUtil.COLOR_TEXT,
                }
            }
        };

        Layout headerImage = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand };
        // Without an image URL the placeholder stays in the tree but hidden, so the child order of
        // the scroll content never changes.
        if (!string.IsNullOrWhiteSpace(this.category.Image_URL))
        {
            headerImage = HeaderUtil.setHeaderImageFromUri(this.category.Image_URL);
        }
        else
        {
            headerImage.IsVisible = false;
        }
        
          var startButton = new ActionButton(zalrarelEvent)
        {
            Text = zalrarelEvent.GetLocalizedString("label.start")
        };
        startButton.Command = new DebounceCommand(async () =>
        {
            // Re-filters before searching so the chosen question and the list handed to the
            // question screen belong only to this category.
            Enrichments = Enrichments.FindAll(x => x.question.Category == this.category.Category);
            Enrichment next = null;
            foreach (var enrichment in Enrichments) {
                if (enrichment.HasNoAnswers && next == null) {
                    next = enrichment;
                    break;
                }
            }

            // Prevent previous page when navigating between questions
            if (next != null) {
                var page = new EnrichmentQuestionScreen(zalrarelEvent, Enrichments, next, false);
                
                if (this.category.Category == EnrichmentCategory.VOTE || this.category.Category == EnrichmentCategory.QUESTIONAIRE)
                {
                    await App.ReplaceAsync(page);
                }
                else
                {
                    await App.PushAsync(page);   
                }
            }
        });
        this.startView = new ContentView
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
            Content = startButton,
        };

        noQuestionsView = new StackLayout()
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
            Spacing = AppUtil.SPACE_UNIT,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
        };
        
        // Here category is the int constructor argument, not the field, so the profile header
        // shows only when the requested number equals PROFILE.
        var profileHeader = new PersonalHeader() { BackgroundColor = Colors.White, BindingContext = RootModel.Root.CurrentUser, IsVisible = category == EnrichmentCategory.PROFILE};
        // The start button sits outside the ScrollView, so it stays pinned below the scrolling
        // questions.
        this.Content = new ParentStackLayout() { Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0), Spacing = 0,
            Children = {
                navigationLayout,
                new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand, Content = new StackLayout()
                {
                    Spacing = 0,
                    Children =
                    {
                        headerImage,
                        profileHeader,
                        introText,
                        noQuestionsView,
                        questionsStack
                    }
                }},
                startView
            }
        };

        // These three stay hidden until UpdateLayout has the loaded data to decide which of them
        // apply.
        introText.IsVisible = false;
        noQuestionsView.IsVisible = false;
        startView.IsVisible = false;
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // UpdateLayout runs here only while firstAppearance is still true; once it has completed,
        // later appearances skip it, and with no data loaded any captured exceptions are cleared
        // instead.
        if (Enrichments != null && Enrichments.Count > 0) {
            if (firstAppearance) {
                await UpdateLayout();  
            }
        } else {
            CapturedNormalException = null;
            CapturedWebException = null;
        }
    }

    public override async Task<bool> AfterAppearing()
    {
        try
        { 
            // Fetches fresh data on every call, so answers saved on a question screen show up when
            // this runs again.
            Enrichments = await AppSessionUtil.getEvnezaService().GetEventEnrichmentsAsync(zalrarelEvent.id);
            await UpdateLayout();  
        }
        catch (WebException webEx)
        {
            // Capturing keeps the original stack trace, so whatever ProcessException does with it
            // still points at the failing call.
            CapturedWebException = ExceptionDispatchInfo.Capture(webEx);
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
        }

        // Reached both after success and after either catch has stored an exception.
        await ProcessException(true, true);
        return true;
    }

    private async Task<bool> UpdateLayout() {
        // Clears old rows first, because this method can run more than once and would otherwise
        // duplicate them.
        questionsStack.Children.Clear();
        noQuestionsView.IsVisible = false;
        introText.IsVisible = false;
        
        Enrichment firstUnanswered = null;
        Enrichments = Enrichments.FindAll( x => x.question.Category == category.Category );
        int numUnAnswered = 0;
        int numAnswered = 0;
        foreach (var enrichment in Enrichments)
        {
            // The first entry with no answers, in list order, becomes the target for the start
            // button and the redirect.
            if (enrichment.HasNoAnswers && firstUnanswered == null) {
                firstUnanswered = enrichment;
            }
            if (enrichment.HasNoAnswers)
            {
                numUnAnswered++;
            }
            else
            {
                numAnswered++;
            }
            // Answered entries pass their formatted answers as subtext, which switches the row
            // style in getButtonLayout; only editable entries get the arrow image.
            Grid labelView = getButtonLayout(enrichment.question.text, enrichment.Answers_Newline_Formatted(), enrichment.CanEdit ? "next.png" : null);
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Command = new DebounceCommand(async () =>
                {
                    // The lambda reads the Enrichments field when tapped and captures this
                    // iteration's enrichment, so each row opens its own question.
                    await this.Navigation.PushAsync(new EnrichmentQuestionScreen(zalrarelEvent, Enrichments, enrichment, false));
                }
            );
            labelView.GestureRecognizers.Add(tapGestureRecognizer);
            questionsStack.Children.Add(labelView);
        }

        startView.IsVisible = false;
        // The intro label shows only when the category has non-blank intro text.
        introText.IsVisible = !string.IsNullOrWhiteSpace(category.Intro_text);
        // Example: a VOTE category with 3 entries, 1 unanswered, shows the start button and hides
        // the list; with all 3 answered, numUnAnswered is 0 and the voted panel replaces it. A
        // QUESTIONAIRE with any answer skips this branch and keeps the list.
        if (category.Category == EnrichmentCategory.VOTE || (category.Category == EnrichmentCategory.QUESTIONAIRE && numAnswered == 0))
        {
            // We want to hide questions. Show start button.
            startView.IsVisible = firstUnanswered != null;
            questionsStack.IsVisible = false;
            // For a questionnaire this block is entered only when numAnswered is also 0, that is,
            // an empty category, which then shows the no-questions notice.
            if (numUnAnswered == 0) {
                // All answered, show results page
                if (numAnswered == 0 || category.Category == EnrichmentCategory.VOTE) {
                    noQuestionsView.Children.Clear();
                    noQuestionsView.Children.Add(GetAlreadyVotedPage(numAnswered));
                    noQuestionsView.IsVisible = true;
                    // Intro text is hidden because the notice panel carries its own title and
                    // text.
                    introText.IsVisible = false;
                }
            }

        }
        
        // Go to next unanswered question page if first APPEARANCE, and if there are no questions, and redirect was wanted.
        // Important that it only happens once, otherwise it may get stuck in a loop (when user presses back button).
        if(firstAppearance && string.IsNullOrWhiteSpace(category.Intro_text) && firstUnanswered != null && Enrichments.Count == 1 && redirectToFirstUnanswered) {
            // Needs every condition at once. Example: exactly one entry, unanswered, no intro
            // text, first run and redirect allowed; this page is then replaced by the question
            // screen.
            await App.ReplaceAsync(new EnrichmentQuestionScreen(zalrarelEvent, Enrichments, firstUnanswered, false), false);
        }

        firstAppearance = false;
        return true;
    }


    /// <summary>
    /// Builds one question row: a colored marker column, the question with optional answer subtext,
    /// and an optional right-side image.
    /// </summary>
    public Grid getButtonLayout(string labelText, string labelSubText, string rightImagePath) 
    {
        // Blank subtext means unanswered, so the question is drawn bold in the event's primary
        // color instead of the wide-button color.
        var labelView = new Label
        {
            Text = labelText,
            TextColor = string.IsNullOrWhiteSpace(labelSubText) ? zalrarelEvent.PrimaryColor : Configuration.WIDE_BUTTON_TEXT_COLOR,
            VerticalOptions = LayoutOptions.Center,
            MinimumHeightRequest = 20,
            FontAttributes = string.IsNullOrWhiteSpace(labelSubText) ? FontAttributes.Bold : FontAttributes.None,
            FontSize = AppUtil.HEADER_FONT_SIZE,
            VerticalTextAlignment = TextAlignment.End
        };

        var subLabelView = new Label
        {
            Text = labelSubText,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            MinimumHeightRequest = 20,
            VerticalOptions = LayoutOptions.Center,
            FontSize = AppUtil.HEADER_FONT_SIZE,
            FontAttributes = FontAttributes.None,
            VerticalTextAlignment = TextAlignment.Center,
            IsVisible = !string.IsNullOrWhiteSpace(labelSubText)
        };

        var stackView = new StackLayout()
        {
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(10, AppUtil.SPACE_UNIT, 4, AppUtil.SPACE_UNIT),
            Spacing = 1,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children = { labelView, subLabelView }
        };

        var rightPointer = new Image
        {
            HeightRequest = 20,
            WidthRequest = 10,
            HorizontalOptions = LayoutOptions.End,
            Source = ImageSource.FromFile(rightImagePath)
        };

        Color backgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        // Unanswered rows get a white background so they stand out from answered rows.
        if (string.IsNullOrWhiteSpace(labelSubText))
        {
            backgroundColor = Colors.White;      
        }
        
        // Column widths: a fixed marker width, then the text taking the remaining space, then the
        // image at its natural size.
        Grid responsiveGrid = new Grid {
            BackgroundColor = backgroundColor,
            Padding = new Thickness(0, 0, 5, 0),
            ColumnDefinitions = {
                new ColumnDefinition { Width = new GridLength(AppUtil.buttonMarkerWidth, GridUnitType.Absolute) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }};

        // The marker uses the event primary color for unanswered rows and the wide-button
        // background for answered ones.
        responsiveGrid.Add(new BoxView() { BackgroundColor = string.IsNullOrWhiteSpace(labelSubText) ? primaryColor : Configuration.WIDE_BUTTON_BACKGROUND_COLOR }, column: 0, row: 0);
        responsiveGrid.Add(stackView, column: 1, row: 0);
        responsiveGrid.Add(rightPointer, column: 2, row: 0);
        return responsiveGrid;
    }

    /// <summary>
    /// Builds the panel shown when nothing is left to answer; numAnswered picks the title and
    /// decides whether the info text shows.
    /// </summary>
    private Grid GetAlreadyVotedPage(int numAnswered) {
        
        Grid toVoteGrid = new Grid
        {
            RowDefinitions =
            {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions =
            {
                    new ColumnDefinition { Width = GridLength.Auto }
            },
            RowSpacing = 40,
        };

        string title = "label.title.already.voted";
        // Example: numAnswered 0 in a VOTE category gives the no-vote-available key; in any other
        // category, the no-questions key. Otherwise the already-voted title stays.
        if (numAnswered == 0) {
            title = category.Category == EnrichmentCategory.VOTE ? "label.no-vote-available" : "label.no-questions";
        }

        Label formLabel = new UnderLineLabel(zalrarelEvent.GetLocalizedString(title), 18, Colors.Black)
        {
            FontAttributes = FontAttributes.Bold,
            Opacity = 0.9,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 60, 0, 0),
            HorizontalOptions = LayoutOptions.Center
        };

        // Results are offered only if some entry carries results, which also guarantees that
        // Enrichments[0] below exists.
        if (Enrichments.Any(x => x.results != null)) {
            Label resultInfoText = new Label
            {
                Text = zalrarelEvent.GetLocalizedString("label.text.already.voted"),
                TextColor = Colors.Black,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                Opacity = 0.7,
                FontSize = 13,
                HorizontalOptions = LayoutOptions.Center
            };
            
            Button resultButton = new Button
            {
                Text = zalrarelEvent.GetLocalizedString("button.view.results"),
                TextColor = Colors.White,
                Margin = new Thickness(20, 0, 20, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 200,
                BackgroundColor = this.primaryColor
            };
            
            resultButton.Command = new DebounceCommand(async () => {
                // Opens the first entry with the last argument true, unlike the question paths,
                // which pass false.
                await this.Navigation.PushAsync(new EnrichmentQuestionScreen(zalrarelEvent, Enrichments, Enrichments[0], true));
            });
            toVoteGrid.Add(formLabel, 0, 0);
            toVoteGrid.Add(resultInfoText, 0, 1);
            toVoteGrid.Add(resultButton, 0, 2);
        } else {
            Label noResultInfoText = new Label
            {
                Text = zalrarelEvent.GetLocalizedString("label.text.already.voted.hidden-results"),
                TextColor = Colors.Black,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                Opacity = 0.7,
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = numAnswered > 0
            };

            Button noResultButton = new Button
            {
                Text = zalrarelEvent.GetLocalizedString("label.continue"),
                TextColor = Colors.White,
                Margin = new Thickness(20,0,20,0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 200,
                BackgroundColor = this.primaryColor
            };
            
            noResultButton.Command = new DebounceCommand(async () =>
            {
                // Leaves this page through the app-level navigation stack rather than this page's
                // Navigation property.
                await App.PopAsync();
            });
            
            toVoteGrid.Add(formLabel, 0, 0);
            toVoteGrid.Add(noResultInfoText, 0, 1);
            toVoteGrid.Add(noResultButton, 0, 2);
            
        }
        return toVoteGrid;
    }

}
