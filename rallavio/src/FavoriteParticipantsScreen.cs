/*
 * Lists the participants of one event whose IDs were passed in as favorites. Tapping one opens
 * their profile. The constructor builds the header in the event's primary color, shows a spinner
 * and sets up an empty list. AfterPush fetches the participants once, fills the list and hides the
 * spinner whether or not the fetch worked. If the fetch throws, the user gets a localized error
 * alert, the exception is logged, and AfterPush returns false.
 */
using Microsoft.Maui.Controls;
using rallavio.data.service;
using rallavio.Util;

namespace rallavio;

public class FavoriteParticipantsScreen : ZALRARELContentPage
{
    private Event zalrarelEvent;
    private StackLayout navigationLayout;
    /// <summary>
    /// Participant IDs to fetch. Null and empty are both allowed and simply leave the list empty.
    /// </summary>
    private readonly List<int> _favoriteUsers;
    private ParticipantList ParticipantListView;
    private ActivityIndicator indicator;

    public FavoriteParticipantsScreen(Event _event, List<int> favoriteUsers)
    {
        zalrarelEvent = _event;
        _favoriteUsers = favoriteUsers;
        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        NavigationPage.SetHasNavigationBar(this, false);
        navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, zalrarelEvent.GetLocalizedString("label.participants"), null, null);

        // Hidden again in AfterPush's finally block, so a failed fetch still stops it.
        ViewUtil.ShowIndicator(indicator);

        ParticipantListView = new ParticipantList(zalrarelEvent);
        // The list is filled only once, in AfterPush, so pull to refresh is turned off here.
        ParticipantListView.IsPullToRefreshEnabled = false;
        ParticipantListView.ItemSelected += async (sender, e) =>
        {
            // Clearing SelectedItem below raises ItemSelected again with a null item, and this
            // return ignores that second call.
            if (e.SelectedItem == null) return;
            var participant = e.SelectedItem as EventParticipant;
            if (participant != null)
            {
                //Deselect participant from ListView
                ParticipantListView.SelectedItem = null;
                await App.PushAsync(new ProfileScreen(participant, zalrarelEvent, false, 0));
            }
        };

        var mainContentLayout = new ParentStackLayout
        {
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Spacing = 5,
            Children =
            {
                navigationLayout,
                indicator,
                ParticipantListView,
            }
        };

        Content = mainContentLayout;
    }

    public override async Task<bool> AfterPush()
    {
        var evnezaService = AppSessionUtil.getEvnezaService();

        bool success = false;
        try
        {
            // With a null list the comparison is false, and with an empty list Count is 0, so no
            // request is made and success is still set to true.
            if (_favoriteUsers?.Count > 0)
            {
                var favoriteParticipants = await EventParticipantResultService.Instance.GetEventParticipants(zalrarelEvent.id, _favoriteUsers);
                ParticipantListView.updateEventParticipants(favoriteParticipants.Select(p => new EventParticipant(p)), false);
            }
            success = true;
        }
        catch (Exception e)
        {
            await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"), zalrarelEvent.GetLocalizedString("label.ok"));
            // The "where" entry records the concrete page class, for example
            // "FavoriteParticipantsScreen", next to the exception.
            var properties = new Dictionary<string, string> { { "where", this.GetType().Name } };
            App.ErrorTracker.LogException(e, true, properties);
        }
        finally
        {
            ViewUtil.HideIndicator(indicator);
        }

        // False only when the catch block ran.
        return success;
    }
}
