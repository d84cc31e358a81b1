/*
 * Lists all notifications, newest first, in a NewsList built without an event, so it uses the app
 * colour. The list and the empty layout are refreshed from RootModel.Root.Notifications each time
 * the page is pushed or reappears. A tap on an unread notification first marks it read on the
 * server and loads the updates into the root model, then opens its content. Any failure is
 * captured and reported through ProcessException.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using rallavio.Util;
using rallavio.data.service;

namespace rallavio;

/// <summary>
/// The user's notifications of all events, newest first. A tap marks the notification read and
/// opens what it points to.
/// </summary>
public class NotificationsScreen : ZALRARELContentPage
{
    readonly NewsList list;
    readonly View emptyLayout;

    public NotificationsScreen()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        var navigationLayout = new NavigationUtil().Navigate(true, Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("label.Notifications"));
        emptyLayout = ViewUtil.NoDataLayout(MessageUtil.getValue("label.no-notifications"), Configuration.PRIMARY_APP_COLOR);
        // Starts empty; ShowNotifications fills it.
        list = new NewsList(null, null);
        list.ItemSelected += async (sender, e) =>
        {
            // Any selection that is not a Notification returns here, null included.
            if (e.SelectedItem is not Notification notification)
                return;
            // Clearing the selection lets the same row be tapped again.
            list.SelectedItem = null;
            // Both are reset so only this tap's failure is reported.
            CapturedWebException = CapturedNormalException = null;
            try
            {
                if (!notification.Read.HasValue)
                {
                    await AppSessionUtil.getEvnezaService().markNotificationAsRead(notification.Id);
                    // Updates are loaded after the server call so the local list reflects the read
                    // state.
                    await RootModel.Root.ProcessUpdates(await UpdateDatabaseServices.Instance.Updates());
                }
                // Runs for read notifications too, and only if the steps above did not throw.
                await App.NavigateToPush(notification.Content);
            }
            catch (WebException webException)
            {
                CapturedWebException = ExceptionDispatchInfo.Capture(webException);
            }
            catch (Exception normalException)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
            }
            // When nothing was captured, this returns without showing anything.
            await ProcessException();
        };

        Content = new ParentStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Children = { navigationLayout, emptyLayout, list }
        };
    }

    public override Task<bool> AfterPush()
    {
        // The list is rebuilt on every push and reappearance, so read states changed elsewhere
        // show up.
        ShowNotifications();
        return base.AfterPush();
    }

    public override Task<bool> AfterReappear()
    {
        ShowNotifications();
        return base.AfterReappear();
    }

    void ShowNotifications()
    {
        var notifications = RootModel.Root.Notifications.OrderByDescending(n => n.SortDate).ToList();
        // The empty layout is toggled; the list itself stays visible even when empty.
        emptyLayout.IsVisible = notifications.Count == 0;
        list.ItemsSource = notifications;
    }
}
