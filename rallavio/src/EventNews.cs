/*
 * Shows one event's news items and notifications in a single list, newest first. The constructor
 * builds the navigation bar, a two-line header, a loading indicator and an empty list, and wires
 * up item selection. The list is filled only when AfterPush calls OnAppearingScreen, which loads
 * news if the event has none, hides the indicator and merges news with notifications. A selected
 * news item opens its target or a detail screen. A selected notification is marked read and
 * navigated from its push content, and any exception is captured and passed to ProcessException
 * after the selection is cleared.
 */
using Microsoft.Maui.Controls;

using rallavio.Util;
using rallavio.IClasses;
using System.Runtime.ExceptionServices;
using System.Net;

namespace rallavio
{
    public class EventNews : ZALRARELContentPage
    {
        private Event zalrarelEvent;

        private NewsList newsList;
        private ActivityIndicator indicator;

        private Microsoft.Maui.Controls.Layout navigationLayout;
        Microsoft.Maui.Graphics.Color primaryColor;

        public EventNews() : base()
        {

        }
        public EventNews(Event _event)
        {
            primaryColor = Util.ViewUtil.parseColor(_event.settings.primary_color);

            NavigationPage.SetHasNavigationBar(this, false);
            indicator = new ActivityIndicator();
            zalrarelEvent = _event;
            ViewUtil.ShowIndicator(indicator);

            navigationLayout = (new NavigationUtil()).Navigate(true, zalrarelEvent.PrimaryColor, null, null, null, null, null);

            var header = ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.Notifications"), _event.name, primaryColor, primaryColor, 5);


            newsList = new NewsList(new List<News>(), _event);

            // The selection is reset to null before navigating, so the same row can be tapped
            // again; that reset fires ItemSelected once more with a null item, which the null
            // check ignores.
            newsList.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem != null)
                {
                    News news = e.SelectedItem as News;
                    if (news != null)
                    {
                        ((ListView)sender).SelectedItem = null;
                        // A news item with an empty description and a non-blank target opens that
                        // target; every other news item, including one with neither, opens the
                        // detail screen.
                        if (AppUtil.IsEmptyText(news.Description) && !string.IsNullOrWhiteSpace(news.Target))
                        {
                            await App.OpenTargetScreen(_event, news.Target);
                        }
                        else
                        {
                            await App.PushAsync(new NewsDetailScreen(news, zalrarelEvent));
                        }
                    }

                    Notification notification = e.SelectedItem as Notification;
                    if (notification != null)
                    {
                        // Only an unset Read is changed, so an existing read time is kept;
                        // DateTime.MinValue just makes HasValue true.
                        if (!notification.Read.HasValue)
                        {
                            notification.Read = DateTime.MinValue;
                        }

                        // Both fields are reset first so ProcessException sees only this call's
                        // failure. WebException is caught before the general case, and
                        // ExceptionDispatchInfo keeps each exception's original stack trace.
                        CapturedWebException = CapturedNormalException = null;
                        try
                        {
                            await App.NavigateToPush(notification.Content, zalrarelEvent);
                        }
                        catch (WebException webException)
                        {
                            CapturedWebException = ExceptionDispatchInfo.Capture(webException);
                        }
                        catch (Exception normalException)
                        {
                            CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
                        }
                        finally
                        {
                            ((ListView)sender).SelectedItem = null;
                        }

                        // This runs after the finally block, so the selection is cleared even when
                        // navigation throws.
                        await ProcessException();
                    }
                }
            };

            this.Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children = {
                    navigationLayout, header, indicator,  newsList
                }
            };

        }
        /// <summary>
        /// OnAppearingScreen is async void, so the returned task completes before loading finishes.
        /// </summary>
        public override Task<bool> AfterPush()
        {
            OnAppearingScreen();

            return Task.FromResult(true);
        }
        /// <summary>
        /// Reappearing does not reload, so the list keeps what was built on the first push.
        /// </summary>
        public override Task<bool> AfterReappear()
        {
            return Task.FromResult(true);
        }

        protected async void OnAppearingScreen()
        {
            //Only, when reload, because the news-objects are changed with a reload
            if (zalrarelEvent.News == null)
            {
                // There are up to five attempts, with waits of 1, 2, 3, 4 and 5 seconds after each
                // failure (at most 15 seconds). If every attempt fails, News stays null.
                int retries = 0;
                while (retries < 5)
                {
                    try
                    {
                        zalrarelEvent.News = await Util.AppSessionUtil.getEvnezaService().GetEventNewsAsync(zalrarelEvent.id);
                        break;
                    }
                    catch (Exception)
                    {
                        retries++;
                        await Task.Delay(retries * 1000);
                    }
                }
            }

            indicator.IsVisible = false;

            // With neither news nor notifications there is nothing to show, so the page pops
            // itself.
            if (zalrarelEvent.News == null && zalrarelEvent.Notifications == null)
            {
                await App.PopAsync();
                return;
            }

            var objects = new List<IDateSortable>();

            //Extract all news items from notifications
            if (zalrarelEvent.Notifications != null)
            {
                // Only notifications of these two message types are listed.
                objects.AddRange(zalrarelEvent.Notifications.FindAll(n => n.Content.message_type == PushMessageInfo.EVENT_MESSAGE || n.Content.message_type == PushMessageInfo.TASK_UPDATE));

                if (zalrarelEvent.News != null)
                {
                    // A news item is left out when any notification, of any type, matches this
                    // event, EVENT_MESSAGE and its Id as "newsId". For example, news 42 with a
                    // matching push shows only as that notification.
                    foreach (var news in zalrarelEvent.News)
                    {
                        var found = false;
                        foreach (var n in zalrarelEvent.Notifications)
                        {
                            if (n.Content.Matches(zalrarelEvent.id, PushMessageInfo.EVENT_MESSAGE, "newsId", news.Id.ToString()))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            objects.Add(news);
                        }
                    }
                }
            }
            else if (zalrarelEvent.News != null)
            {
                objects.AddRange(zalrarelEvent.News);
            }

            // Notifications and news both implement IDateSortable, so one SortDate ordering covers
            // them. For example, an item dated the 3rd comes before one dated the 1st.
            var sortedObjects = objects.OrderByDescending(n => n.SortDate);

            newsList.ItemsSource = sortedObjects;
        }
    }
}
