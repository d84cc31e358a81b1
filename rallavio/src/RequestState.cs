/*
 * Tracks a retried async request as bindable flags for a view. DataRequester.Request clears every
 * flag, marks the state busy, then runs the request up to the given number of attempts, waiting
 * one second after each network failure. When it gives up, it sets one of the three error flags
 * plus AttemptsReached and returns false; success returns true. RetryCommand repeats the last call
 * with its attempt count.
 */
using System.Net;
using System.Windows.Input;

namespace rallavio;

/// <summary>
/// State of a request as RequestStateView shows it: busy, retrying, and the kind of error once the
/// attempts are used up.
/// </summary>
public class RequestState : BindableBase
{
    bool _isBusy, _isRetrying, _attemptsReached, _hasNetworkError, _hasServerError, _hasUnknownError;
    string _errorDetails;

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    public bool IsRetrying { get => _isRetrying; set => SetProperty(ref _isRetrying, value); }
    /// <summary>
    /// HasInformation is computed from this flag, so its change is raised here too.
    /// </summary>
    public bool AttemptsReached { get => _attemptsReached; set { SetProperty(ref _attemptsReached, value); OnPropertyChanged(nameof(HasInformation)); } }
    public bool HasInformation => AttemptsReached;
    public bool HasNetworkError { get => _hasNetworkError; set => SetProperty(ref _hasNetworkError, value); }
    public bool HasServerError { get => _hasServerError; set => SetProperty(ref _hasServerError, value); }
    public bool HasUnknownError { get => _hasUnknownError; set => SetProperty(ref _hasUnknownError, value); }
    public string ErrorDetails { get => _errorDetails; set => SetProperty(ref _errorDetails, value); }
    public ICommand CancelCommand { get; protected set; }
    public ICommand RetryCommand { get; protected set; }
}

public interface IDataRequester
{
    bool IsBusy { get; }
    Task<bool> Request(Func<Task> request, int attempts = 1);
}

/// <summary>
/// Runs a request, trying again after a network failure until the attempts are used up or the
/// user cancels. Retry runs the last request again.
/// </summary>
public class DataRequester : RequestState, IDataRequester
{
    Func<Task> _last;
    int _lastAttempts;
    bool _cancelled;

    public DataRequester()
    {
        // The flag is read only after an attempt fails, so it never interrupts a running call or a
        // pending delay.
        CancelCommand = new Command(() => _cancelled = true);
        RetryCommand = new Command(async () => await Request(_last, _lastAttempts));
    }

    public async Task<bool> Request(Func<Task> request, int attempts = 1)
    {
        _last = request;
        _lastAttempts = attempts;
        _cancelled = false;
        // Clears the previous outcome so a rerun does not show stale errors.
        AttemptsReached = HasNetworkError = HasServerError = HasUnknownError = false;
        ErrorDetails = null;
        IsBusy = true;
        try
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await request();
                    return true;
                }
                catch (Exception ex)
                {
                    var webEx = ZALRARELContentPage.UnravelException(ex);
                    // && binds tighter than ||, so a WebException counts as network unless the
                    // server answered (ProtocolError), and any HttpRequestException counts as
                    // network.
                    bool network = webEx != null && webEx.Status != WebExceptionStatus.ProtocolError || ex is HttpRequestException;
                    // Only network failures are worth another try; the server's own answer stays.
                    if (network && attempt < attempts && !_cancelled)
                    {
                        // With attempts = 3, failures on tries 1 and 2 retry; a third failure
                        // falls through to the error flags.
                        IsRetrying = true;
                        await Task.Delay(1000);
                        continue;
                    }
                    HasNetworkError = network;
                    HasServerError = webEx != null && !network;
                    HasUnknownError = webEx == null && !network;
                    ErrorDetails = ex.Message;
                    AttemptsReached = true;
                    return false;
                }
            }
        }
        finally
        {
            // Runs on both the success and failure returns.
            IsRetrying = false;
            IsBusy = false;
        }
    }
}
