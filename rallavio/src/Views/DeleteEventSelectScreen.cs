/*
 * Lists the user's events that have already ended and opens the delete confirmation page for the
 * tapped one. Construction starts an async load that fetches the user's events from the session
 * service and merges them into RootModel.Root. It then builds a filtered, sorted view over the
 * root event list, and only after that does setData build the header and list and assign Content.
 * A failed fetch is captured and reported through the inherited ProcessException after the page is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Acr.UserDialogs;


using rallavio.Util;
using rallavio.Views;
using OxyPlot;

using SkiaSharp;
using rallavio.data.service;

namespace rallavio.Views

{
    public class DeleteEventSelectScreen : ZALRARELContentPage
    {
        private ObservableCollectionView<Event> eventsOnly; 
        private StackLayout navigationLayout;
        private ActivityIndicator indicator;

        public DeleteEventSelectScreen()
        {
            // Must be assigned before setData uses navigationLayout.
            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR, MessageUtil.getValue("label.delete.mydata"), null, null, null, null);

            // Not awaited: the constructor returns at the first await that yields, and Content is
            // assigned later when setData runs.
            initUIAsync();
            NavigationPage.SetHasNavigationBar(this, false);

            
        }



        private async Task initUIAsync()
        {
             
            try
            {
                await this.getEventsFromApiAsync();
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            // Runs whether or not the fetch threw. If it threw before the view was created,
            // eventsOnly is still null and the list has no source.
            setData();
            await ProcessException(false);
           
        }
        void setData()
        {
            indicator = new ActivityIndicator();

            Label EvntScreenHeadingLbl = LabelUtil.createLabel(MessageUtil.getValue("label.event.select"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            base.OnAppearing();

            ListView listView2 = new ListView
            {
                HasUnevenRows = true,
                BackgroundColor = Configuration.REDESIGN_CONTENT_BACKGROUND_COLOR,
                SeparatorColor = Colors.White,
                SeparatorVisibility = SeparatorVisibility.None,
                SelectedItem = "lv_ItemSelected"
            };
             
            // The tapped item is an Event from eventsOnly; it goes to the confirmation page, which
            // deletes that instance.
            listView2.ItemTapped += async (sender, e) =>
            {

                Event model = (Event)e.Item;
                 await Navigation.PushAsync(new DeleteEventConfirm(model));
                return;
            };

            // Clearing the selection keeps no row highlighted; navigation is driven by ItemTapped,
            // not selection.
            listView2.ItemSelected += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            listView2.ItemsSource = eventsOnly;
            listView2.ItemTemplate = new DataTemplate(typeof(ListItemCell));


            ParentStackLayout parentStackLayout = new ParentStackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Children =
                   {
               navigationLayout,
               new ContentView { BackgroundColor=Colors.White, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Content = EvntScreenHeadingLbl },
			   listView2
				}
            };
            Content = parentStackLayout;
          

        }
        async Task getEventsFromApiAsync()
        { 
            
            // Response may be null; in that case the root event list is not replaced.
            IEnumerable<Event> events = (await AppSessionUtil.getEvnezaService().CurrentUserEventsAsync(false)).Response; //get all events that the user is attending
            if (events == null)
            {
                if (indicator != null)
                {
                    indicator.IsRunning = false;
                }
            }
            else
            {
                await RootModel.Root.UpdateEvents(events);
            }
                      

            // now is read once, so every event is compared against the same instant.
            DateTime now = DateTime.UtcNow;
           
               // Keeps only items flagged IsEvent whose end is before now, sorted with
               // SortUtil.DateComparison. For example, an event that ended an hour ago is listed,
               // but one ending tomorrow is not. The source is RootModel.Root.Events, so
               // previously stored events are still used when the fetch returned null.
               eventsOnly = new ObservableCollectionView<Event>(RootModel.Root.Events, p => p.IsEvent && p.end_utc < now, SortUtil.DateComparison);
        }

    }

    
}
