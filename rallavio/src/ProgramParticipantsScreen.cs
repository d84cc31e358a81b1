/*
 * Shows the participants of one schedule entry, or its waiting room, for an event, using a network
 * fetch and a list with profile navigation. The constructor builds the page frame with a busy
 * indicator in contentStl. AfterPush then fetches participants and hands the result to
 * getPageContent, which replaces the indicator with the retry label, the refresh button and a new
 * participant list. Pull-to-refresh and the refresh button both run RefreshListView, which
 * re-fetches and reuses the ParticipantListView that getPageContent created, so it only works
 * after a successful AfterPush.
 */
using System;
using rallavio.Util;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using rallavio.Extensions;
using rallavio.Converters;
using rallavio.Views.Components;
using rallavio.Views;
using Sentry.Internal.Extensions;


namespace rallavio
{
	public class ProgramParticipantsScreen : ZALRARELContentPage
	{

		// Data
		private EventSchedule schedule;
		private Event zalrarelEvent;
        public bool WaitingRoomMode { get; private set; }

        // Component
        private StackLayout navigationLayout;
		private ActivityIndicator indicator;
        ParticipantList ParticipantListView;
        private StackLayout contentStl;
        private StackLayout stl1;

		private Dictionary<char, int> indexedTableItems = new Dictionary<char, int> ();
		/// <summary>
		/// This is the backing list handed to ParticipantListView. getPageContent clears and
		/// refills it, while RefreshListView replaces it with a new instance instead.
		/// </summary>
		List<EventParticipant> participantList = new List<EventParticipant>();


		/// <summary>
		/// waitingRoom chooses the navigation title and whether the session-content button may
		/// show. The schedule becomes the BindingContext, so bindings such as session_content_url
		/// resolve against it.
		/// </summary>
		public ProgramParticipantsScreen (EventSchedule schedule, Event _event, bool waitingRoom = false)
		{
			this.schedule = schedule;
			this.zalrarelEvent = _event;
            this.WaitingRoomMode = waitingRoom;

			BindingContext = schedule;
			// AfterReappear repeats this call whenever the page comes back into view.
			schedule.UpdateButtonStatus ();

			initScreen ();

		}

        private void initScreen()
        {

            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.VerticalOptions = LayoutOptions.Center;

            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, WaitingRoomMode ? zalrarelEvent.GetLocalizedString("label.waiting_room") : zalrarelEvent.GetLocalizedString("label.participants"));

            // The indicator stays visible until getPageContent clears contentStl, and it stays on
            // screen if AfterPush fails.
            ViewUtil.ShowIndicator(indicator);

            Color primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);

            // Page Title
            View headerLine = new Label()
            {
                Text = schedule.name,
                FontSize = AppUtil.HEADER_FONT_SIZE,
                TextColor = primaryColor.Dark(0.2),
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(10, 5)
            };



