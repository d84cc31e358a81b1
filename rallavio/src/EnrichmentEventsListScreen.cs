/*
 * Shows the events that carry profile enrichments, split into a communities group and an events
 * group, and opens the profile enrichment screen for a tapped event. The constructor filters the
 * shared root model's events, sorts them by end, groups them by data type under localized headers,
 * and hands the groups to a grouped list with custom header and item cells. A loading indicator is
 * shown while the screen is built and is hidden once AfterPush runs. Taps share a local flag that
 * ignores further taps while a push is running, and any exception from the push goes through
 * ProcessException.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.ViewModels;
using rallavio.Util;

namespace rallavio
{
    public class EnrichmentEventsList : ListView
    {
        public EnrichmentEventsList(ObservableCollection<Grouping<string, Event>> entries)
        {
            Color custom = Configuration.PRIMARY_APP_COLOR;

            this.SeparatorVisibility = SeparatorVisibility.None;
            this.BackgroundColor = Colors.White;
            this.ItemsSource = entries;
            this.IsGroupingEnabled = true;
            // Group headers bind to the grouping's Key, which holds the localized label chosen in
            // the query below, not the raw data type.
            this.GroupDisplayBinding = new Binding("Key");

            this.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var cell = new EnrichmentHeaderCell();

                return cell;
            });

            this.HasUnevenRows = true;

            this.ItemTemplate = new DataTemplate(() =>
            {
                var cell = new EnrichmentEventCell();

                return cell;
            });
        }
    }

    public class EnrichmentEventsListScreen : ZALRARELContentPage
    {
        private EnrichmentEventsList notificationList;
        private ActivityIndicator indicator;
        private Layout navigationLayout;
        private Color primaryColor;

        public EnrichmentEventsListScreen()
        {
            this.primaryColor = Configuration.PRIMARY_APP_COLOR;

            NavigationPage.SetHasNavigationBar(this, false);
            this.indicator = new ActivityIndicator();
            Util.ViewUtil.ShowIndicator(indicator);
            
            NavigationUtil navUtil = new NavigationUtil();
            this.navigationLayout = navUtil.Navigate(true, null, null, null);
            
            View viewHeader = ViewUtil.getDoubleLabelHeader(MessageUtil.getValue("label.my.event"), "",
                    this.primaryColor, this.primaryColor, 5);

            // Sorting happens before grouping, so each group keeps its events in end order, and
            // the group that contains the earliest-ending event comes first. For example, an event
            // whose data_type equals Event.COMMUNITY_TYPE lands under "label.communities", and any
            // other type lands under "label.events".
            ObservableCollection<Grouping<string, Event>> events = new ObservableCollection<Grouping<string, Event>>(
                from e in RootModel.Root.Events
                where e.hasEnrichments &&  e.Enrichment_Categories.ContainsKey(EnrichmentCategory.PROFILE)
                orderby e.end
                group e by e.data_type into grp
                select new Grouping<string,Event>(MessageUtil.getValue(grp.Key == Event.COMMUNITY_TYPE ? "label.communities": "label.events"), grp)
            );

            this.notificationList = new EnrichmentEventsList(events);

            // The lambda below captures this flag, so taps that arrive while a push is awaited are
            // dropped and do not stack duplicate screens.
            bool isNavigating = false;
            this.notificationList.ItemTapped += async (sender, e) =>
            {
                if (e.Item != null)
                {
                    Event selectedEvent = (Event)e.Item;

                    if (!isNavigating)
                    {
                        isNavigating = true;
                        // Both captures are cleared first, so ProcessException only sees errors
                        // from this attempt.
                        CapturedWebException = CapturedNormalException = null;

                        try
                        {
                            await App.PushAsync(new EnrichmentScreen(selectedEvent, EnrichmentCategory.PROFILE, true), true);
                        }
                        catch (System.Net.WebException portalException)
                        {
                            this.CapturedWebException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(portalException);
                        }
                        catch (Exception ex)
                        {
                            this.CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
                        }
                        
                        // Runs on success and on failure alike; after a clean push both captures
                        // are still null.
                        await this.ProcessException(replaceLoginPage: true);
                        // Cleared only after exception handling finishes, so the next tap is
                        // accepted.
                        isNavigating = false;
                    }

                }
            };

            this.Content = new ParentStackLayout
            {
                Spacing = 0,
                Children =
                {
                    this.navigationLayout,
                    new BoxView { HeightRequest = (AppUtil.SPACE_UNIT / 2.0) },
                    viewHeader,
                    null,
                    this.indicator,
                    this.notificationList,
                }
            };

        }

        public override Task<bool> AfterPush()
        {
            // Hides the indicator that the constructor switched on.
            OnAppearingScreen();
            return Task.FromResult(true);
        }

        public override Task<bool> AfterReappear()
        {
            // Nothing is refreshed on reappear; the list keeps the groups built in the
            // constructor.
            return Task.FromResult(true);
        }

        protected void OnAppearingScreen()
        {
            this.indicator.IsVisible = false;
        }
    }

}
