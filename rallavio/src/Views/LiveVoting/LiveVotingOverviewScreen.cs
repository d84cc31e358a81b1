/*
 * Builds a screen listing an event's open live votings, with one button per voting that pushes a
 * question screen for it. The constructor does all the work. It hides the navigation bar and adds
 * a navigation strip in the event's primary color. Under a localized heading, a scrollable stack
 * holds a hidden activity indicator followed by the voting buttons. Votings whose is_open is false
 * get no button, so an empty or all-closed list shows only the heading and the hidden indicator.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using rallavio.Models;
using rallavio.Util;

namespace rallavio.Views.LiveVoting
{
    public class LiveVotingOverviewScreen : ZALRARELContentPage
    {
        private readonly StackLayout _navigationLayout;
        protected ActivityIndicator _indicator;
        protected StackLayout _innerContent;
        protected Event zalrarelEvent;

        public LiveVotingOverviewScreen(Event zalrarelEvent, List<rallavio.Models.LiveVoting> votings)
        {
            this.zalrarelEvent = zalrarelEvent;
            NavigationPage.SetHasNavigationBar(this, false);

            _navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor);

            // It starts stopped and hidden. As the first child of _innerContent, it sits above
            // every voting button when shown.
            _indicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start
            };
            _innerContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1,
                Children = { _indicator }
            };

            // Buttons follow the order of the list. A null list throws here, because foreach
            // dereferences it.
            foreach (rallavio.Models.LiveVoting item in votings)
            {
                if(item.is_open)
                {
                    // The lambda captures item. Each foreach iteration has its own copy of item,
                    // so every button opens its own voting and not the last one.
                    View voting = ViewUtil.CreateOptionButton(zalrarelEvent.PrimaryColor, item.name, item.session_name, async () =>
                    {
                        await App.PushAsync(new LiveVotingQuestionScreen(zalrarelEvent, item), true);
                    }, "vote_icon.png");
                    _innerContent.Children.Add(voting);
                }
            }

            // The navigation strip and heading stay fixed, while only the ScrollView around
            // _innerContent scrolls when there are many votings.
            Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 10), // left, top, right, bottom
                Children =
                {
                    _navigationLayout,
                    new Label()
                    {
                        Text = zalrarelEvent.GetLocalizedString("livevoting.sessions"),
                        Margin = 5
                    },
                    new ScrollView()
                    {
                        BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                        VerticalOptions = LayoutOptions.FillAndExpand,

                        Content = _innerContent
                    }
                }
            };
        }
    }
}