            // contentStl is a placeholder that holds only the indicator until participants arrive.
            contentStl = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand };
            contentStl.Children.Add(indicator);

            var btnSessionContent = new SessionContentButton(zalrarelEvent, zalrarelEvent.PrimaryColor)
            {
                Margin = new Thickness(10, 5)
            };

            // In waiting-room mode the button shows only while the schedule's session_content_url
            // passes NotEmptyConverter. Otherwise the button is hidden for good.
            if (this.WaitingRoomMode)
            {
                btnSessionContent.SetBinding(IsVisibleProperty, "session_content_url", BindingMode.Default, new NotEmptyConverter());
            } else
            {
                btnSessionContent.IsVisible = false;
            }

            Content = new ParentStackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children =
                {
                    navigationLayout,
                    headerLine,
                    btnSessionContent,
                    contentStl
                }
            };
        }

        /// <summary>
        /// A selectable schedule filters by program, using the schedule id as the value. A
        /// non-selectable schedule switches to the query filter with a null value.
        /// CanViewHiddenParticipants is passed through from the event.
        /// </summary>
        private async Task<EventParticipantResult> FetchParticipants()
        {
            var networkController = AppSessionUtil.getEvnezaService();

            var listFilterType = AppUtil.ParticipantsFilter.program;
			var filterValue = schedule.id.ToString() ?? "";
            if (schedule.is_selectable == false)
            {
                listFilterType = AppUtil.ParticipantsFilter.query;
                filterValue = null;
            }

            return await networkController.GetEventParticipantsAsync(this.zalrarelEvent.id, listFilterType, filterValue, false, null, zalrarelEvent.CanViewHiddenParticipants);
        }

		/// <summary>
		///   to be called afterPush and after reappear (after finishing popup)
		/// </summary>
		public override Task<Boolean> AfterReappear()
		{
			// The as-cast yields null if BindingContext no longer holds an EventSchedule, and in
			// that case the status update is skipped.
			var scheduleVM = this.BindingContext as EventSchedule;
			if (scheduleVM != null) {
				scheduleVM.UpdateButtonStatus ();
			}

			return base.AfterReappear ();
		}


		// note: do not do the loadContent here
		// because, participantsScreen is the sub-screen of agenda
		// which is created/render even when hidden
		// which means it will always call audience api and return all the participants
		// even though we only need of the specific index only
		/// <summary>
		///   should be called at AfterPush only, not with OnAppearing
		/// </summary>
		public override async Task<Boolean> AfterPush()
		{


            // On a WebException the user sees a network-error alert. Any other exception shows the
            // generic alert and is logged with this page's type name. Both paths return false
            // without calling getPageContent, so the indicator remains.
            try
            {

                var eventParticipant = await FetchParticipants();
                getPageContent (eventParticipant);
				return true;
            }
            catch (System.Net.WebException)
            {
                await DisplayAlert(
					zalrarelEvent.GetLocalizedString("label.error"), 
					zalrarelEvent.GetLocalizedString("message.networkerror"),
					zalrarelEvent.GetLocalizedString("label.ok")					
				);

            }
            catch (Exception ex)
            {
                await DisplayAlert(
					zalrarelEvent.GetLocalizedString("label.error"), 
					zalrarelEvent.GetLocalizedString("message.unknownerror"),
					zalrarelEvent.GetLocalizedString("label.ok")
				);

                var props = new Dictionary<string, string> { { "where", this.GetType().Name } };
                App.ErrorTracker.LogException(ex, true, props);

            }

			return false;
        }

        /// <summary>
        /// Unlike AfterPush, this path shows no alert. Success hides the retry controls and failure
        /// reveals them, so the user can retry from the page itself.
        /// </summary>
        private async Task<bool> RefreshListView()
        {

            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();

                var eventParticipant = await FetchParticipants();

                this.participantList = new List<EventParticipant>();
                // An empty result still reaches updateEventParticipants, so the view is emptied
                // rather than left stale.
                if (eventParticipant.Result.Count > 0)
                {
                    this.participantList.AddRange(eventParticipant.Result);
                }

                ParticipantListView.updateEventParticipants(this.participantList, WaitingRoomMode);
                HideRefreshTab(false);

                return true;
            }
            catch (System.Net.WebException)
            {
                HideRefreshTab(true);
                return false;
            }
            catch (Exception ex)
            {
                HideRefreshTab(true);
                var props = new Dictionary<string, string> { { "where", this.GetType().Name } };
                App.ErrorTracker.LogException(ex, true, props);
                return false;
            }

        }


        /// <summary>
        /// Despite the parameter name, true makes the retry label and button visible and false
        /// hides them. Callers pass true on failure.
        /// </summary>
        private void HideRefreshTab(Boolean bHide)
        {
            if (!bHide)
            {
                RetriveLabel.IsVisible = false;
                RefreshButton.IsVisible = false;
            }
            else
            {
                RetriveLabel.IsVisible = true;
                RefreshButton.IsVisible = true;

            }

        }



        /// <summary>
        /// Each call builds a fresh list view and wires its refresh command, selection handler and
        /// refresh-button handler before swapping it into contentStl.
        /// </summary>
        private void getPageContent(EventParticipantResult eventParticipant)
        {

            ParticipantListView = new ParticipantList(zalrarelEvent);
            this.participantList.Clear();
            ParticipantListView.IsPullToRefreshEnabled = true;


            // IsRefreshing is reset after the await whatever RefreshListView returns, so the
            // spinner also stops on failure.
            ParticipantListView.RefreshCommand = new Command(async () =>
                {

                    await RefreshListView();

                    ParticipantListView.IsRefreshing = false;
                });


           
			// A null Result leaves the list empty, and the view is still updated with it.
			if (eventParticipant.Result != null) 
			{
				this.participantList.AddRange(eventParticipant.Result);
			}
           
            ParticipantListView.updateEventParticipants(this.participantList, WaitingRoomMode);

			// Click on Participant
			ParticipantListView.ItemSelected += async (sender, e) =>
			{
				// Setting SelectedItem to null below raises ItemSelected again with no selection,
				// and this check ignores that second event.
				if (e.SelectedItem != null)
				{
					var eventParticipant = e.SelectedItem as EventParticipant;
					if (eventParticipant != null)
					{
						// Clearing the selection lets the same participant be tapped again after
						// returning from the profile.
						ParticipantListView.SelectedItem = null;
                        await App.PushAsync (new ProfileScreen(eventParticipant, zalrarelEvent, partialData:false), true);
					}
				}
			};

            // Click on refresh
            RefreshButton.Clicked += (sender, e) =>
            {
                // Setting IsRefreshing first shows the same spinner as a pull gesture. The command
                // clears it once the fetch ends.
                this.ParticipantListView.IsRefreshing = true;
                ParticipantListView.RefreshCommand.Execute(null);
            };



            // Clearing contentStl removes the indicator added in initScreen. The retry controls
            // are placed above the list.
            contentStl.Children.Clear();

            contentStl.Children.Add(RetriveLabel);
            contentStl.Children.Add(RefreshButton);
            contentStl.Children.Add(ParticipantListView);


        }
	}



}
