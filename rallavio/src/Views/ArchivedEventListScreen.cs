/*
 * Shows a read-only list of archived events under a dark title bar and opens the community event
 * view for whichever row is tapped. The constructor stores the given sequence, builds the title
 * bar and the list, and stacks them as the page content. Each row selection flows from the list's
 * ItemSelected handler through OnEventTap to TapAction, which awaits App.NavigateToCommunityEvent.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio.Views
{
    public class ArchivedEventListScreen : ZALRARELContentPage
    {
        private readonly IEnumerable<Event> _archivedEvents;

        private ListView _eventList;

        public ArchivedEventListScreen(IEnumerable<Event> archivedEvents)
        {
            _archivedEvents = archivedEvents;
            // The system navigation bar is hidden because the layout from NavigationUtil.Navigate
            // supplies the page's own title row.
            NavigationPage.SetHasNavigationBar(this, false);
            
            var layout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR, MessageUtil.getValue("label.archived-events"),
                null, null, null, null);

            var root = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                Children =
                {
                    layout,
                    CreateEventList()
                },
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            };

            Content = root;
        }

        View CreateEventList()
        {
            // Rows reuse EventListScreen.EventListCell, and HasUnevenRows lets each cell size
            // itself.
            _eventList = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemsSource = _archivedEvents,
                
                ItemTemplate = new DataTemplate(typeof(EventListScreen.EventListCell)),
                
               
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Margin = new Thickness(0),
            };
            // Clearing SelectedItem after the tap lets the same row be tapped again, but it raises
            // ItemSelected once more with a null item, which the early return skips.
            _eventList.ItemSelected += (sender, e) => {
                if (e.SelectedItem == null) return;
                OnEventTap(e.SelectedItem as Event);
                _eventList.SelectedItem = null;

            };


            return _eventList;
        }
        /// <summary>
        /// The method is async void, so OnEventTap returns as soon as navigation starts rather than
        /// after it completes.
        /// </summary>
        async void TapAction(Event obj) {
   
            await App.NavigateToCommunityEvent(obj, obj);
            
        }
        public void OnEventTap(Event tappedEv)
        {
        
            TapAction(tappedEv);
        }	
    }
}
