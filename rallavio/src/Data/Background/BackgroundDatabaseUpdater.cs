/*
 * Polls on the thread pool. Each pass asks UpdateDatabaseServices for an update summary and, when
 * one arrives, refreshes events, chats, news, meetings, questions, schedules, participants,
 * sponsors and meeting locations in that order. Only then does it hand the summary to RootModel on
 * the main thread. Stop cancels the token that ends the loop.
 */
using rallavio.data.service;

namespace rallavio;

public interface IUpdateDatabase
{
    void UpdateDatabase();
    void Stop();
}

/// <summary>
/// While the app is in front, asks the server once a minute what changed and refreshes the stale
/// segments of the local database, then lets the models show the changes.
/// </summary>
public class BackgroundDatabaseUpdater : IUpdateDatabase
{
    /// <summary>
    /// Static and writable; the loop reads it before each wait, so a new value takes effect from
    /// the next wait.
    /// </summary>
    public static TimeSpan Interval = TimeSpan.FromMinutes(1);

    CancellationTokenSource _cancel;

    public void UpdateDatabase()
    {
        // Each call creates a new token source and starts another loop; Stop cancels only the
        // source from the latest call.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var service = UpdateDatabaseServices.Instance;
                var updates = await service.Updates().ConfigureAwait(false);
                // A null summary skips every refresh, and the loop still waits before asking
                // again.
                if (updates != null)
                {
                    await service.UpdateEventModel().ConfigureAwait(false);
                    await service.UpdateChatModel().ConfigureAwait(false);
                    await service.UpdateEventNews().ConfigureAwait(false);
                    await service.UpdateEventMeetingModel().ConfigureAwait(false);
                    await service.UpdateEventQuestionModel().ConfigureAwait(false);
                    await service.UpdateEventScheduleModel().ConfigureAwait(false);
                    await service.UpdateEventParticipantModel().ConfigureAwait(false);
                    await service.UpdateEventSponsors().ConfigureAwait(false);
                    await service.UpdateEventMeetingLocationsModel().ConfigureAwait(false);
                    // Posted, not awaited: RootModel processes the summary on the UI thread after
                    // the refreshes above have finished, while this loop goes on to its wait.
                    MainThread.BeginInvokeOnMainThread(async () => await RootModel.Root.ProcessUpdates(updates));
                }
                try
                {
                    // Cancelling during the wait ends the delay at once; the exception is
                    // swallowed and the while test then exits. The token is not checked during the
                    // service calls, so a pass already running goes to its end.
                    await Task.Delay(Interval, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                }
            }
        });
    }

    public void Stop()
    {
        _cancel?.Cancel();
    }
}
