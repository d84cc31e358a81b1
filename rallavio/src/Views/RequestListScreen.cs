/*
 * Shows an event's saved form answers in two lists, pending drafts and queued entries, and lets
 * the user open, delete or start one. Each time the page appears, GetPageContent clears both lists
 * and fetches every form's answers and their filled-in questions from the service.
 * GetFormAnswerContainer then sends each answer to a card built by RequestDetailView, in a section
 * chosen by the answer's status. Tapping a pending card reloads its form and pushes a FormScreen,
 * and the delete icon removes the answer after confirmation and rebuilds the lists. The create
 * button saves a new pending answer and opens it, or opens a form choice screen when the event has
 * several forms.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using rallavio.Data.Service;
using rallavio.data.model;
using rallavio.Models;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views.ContactRequestViews;

namespace rallavio.Views;
public class RequestListScreen : ZALRARELContentPage
{
    /// <summary>
    /// The event whose forms drive the whole page; the constructor reads forms[0] for the button
    /// label, so the event needs at least one form.
    /// </summary>
    private readonly Event zalrarelEvent;
    private readonly Layout navigationLayout;
    /// <summary>
    /// Holds the cards for pending answers; the main container below wraps it with a heading and
    /// starts hidden until the first pending card is added.
    /// </summary>
    private readonly StackLayout draftReqContainer;
    private readonly StackLayout queueReqContainer;
    /// <summary>
    /// Holds the cards for answers with any other status, under the queue heading.
    /// </summary>
    private readonly StackLayout queueReqMainContainer;
    private readonly StackLayout draftReqMainContainer;
    /// <summary>
    /// One indicator shared by page loads, card taps and request creation.
    /// </summary>
    private ActivityIndicator _indicator;
    private ZALRARELButton createRequestBtn;
    /// <summary>
    /// Set while a card tap is loading, so further taps on any card do nothing until that load
    /// finishes or fails.
    /// </summary>
    private bool HasOpened;

    public RequestListScreen(Event _event)
    {
        zalrarelEvent = _event;
        // Each step is null-conditional, so a missing event, form list or title yields null, and
        // the localized default title is used instead.
        string? txt_title = _event?.forms?.FirstOrDefault()?.draftscreen_title;
        NavigationPage.SetHasNavigationBar(this, false);
        // The platform navigation bar is hidden and the layout from NavigationUtil takes its place
        // at the top of the page.
        navigationLayout = new NavigationUtil().Navigate(true, _event.PrimaryColor, string.IsNullOrEmpty(txt_title) ? zalrarelEvent.GetLocalizedString("label.your-requests") : txt_title);
        _indicator = new ActivityIndicator() { IsRunning = false, IsVisible = false };
        Label pendingLabel = new Label { TextColor = Color.FromRgb(67, 67, 67), FontSize = AppUtil.FontSize16, Text = zalrarelEvent.GetLocalizedString("label.pending"), Margin = new Thickness(32, 0, 0, 0), FontAttributes = FontAttributes.Bold };


        Label QueueLabel = new Label { TextColor = Color.FromRgb(67, 67, 67), FontSize = AppUtil.FontSize16, Text = zalrarelEvent.GetLocalizedString("label.queue"), Margin = new Thickness(32, 0, 0, 0), FontAttributes = FontAttributes.Bold };


        draftReqContainer = new StackLayout { Spacing = 10 };
        draftReqMainContainer = new StackLayout()
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.StartAndExpand,
            IsVisible = false,
            Children = { pendingLabel, draftReqContainer },
        };
        queueReqContainer = new StackLayout { Spacing = 10 };
        queueReqMainContainer = new StackLayout()
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.StartAndExpand,
            IsVisible = false,
            Children = { QueueLabel, queueReqContainer }
        };

        // Starts disabled and is enabled by OnAppearing only after the lists have loaded.
        createRequestBtn = new ZALRARELButton()
        {
            Text = _event.forms[0].button_label,
            BackgroundColor = zalrarelEvent.PrimaryColor,
            TextColor = Colors.White,
            HeightRequest = 36,
            FontSize = AppUtil.FontSize15,
            Margin = new Thickness(80, 0, 80, 15),
            VerticalOptions = LayoutOptions.EndAndExpand,
            CornerRadius = 8,
            BorderColor = Colors.Transparent,
            BorderWidth = 0,
            IsEnabled = false
        };

        createRequestBtn.Clicked += async (sender, e) =>
        {
            // With one form a new answer is created and opened directly; with several, the user
            // picks a form first.
            if (zalrarelEvent.forms.Count == 1)
            {
                try
                {
                    ViewUtil.ShowIndicator(_indicator);
                    // Disabled while the answer is created, so a second tap cannot create a second
                    // answer.
                    createRequestBtn.IsEnabled = false;
                    // The same fresh id is saved as the answer record and handed to FormScreen, so
                    // the screen edits the record just saved.
                    Guid formAnswerId = Guid.NewGuid();
                    EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                    // SaveAllForms logs its own exceptions and does not rethrow them, so the form
                    // is still fetched and opened when saving failed.
                    await SaveAllForms(zalrarelEvent.forms[0].id, formAnswerId);
                    Form formGroupResults = await evnezaService.GetForm(zalrarelEvent.forms[0].id);
                    // No filled-in questions are passed because the new answer has none yet.
                    await App.PushAsync(new FormScreen(new FormViewModel(zalrarelEvent, zalrarelEvent.forms[0].id, formAnswerId.ToString(), formGroupResults, null)), true);
                    ViewUtil.HideIndicator(_indicator);
                    createRequestBtn.IsEnabled = true;
                }
                catch (WebException ex)
                {
                    // The exception is kept in a base-class field and handled by ProcessException
                    // below.
                    CapturedWebException = ExceptionDispatchInfo.Capture(ex);
                }
                catch (Exception ex)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                }
                // Reached on success and failure alike, so ProcessException is awaited even when
                // nothing was thrown.
                ViewUtil.HideIndicator(_indicator);
                await ProcessException();
            }
            else
            {
                await App.PushAsync(new FormChoiceScreen(zalrarelEvent));
            }
        };

        // Scroll content stacks, top to bottom, the indicator, the pending section and the queue
        // section.
        ScrollView scrollView = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand };
        StackLayout contentStackLayout = new StackLayout { Spacing = 0, Margin = new Thickness(0, 10, 0, 0) };
        contentStackLayout.Children.Add(_indicator);
        contentStackLayout.Children.Add(draftReqMainContainer);
        contentStackLayout.Children.Add(queueReqMainContainer);
        scrollView.Content = contentStackLayout;

        // The create button sits outside the scroll view, so it stays at the bottom while the
        // lists scroll.
        var entry_mainContainer = new ParentStackLayout()
        {
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Spacing = 5,
            BackgroundColor = Colors.White,
            Children = { navigationLayout, scrollView, createRequestBtn }
        };
        Content = entry_mainContainer;
    }


    /// <summary>
    /// Runs on every appearance, so returning from FormScreen reloads both lists; GetPageContent
    /// catches all exceptions, so the button is enabled even after a failed load.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await GetPageContent();

        createRequestBtn.IsEnabled = true;
    }


    /// <summary>
    /// Requests run one after another: one answer list per form, then one question list per answer,
    /// so 2 forms with 3 answers each cost 2 + 6 = 8 calls.
    /// </summary>
    private async Task GetPageContent()
    {

        try
        {
            ViewUtil.ShowIndicator(_indicator);
            // Cleared first so that reloads after appearing again or after a delete do not
            // duplicate cards.
            draftReqContainer.Children.Clear();
            queueReqContainer.Children.Clear();
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            foreach (var form in zalrarelEvent.forms)
            {
                List<FormAnswerModel> formAnswerList = await evnezaService.GetFormAnswerListAsyn(form.id);
                // A null list and an empty list both skip the inner loop.
                if (formAnswerList?.Count > 0)
                {
                    foreach (var item in formAnswerList)
                    {
                        List<FormAnswerQuestionModel> answerQuestionList = await evnezaService.GetAnswerQuestionListByFormAnswerIdAsync(form.id, item.id.ToString());
                        // Answers whose question list is null or empty get no card.
                        if (answerQuestionList != null)
                        {
                            if (answerQuestionList.Count > 0)
                            {
                                GetFormAnswerContainer(item.status, answerQuestionList, item.id.ToString(), form.id);
                            }
                        }
                    }
                }
                // Only the queue section's visibility is recomputed here; the pending section is
                // shown by GetFormAnswerContainer when it adds a card.
                queueReqMainContainer.IsVisible = queueReqContainer.Children.Count > 0;
            }
            ViewUtil.HideIndicator(_indicator);
        }
        catch (Exception ex)
        {
            // Errors are logged with the page's type name as the location, and the page keeps
            // whatever cards were added before the failure.
            var data = new Dictionary<string, string> { { "where", GetType().Name } };
            App.ErrorTracker.LogException(ex, data: data);
        }
    }

    /// <summary>
    /// Builds one bordered card row: a tappable header with the summary text and a red status line,
    /// and a delete icon at the right end.
    /// </summary>
    public StackLayout RequestDetailView(string text, string secondLabelText, string formAnswerId, int form_id) // secondLabelText = concept pending or delivery issue pending
    {
        var headerContainer = new StackLayout { HorizontalOptions = LayoutOptions.StartAndExpand };

        var headerTapped = new TapGestureRecognizer();
        headerTapped.Tapped += async (s, e) =>
        {
            try
            {
                if (!HasOpened)
                {
                    HasOpened = true;
                    EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                    // The status is fetched again at tap time, so only answers still pending open;
                    // any other status just clears HasOpened.
                    FormStatus formStatus = await evnezaService.GetFormStatusAsync(form_id, formAnswerId);
                    if (formStatus.Equals(FormStatus.pending))
                    {
                        ViewUtil.ShowIndicator(_indicator);
                        var FormWithoutFormAnswers = await evnezaService.GetForm(form_id);
                        // The form is loaded together with this answer's data, and the saved
                        // answers are passed as well, so FormScreen reopens the existing draft.
                        Form formGroupResults = await evnezaService.GetFormByFormId(form_id, formAnswerId);
                        List<FormAnswerQuestionModel> filledInQuestions = await evnezaService.GetAllAnswers(form_id, formAnswerId);
                        await App.PushAsync(new FormScreen(new FormViewModel(zalrarelEvent, form_id, formAnswerId, formGroupResults, filledInQuestions)), true);
                        ViewUtil.HideIndicator(_indicator);
                    }
                    HasOpened = false;
                }
            }
            catch (WebException ex)
            {
                // Clearing the flag on failure lets the card be tapped again.
                HasOpened = false;
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);
            }
            catch (Exception ex)
            {
                HasOpened = false;
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            ViewUtil.HideIndicator(_indicator);
            await ProcessException();
        };
        headerContainer.GestureRecognizers.Add(headerTapped);

        var primaryLabel = new Label
        {
            Text = text,
            TextColor = AppUtil.COLOR_CONTACTREQUEST_TEXT,
            FontSize = AppUtil.FontSize16
        };
        var secondLabel = new Label
        {
            Text = secondLabelText,
            TextColor = Color.FromArgb("#EF2323"),
            FontSize = AppUtil.FontSizeDefault
        };


        var deleteTapped = new TapGestureRecognizer();
        deleteTapped.Tapped += async (s, e) =>
        {
            try
            {
                // DisplayAlert returns true only when the yes button is chosen.
                bool answer = await DisplayAlert(zalrarelEvent.GetLocalizedString("label.confirmation"), zalrarelEvent.GetLocalizedString("label.concept-message"), zalrarelEvent.GetLocalizedString("button.yes"), zalrarelEvent.GetLocalizedString("button.no"));

                if (answer)
                {
                    // The answers are fetched first because DeleteFormAnswer takes them as an
                    // argument.
                    List<FormAnswerQuestionModel> answerQuestionList = await FormAnswerService.Instance.GetAllAnswers(form_id, formAnswerId);
                    await FormAnswerService.Instance.DeleteFormAnswer(form_id, formAnswerId, answerQuestionList);
                    // Rebuilds both lists so the deleted card disappears and empty sections are
                    // recomputed.
                    await GetPageContent();
                }
            }
            catch (Exception ex)
            {
                var data = new Dictionary<string, string> { { "where", GetType().Name } };
                App.ErrorTracker.LogException(ex, data: data);
            }
        };

        // Delete icon drawn as a glyph from the icon font; auto scaling is off, so it stays at 24
        // regardless of system font size.
        var actionLabel = new Label
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            FontFamily = Fonts.FontAwesome,
            Text = "\uF1F8",
            TextColor = Color.FromArgb("#EF2323"),
            FontSize = 24,
            FontAutoScalingEnabled = false
        };

        actionLabel.GestureRecognizers.Add(deleteTapped);

        headerContainer.Children.Add(primaryLabel);
        headerContainer.Children.Add(secondLabel);

        // Horizontal row: the header takes the remaining width and the icon sits at the end.
        var introLabelContainer = new CustomStackLayout
        {
            Padding = new Thickness(16, 5, 16, 5),
            Spacing = 0,
            Margin = new Thickness(17, 0, 15, 0),
            HasBorder = true,
            BorderWidth = 1,
            CornerRadius = 11,
            BorderColor = Color.FromArgb("#CECECE"),
            Orientation = StackOrientation.Horizontal,
            Children =
                    {
                        headerContainer,
                        actionLabel
            }
        };

        return introLabelContainer;
    }


    /// <summary>
    /// The event_id parameter receives the form id from GetPageContent and passes it on as
    /// RequestDetailView's form_id.
    /// </summary>
    private void GetFormAnswerContainer(FormStatus status, List<FormAnswerQuestionModel> requestOption, string formAnswerId, int event_id)
    {
        // requestOption holds the filled in questions and answers
        if (requestOption != null)
        {
            // Collects each answer's value in order; for values "A" and "B" the card text becomes
            // "A, B".
            string[] values = new string[requestOption.Count];
            int i = 0;

            // Iterate through the filled in questions and answers
            foreach (FormAnswerQuestionModel requestOptions in requestOption)
            {
                values[i] = requestOptions.value;
                i++;
            }

            // Check if filled in forms exist
            if (values.Any())
            {
                // Pending answers go to the draft section with the concept label; every other
                // status goes to the queue with the not-delivered label.
                if (status.Equals(FormStatus.pending))
                {
                    // concept container
                    var conceptContainer = RequestDetailView(string.Join(", ", values), zalrarelEvent.GetLocalizedString("label.concept"), formAnswerId, event_id);
                    // The card is tagged with its answer id.
                    conceptContainer.ClassId = formAnswerId;
                    draftReqMainContainer.IsVisible = true;
                    draftReqContainer.Children.Add(conceptContainer);
                }
                else
                {
                    // delivery issues container
                    var deliveryContainer = RequestDetailView(string.Join(", ", values), zalrarelEvent.GetLocalizedString("label.notdelivered"), formAnswerId, event_id);
                    deliveryContainer.ClassId = formAnswerId;
                    queueReqMainContainer.IsVisible = true;
                    queueReqContainer.Children.Add(deliveryContainer);
                }
            }
        }

    }

    /// <summary>
    /// Builds a pending answer record for the current user, this event and the given form, then
    /// saves it; failures are logged, not rethrown, so callers cannot tell whether the save
    /// succeeded.
    /// </summary>
    private async Task SaveAllForms(int formId, Guid formAnswerId)
    {
        var networkservice = AppSessionUtil.getEvnezaService();

        var entry_object = new FormAnswerModel
        {
            id = formAnswerId,
            form_id = formId,
            event_id = zalrarelEvent.id,
            user_id = networkservice.CurrentUser.Id,
            status = FormStatus.pending
        };

        try
        {
            await networkservice.SaveAllForms(entry_object);
        }
        catch (Exception ex)
        {
            var data = new Dictionary<string, string> { { "where", GetType().Name } };
            App.ErrorTracker.LogException(ex, data: data);
        }
    }

    /// <summary>
    /// Performs the same steps as the Clicked handler attached in the constructor.
    /// </summary>
    private async void CreateRequestBtn_Clicked(object? sender, EventArgs e)
    {
        if (zalrarelEvent.forms.Count == 1)
        {
            try
            {
                ViewUtil.ShowIndicator(_indicator);
                createRequestBtn.IsEnabled = false;
                Guid formAnswerId = Guid.NewGuid();
                EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                await SaveAllForms(zalrarelEvent.forms[0].id, formAnswerId);
                Form formGroupResults = await evnezaService.GetForm(zalrarelEvent.forms[0].id);
                await App.PushAsync(new FormScreen(new FormViewModel(zalrarelEvent, zalrarelEvent.forms[0].id, formAnswerId.ToString(), formGroupResults, null)), true);
                ViewUtil.HideIndicator(_indicator);
                createRequestBtn.IsEnabled = true;
            }
            catch (WebException ex)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            ViewUtil.HideIndicator(_indicator);
            await ProcessException();
        }
        else
        {
            await App.PushAsync(new FormChoiceScreen(zalrarelEvent));
        }
    }
}
