/*
 * Shows the current user's community events in a list so that one can be chosen for deletion. The
 * constructor starts initUIAsync without awaiting it. That call loads the user's events from the
 * service and merges them into the root model. It then wraps the root model's events in a
 * filtered, date-sorted view and builds the page around that view. Tapping an item opens
 * DeleteCommunityConfirm for that event.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.data.service;
using rallavio.Util;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using static Microsoft.Maui.Controls.LayoutOptions;

namespace rallavio.Views
{
    public class DeleteCommunitySelectScreen : ZALRARELContentPage
    {
       /// <summary>
       /// A view over RootModel.Root.Events that keeps only items with IsCommunity set, sorted by
       /// SortUtil.DateComparison.
       /// </summary>
       private ObservableCollectionView<Event> communitiesOnly;
        ActivityIndicator indicator;
        StackLayout navigationLayout;
        public DeleteCommunitySelectScreen()
        {
            initUIAsync();
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR,
                      MessageUtil.getValue("label.delete.mydata"), null, null, null, null);
        }
        //init all data
        private async Task initUIAsync()
        {
            try
            {
                // If loading throws, the exception is captured and setData still runs, so the page
                // is built anyway. communitiesOnly may then be unassigned, and the list shows no
                // items.
                await getEventsFromApiAsync();
            }
            catch (Exception ex)
            {
                CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
            }
            setData();
            await ProcessException(false);
        }
        private void setData()
        {
            indicator = new ActivityIndicator();
            var msg = LabelUtil.createLabel(MessageUtil.getValue("label.community.select"),
                              Font.SystemFontOfSize(AppUtil.FontSize14),
                             Color.FromRgb(87, 86, 86), Colors.Transparent);
            base.OnAppearing();
            ListView listView = new ListView
            {
                HasUnevenRows = true,
                SelectedItem = "lv_ItemSelected",
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Colors.White,
                BackgroundColor = Configuration.REDESIGN_CONTENT_BACKGROUND_COLOR
            };
            // The tapped item is the Event itself, because ItemsSource is the filtered event view.
            listView.ItemTapped +=async (object sender, ItemTappedEventArgs e) => {
                Event eventModel = (Event)e.Item;
                await this.Navigation.PushAsync(new DeleteCommunityConfirm(eventModel));
            };
            listView.ItemSelected += (object sender, SelectedItemChangedEventArgs e) => {
                return;
            };
            listView.ItemsSource = communitiesOnly;
            listView.ItemTemplate = new DataTemplate(typeof(ListItemCell));
            ParentStackLayout stackLayout = new ParentStackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Children = { navigationLayout, new ContentView()
                                    {
                                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                                        Content = msg,
                                        BackgroundColor=Colors.White
                                   },
                  listView }
            };
            this.Content = stackLayout;

        }
        private async Task getEventsFromApiAsync()
        {
            System.Collections.Generic.IEnumerable<Event> events = (await AppSessionUtil.getEvnezaService().CurrentUserEventsAsync(false)).Response;
            // With no response, only a running indicator is stopped; the root model keeps its
            // current events.
            if (events == null)
            {
               if (indicator != null)
                   indicator.IsRunning = false;
            }
            else
            {
                await RootModel.Root.UpdateEvents(events, false);
            }
            // The view is built whether or not new events arrived, so it reflects whatever the
            // root model holds at this point.
            communitiesOnly = new ObservableCollectionView<Event>(RootModel.Root.Events, p => { return p.IsCommunity; },
               SortUtil.DateComparison);
            communitiesOnly.CollectionChanged += (sender, e) =>
            {
                var eventsCount = this.communitiesOnly.Count;
            };
           
        }

    }
}
