using System.Net;
using System.Runtime.ExceptionServices;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// Base of the app's pages: the navigation hooks App calls, reporting of the exceptions a page
/// captured, the retry controls shown after a failed load, and a banner for incoming pushes.
/// </summary>
public class ZALRARELContentPage : ContentPage
{
    public ExceptionDispatchInfo CapturedNormalException { get; set; }
    public ExceptionDispatchInfo CapturedWebException { get; set; }

    public Label RetriveLabel { get; } = new() { Text = MessageUtil.getValue("message.networkerror"), IsVisible = false, HorizontalTextAlignment = TextAlignment.Center, Margin = 10 };
    public Button RefreshButton { get; } = new() { Text = MessageUtil.getValue("label.refresh"), IsVisible = false, HorizontalOptions = LayoutOptions.Center };

    bool toBeRefreshed;
    PushMessageInfo shownPush;
    Label pushBanner;

    public virtual Task<bool> AfterPush() => Task.FromResult(true);

    /// <summary>
    /// Shows the last pending push as a banner and runs OnRefresh when another page marked this one.
    /// </summary>
    public virtual async Task<bool> AfterAppearing()
    {
        var push = App.LastPush();
        if (push != null && ShouldShowPush(push)) ShowPush(push); else HidePush();
        if (toBeRefreshed)
        {
            toBeRefreshed = false;
            await OnRefresh();
        }
        return true;
    }

    public virtual Task<bool> AfterReappear() => Task.FromResult(true);
    public virtual Task<bool> AfterPop() => Task.FromResult(true);
    public virtual Task OnRefresh() => Task.CompletedTask;

    /// <summary>
    /// Reports what the page captured: a network error (also when a WebException is wrapped in
    /// the normal one) or an unknown error, which is logged. The first two arguments are
    /// shouldGoBack and showMessage. Without a message the retry label and button show instead.
    /// Returns true when there was an error to report.
    /// </summary>
    public async Task<bool> ProcessException(bool shouldGoBack = false, bool showMessage = true, bool log = true, bool debuginfo = true,
        bool throwException = false, bool showPopup = true, bool shouldTerminate = false, bool showTryAgainAlert = false,
        bool doNotShowRetry = false, bool treatConflictException = false, bool allwaysDisplay = true, bool replaceLoginPage = false,
        bool hideAsyncIndicator = false, bool finishSessionOnError = true, bool exitOnMaxRetries = false, bool noInt = false, bool noEvent = false)
    {
        Exception caught = CapturedNormalException?.SourceException;
        // A cancelled task is reported by its cause, so a timeout from a network failure counts as network.
        if (caught is TaskCanceledException && caught.InnerException != null) caught = caught.InnerException;
        WebException web = CapturedWebException?.SourceException as WebException ?? UnravelException(caught);
        bool failed = web != null || caught != null;
        if (!showMessage) RetriveLabel.IsVisible = RefreshButton.IsVisible = failed;
        if (!failed) return false;

        if (showMessage && showPopup)
        {
            string message = MessageUtil.getValue(web != null ? "message.networkerror" : "message.unknownerror");
            // Connection failures show only the general text.
            if (debuginfo && web?.Status != WebExceptionStatus.ConnectFailure) message += "\n\n" + (web ?? caught).Message;
            await DisplayAlert(MessageUtil.getValue("label.error"), message, MessageUtil.getValue("label.ok"));
        }
        if (web == null && log)
            App.ErrorTracker.LogException(caught, true, new Dictionary<string, string> { { "where", GetType().Name } });
        if (throwException) (CapturedWebException ?? CapturedNormalException).Throw();
        if ((shouldGoBack || shouldTerminate) && App.Navigation.CurrentPage == this) await App.PopAsync();
        return true;
    }

    public static WebException UnravelException(Exception exception)
    {
        while (exception != null && exception is not WebException) exception = exception.InnerException;
        return exception as WebException;
    }

    /// <summary>
    /// Pages of type T on the stack run OnRefresh when they next appear.
    /// </summary>
    public void MarkToBeRefreshed<T>() where T : ZALRARELContentPage
    {
        foreach (var page in App.Navigation.Navigation.NavigationStack.OfType<T>()) page.toBeRefreshed = true;
    }

    public Task<T> PopUntil<T>() where T : Page => App.PopTo<T>();

    protected override void OnAppearing()
    {
        base.OnAppearing();
        App.PushReceived += PushReceived;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        App.PushReceived -= PushReceived;
    }

    void PushReceived(PushMessageInfo info)
    {
        if (ShouldShowPush(info)) ShowPush(info);
    }

    protected virtual bool ShouldShowPush(PushMessageInfo pushInfo) => true;

    /// <summary>
    /// Lays a banner with the push text over the top of the page (through a control template, so
    /// Content stays the page's own); a tap opens the push.
    /// </summary>
    protected void ShowPush(PushMessageInfo pushInfo)
    {
        shownPush = pushInfo;
        if (pushBanner == null)
        {
            pushBanner = new Label { BackgroundColor = Configuration.PRIMARY_APP_COLOR, TextColor = Colors.White, Padding = 10, VerticalOptions = LayoutOptions.Start };
            pushBanner.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    HidePush();
                    App.ClearPush(shownPush);
                    await App.NavigateToPush(shownPush);
                })
            });
            ControlTemplate = new ControlTemplate(() => new Grid { Children = { new ContentPresenter(), pushBanner } });
        }
        pushBanner.Text = pushInfo.LocalMessage;
        pushBanner.IsVisible = true;
    }

    protected void HidePush()
    {
        if (pushBanner != null) pushBanner.IsVisible = false;
    }
}
