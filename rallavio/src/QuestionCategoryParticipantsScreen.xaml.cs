/*
 * Lists the participants of one question category under a header with the category label. The
 * constructor builds the navigation bar, the header and a content area holding only a spinner.
 * AfterPush fetches the participants, and getPageContent replaces the spinner with the retry
 * label, the refresh button and a QuestionCategoryParticipantListView. Pull-to-refresh and the
 * refresh button both run RefreshListView, which refetches and passes the new list to the same
 * view, showing the retry controls if it fails. Tapping a participant opens their profile.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio {
    public class QuestionCategoryParticipantsScreen : ZALRARELContentPage { 
        Event zalrarelEvent;
        StackLayout navigationLayout;
        ActivityIndicator indicator;
        StackLayout contentStl;
        QuestionCategory question_category;
        ParticipantList ParticipantListView;
        Dictionary<char, int> indexedTableItems = new Dictionary<char, int>();
        List<EventParticipant> participantList = new List<EventParticipant>();
		readonly StackLayout stl1;

        public QuestionCategoryParticipantsScreen(QuestionCategory qc, Event _event)
        {
            this.question_category = qc;
            this.zalrarelEvent = _event;
            initScreen();
        }

        void initScreen()
        {
            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.VerticalOptions = LayoutOptions.Center;
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, zalrarelEvent.GetLocalizedString("label.group-members"), null, null, null, null);

            ViewUtil.ShowIndicator(indicator);
			Color headercolor = ViewUtil.parseColor (zalrarelEvent.settings.primary_color);
            View topHeader = ViewUtil.getDoubleLabelHeader(
                        question_category.label,
                        "",
                        headercolor,
                        headercolor
                    );
            // Until the first load succeeds, this container holds only the spinner; getPageContent
            // replaces its children.
            this.contentStl = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, Children = { indicator } };
            this.Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children = {
                                navigationLayout,
                                topHeader,
                                contentStl
                            }
            };
        }
        
        public override async Task<bool> AfterPush()
        {
            EvnezaService app = AppSessionUtil.getEvnezaService();
            try {
                // The first load passes false and CanViewHiddenParticipants where RefreshListView
                // passes true and false.
                EventParticipantResult eventParticipant = await app.GetEventParticipantsAsync(zalrarelEvent.id, AppUtil.ParticipantsFilter.question_category, question_category.id+"", false, null, zalrarelEvent.CanViewHiddenParticipants);
                    getPageContent(app, eventParticipant);
                    return true;
            } catch (WebException)
            {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.networkerror"),zalrarelEvent.GetLocalizedString("label.ok"));
            } catch (Exception ex) {
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.unknownerror"),zalrarelEvent.GetLocalizedString("label.ok"));
                Dictionary<String, string> eventData = new Dictionary<string, string>
                    {
                        { "where", this.GetType().Name }
                    };
                    App.ErrorTracker.LogException(ex, true, eventData);
            }
            return false;
        }

        /// <summary>
        /// Refetches the participants and passes them to the existing list view. It returns true on
        /// success and false after any handled exception, with the retry controls shown.
        /// </summary>
        async Task<Boolean> RefreshListView()
        {
            try
            {
                EvnezaService app = AppSessionUtil.getEvnezaService();
                EventParticipantResult eventParticipant = await app.GetEventParticipantsAsync(zalrarelEvent.id, AppUtil.ParticipantsFilter.question_category, question_category.id + "", true, null, false);
                participantList = new List<EventParticipant>();
                if(eventParticipant.Result.Count > 0)
                {
                    participantList.AddRange(eventParticipant.Result);
                }
                ((QuestionCategoryParticipantListView)ParticipantListView).updateEventParticipants(participantList, false);
                HideRefreshTab(false);
                return true;
            }
            catch (WebException)
            {
                HideRefreshTab(true);
            }
            catch (Exception ex)
            {
                HideRefreshTab(true);
                Dictionary<String, string> eventData = new Dictionary<string, string>
                    {
                        { "where", this.GetType().Name }
                    };
                    App.ErrorTracker.LogException(ex, true, eventData);
            }
            return false;
        }
        
        void HideRefreshTab(Boolean bHide)
        {
            RetriveLabel.IsVisible = bHide;
            RefreshButton.IsVisible = bHide;
        }

        /// <summary>
        /// A null Result leaves the list empty instead of failing. The list view is created here,
        /// after the data arrives, and wired before it is added.
        /// </summary>
        void getPageContent(EvnezaService s, EventParticipantResult eventParticipant)
        {
            participantList.Clear();
            if (eventParticipant.Result != null)
            {
                participantList.AddRange(eventParticipant.Result);
            }
            ParticipantListView = new QuestionCategoryParticipantListView(zalrarelEvent, question_category);
            ParticipantListView.IsPullToRefreshEnabled = true;
            ParticipantListView.RefreshCommand = new Command(async () =>
            {
                await RefreshListView();
                ParticipantListView.IsRefreshing = false;
            });
            ((QuestionCategoryParticipantListView)ParticipantListView).updateEventParticipants(participantList, false);

            ParticipantListView.ItemSelected += async delegate (object sender, SelectedItemChangedEventArgs e) {
                if (e.SelectedItem != null)
                {
                    EventParticipant item = (EventParticipant)e.SelectedItem;
                    ((ListView)sender).SelectedItem = null;
                    await App.PushAsync(
                        new ProfileScreen(item, zalrarelEvent),
                        true);
                }
            };

            RefreshButton.Clicked += (sender, e) =>
            {
                ParticipantListView.IsRefreshing = true;
                ParticipantListView.RefreshCommand.Execute(null);
            };
            // The retry label and refresh button stay in the layout above the list. HideRefreshTab
            // toggles their visibility rather than adding or removing them.
            this.contentStl.Children.Clear();
			this.contentStl.Children.Add(RetriveLabel);
			this.contentStl.Children.Add(RefreshButton);
            this.contentStl.Children.Add(ParticipantListView);
        }
    }
}
