/*
 * Builds a screen for managing meeting availability for one event: a navigation header, an info
 * panel, a tab bar of days and a scrollable slot area, all bound to a
 * ManageMeetingAvailabilityViewModel. The constructor installs the view model as BindingContext
 * and then builds the views in _init. OnAppearing starts loading through the view model. AfterPush
 * subscribes to the view model's property changes, so that each new DayButtonModels value rebuilds
 * the day tabs through getPageContent.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using rallavio.Converters;
using Microsoft.Maui;
using rallavio.Util;

namespace rallavio
{
    public class ManageMeetingAvailabilityScreen : ZALRARELContentPage																																					
	{
	    private Event zalrarelEvent;
		private Layout navigationLayout;
		private TabBar<DateTime> daysTabBar;
		private List<TabBarButton> _dayButtons;
		private ManageMeetingAvailabilityViewModel viewModel;

		private ScrollView scrollView;
		private View noSlotsError;
		private Color primaryColor;

		/// <summary>
		/// selectDay is handed to the view model as SelectedDay and may be null.
		/// </summary>
		public ManageMeetingAvailabilityScreen(Event _event, DateTime? selectDay = null)
        {
	        this.zalrarelEvent = _event;
	        this.viewModel = new ManageMeetingAvailabilityViewModel(AppSessionUtil.getEvnezaService(),
			new DialogService(this))
	        { Event = _event, SelectedDay = selectDay};
	        // The path bindings created in _init ("DataRequester", "SlotGrid", "NoSlotsError",
	        // "SelectedSlot") name properties on this view model, which the child views inherit as
	        // their context.
	        this.BindingContext = viewModel;
			_init();
        }

		private void _init()
		{
			// The event's primary color tints both the navigation bar and the no-slots tip.
			primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);

			this.scrollView = new ScrollView
			{
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			NavigationPage.SetHasNavigationBar(this, false);

			navigationLayout = new NavigationUtil().Navigate(true, primaryColor, zalrarelEvent.GetLocalizedString("label.manage-availability")
			                                                                         );

			RequestStateView requestStateView = new RequestStateView(true);
			requestStateView.SetBinding(BindingContextProperty, "DataRequester");

			daysTabBar = new TabBar<DateTime>
			{
				HeightRequest = AppUtil.TAB_BAR_HEIGHT,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			noSlotsError = ViewUtil.TipLayout(zalrarelEvent.GetLocalizedString("label.no-appointment-times"),
				primaryColor);
			// Shown or hidden from the view model's NoSlotsError property.
			noSlotsError.SetBinding(IsVisibleProperty, "NoSlotsError");

			var meetingsGrid = new MeetingSlotGrid()
				{ show_in_user_timezone = zalrarelEvent.show_in_user_timezone };
			// The grid and the request-state view each take a sub-object of the view model as
			// their own binding context, rather than the page's context.
			meetingsGrid.SetBinding(BindingContextProperty, "SlotGrid");
			// Visibility follows SelectedSlot through IsNullConverter.
			meetingsGrid.SetBinding(IsVisibleProperty, "SelectedSlot", converter: new IsNullConverter());

			var info = new Label
			{
				FontSize = AppUtil.FontSize14,
				TextColor = AppUtil.COLOR_TEXT,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = viewModel.Event.GetLocalizedString("description.manage-availability")
			};

			var layout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
			};
			layout.Children.Add(info);

			// The event timezone label is added only when times are shown in event time and the
			// user's offset differs. If show_in_user_timezone is true, the label is skipped
			// whatever the offset.
			if (!zalrarelEvent.show_in_user_timezone && !zalrarelEvent.IsUserOnSameOffset())
			{
				var eventTimezone = new Label()
				{
					Text = "Timezone: " + zalrarelEvent.event_timezone,
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.End,
					FontSize = AppUtil.FontSizeSmall,
					FontAttributes = FontAttributes.None,
					TextColor = Color.FromRgb(69, 68, 68)
				};
				layout.Children.Add(eventTimezone);
			}

			ContentView infoLayout = new ContentView
			{
				Content = layout,
				Padding = new Thickness(13),
				BackgroundColor = Colors.White
			};

			var slotsLayout = new StackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 0,
				Children = {
					new BoxView { Color = Colors.White, BackgroundColor = Colors.White, HeightRequest = 5},
					requestStateView,
					meetingsGrid,
					noSlotsError
				}
			};
			scrollView.Content = slotsLayout;

			this.Content = new ParentStackLayout()
			{
				Spacing = 0,
				Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
				Children =
				{
					navigationLayout,
					infoLayout,
					daysTabBar,
					scrollView
				}
			};
		}

		public override Task<bool> AfterPush()
		{
			// The subscription is made inside a task started by the task factory, and that task's
			// result is always true.
			return Task.Factory.StartNew(() =>
			{
				viewModel.PropertyChanged += (sender, e) =>
				{
					// Only a change of DayButtonModels rebuilds the tabs; other property changes
					// are ignored here.
					if (e.PropertyName == nameof(viewModel.DayButtonModels))
					{
						getPageContent();
					}
				};
				return true;
			});
		}

		protected override async void OnAppearing()
		{
 		    base.OnAppearing();
			// LoadData runs every time the page appears, not only on the first display.
			await viewModel.LoadData();
		}

		/// <summary>
		/// Rebuilds the day tabs from scratch: a fresh wrapper and a fresh button list replace the
		/// previous ones, so repeated calls do not pile up buttons.
		/// </summary>
		private void getPageContent()
		{
			var wrapper = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 1,
				HeightRequest = AppUtil.TAB_BAR_HEIGHT
			};
			_dayButtons = new List<TabBarButton>();

			foreach (var buttonModel in viewModel.DayButtonModels)
			{
				var tabBarButton = new TabBarButton(zalrarelEvent.SecondaryColor, zalrarelEvent.language);
				tabBarButton.BindingContext = buttonModel;
				// Each button's Command binds to its own day model, so tapping a tab runs that
				// model's command.
				tabBarButton.SetBinding(TabBarButton.CommandProperty, "Command");
				wrapper.Children.Add(tabBarButton);
				_dayButtons.Add(tabBarButton);
			}

			// Replacing the tab bar's Content drops the buttons made by any earlier call.
			daysTabBar.Content = wrapper;
		}
	}
}
