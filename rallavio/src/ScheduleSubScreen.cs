/*
 * Shows one group of schedule entries on its own page. The page has a navigation bar titled with
 * the first entry's display category, a bold date header bound to the first entry's start, and a
 * content area that shows a spinner until AfterPush replaces it. The replacement is a ScheduleList
 * tied to the parent ScheduleScreen and reuses its list panel's OnBehalf value. That list is
 * loaded with block models made from the given entries plus the full schedule result.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using rallavio.Converters;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views.NewScheduleList;

namespace rallavio
{
  public class ScheduleSubScreen : ZALRARELContentPage
    {
        private Event zalrarelEvent;
        private ContentView contentContainer;
        private EventScheduleResult all;
        private readonly ScheduleScreen _scheduleScreen;
        private List<EventSchedule> schedule;

        /// <summary>
        /// The schedule list must hold at least one entry; schedule[0] throws
        /// ArgumentOutOfRangeException on an empty list.
        /// </summary>
        public ScheduleSubScreen(Event _event,
            List<EventSchedule> schedule,
            EventScheduleResult all,
            ScheduleScreen scheduleScreen)
        {
            this.all = all;
            zalrarelEvent = _event;
            this.schedule = schedule;
            _scheduleScreen = scheduleScreen;

            NavigationPage.SetHasNavigationBar(this, false);

            StackLayout navigationBar = new NavigationUtil().Navigate(
                true, zalrarelEvent.PrimaryColor, schedule[0].display_category, null, null, null, null);

            contentContainer = new ContentView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new ActivityIndicator { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center }
            };

            Label dateLabel = new Label
            {
                FontSize = AppUtil.HEADER_FONT_SIZE,
                FontAttributes = FontAttributes.Bold,
                TextColor = AppUtil.HEADER_FONT_COLOR,
                Padding = new Thickness(15, 7),
                HorizontalTextAlignment = TextAlignment.Center
            };
            
            dateLabel.BindingContext = schedule.FirstOrDefault();
            // The header shows the first entry's start in "{0:ddd d MMM}" format; for example,
            // "Tue 5 Mar".
            dateLabel.SetBinding(Label.TextProperty, "start", stringFormat: "{0:ddd d MMM}");

            Content = new ParentStackLayout
            {
                Spacing = AppUtil.SPACE_UNIT / 2,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children =
                {
                    navigationBar,
                    dateLabel,
                    contentContainer
                }
            };
        }


        public async override System.Threading.Tasks.Task<bool> AfterPush()
        {
            // If the parent's listPanel has already been disposed and set to null, OnBehalf is
            // passed as null.
            var list = new ScheduleList(zalrarelEvent, _scheduleScreen, _scheduleScreen.listPanel?.OnBehalf); 
            list.FilterDisplayCategoryItems = false;
            contentContainer.Content = list;
            
            var models = ScheduleViewModel.CreateBlockModels(schedule, zalrarelEvent, false);
            // Unlike the main screen, no current block is given and the list is not scrolled
            // afterwards.
            await list.LoadModels(models, null, all);
            
            return true;
        }
    }
}
