/*
 * Builds the coloured top navigation bars of the app as horizontal StackLayouts. Navigate makes
 * the basic bar: an optional back arrow, a title, an optional right-hand view and an optional info
 * icon. HighLevelNavigationBar and MainNavigationBar each call Navigate with no back arrow, then
 * append a left "home" tab, a title or spacer, and a right-hand group of tab icons from
 * EventTab.GetTabLayout. Each tap runs through a DebounceCommand and moves between pages with
 * App.PushAsync, App.PopAsync or RemovePage. Pages that leave the stack have their BindingContext
 * cleared and are disposed if they implement IDisposable.
 */
using System;
using Microsoft.Maui.Graphics;
using rallavio;
using rallavio.Util;
using rallavio.Views;
using rallavio.Helpers;
using System.Diagnostics;
using System.Linq;

namespace rallavio
{
	public class NavigationUtil
	{
		/// <summary>
		/// Bottom padding of the bar, 5 when EventTab.Is_Smaller_Navbars is set and 0 otherwise;
		/// Navigate also subtracts it from the bar height.
		/// </summary>
		public static readonly int Padding = EventTab.Is_Smaller_Navbars ? 5 : 0;

		/// <summary>
		/// Returns a new bar on each call; the caller adds it to a page. With all arguments left at
		/// their defaults, the bar holds only the back arrow. A given titleLabel is used as is and
		/// title is then ignored. The right-hand view has its HorizontalOptions overwritten.
		/// </summary>
		public StackLayout Navigate(bool isBackShow = true, Color barColor = null, string title = null, View rightButton = null, string infoButtonLink = null, Func<bool> onBackButtonPressed = null, Label titleLabel = null)
		{
			// A null colour falls back to the app's primary colour, so barColor is non-null from
			// here on and the later luminosity calls can rely on it.
			barColor = barColor ?? Configuration.PRIMARY_APP_COLOR;
			// Very dark colours are lifted by 0.1 luminosity, capped at 1; for example 0.05
			// becomes 0.15. The back button and info link then derive from the lifted colour.
			if (barColor.GetLuminosity() < 0.1)
			{
				//Adjust for really dark colors
				barColor = barColor.WithLuminosity(Math.Min(barColor.GetLuminosity() + 0.1f, 1f));
			}
			// With Padding 5, the bar asks for a height of MainNavigationBarSize - 5 and keeps 5
			// of it as bottom padding.
			var mainGrid = new StackLayout
			{
				Spacing = 4,
				Padding = new Thickness(0, 0, 0, Padding),
				Orientation = StackOrientation.Horizontal,
				HeightRequest = EventTab.MainNavigationBarSize - Padding,
				MinimumHeightRequest = EventTab.MainNavigationBarSize - Padding,
				BackgroundColor = barColor,
				HorizontalOptions = LayoutOptions.Fill
			};
			
			if (isBackShow)
			{
				var backimage = new Image()
				{
					HeightRequest = EventTab.MainNavigationBarImageSize,
					Source = ImageSource.FromFile("white_arrow.png"),
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center
				};

				var backLayout = new ContentView 
				{ 
					BackgroundColor = barColor.WithLuminosity(Math.Max(0, barColor.GetLuminosity() - 0.1f)),
					HeightRequest = EventTab.MainNavigationBarSize, WidthRequest = EventTab.MainNavigationBarSize,
					Padding = new Thickness(0, (EventTab.MainNavigationBarSize - EventTab.MainNavigationBarImageSize) / 2),
					Content = backimage,
					StyleId = ButtonUtil.RETURN_BACK
				};
				
				mainGrid.Children.Add(backLayout);
				var backTg = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				// A handler result of true means it handled the back press, and the bar then does
				// nothing more. A result of false, or no handler at all, pops the current page.
				backTg.Command = new DebounceCommand(async () =>
				{
					var result = onBackButtonPressed?.Invoke();
					if (onBackButtonPressed != null && result != false) return;
					// Clearing the command before the pop means a further tap on this arrow does
					// nothing. The bar therefore pops at most once.
					backTg.Command = null;
					// The animate flag comes from PlatformHelper.OnPlatform: true on iOS, false on
					// Android and Windows.
					await App.PopAsync(PlatformHelper.OnPlatform(iOS: true, android: false, windows: false));
				});
				backLayout.GestureRecognizers.Add(backTg);
			}

			// A title label is built only when no label is passed and the title has visible text;
			// a whitespace-only title gives no label.
			if (titleLabel == null && !string.IsNullOrWhiteSpace(title))
			{
				titleLabel = new Label
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					Text = title,
					TextColor = Colors.White,
					FontSize = AppUtil.FontSize14,
					FontAttributes = FontAttributes.Bold,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center
				};
			}
			if (titleLabel != null)
			{
				mainGrid.Children.Add(titleLabel);
				if (rightButton == null)
				{
					// Without a right-hand view, an empty BoxView of at least bar width takes the
					// right-hand slot next to the expanding title.
					mainGrid.Children.Add(new BoxView { MinimumWidthRequest = EventTab.MainNavigationBarSize, HorizontalOptions = LayoutOptions.End });
				}
				else
				{
					rightButton.HorizontalOptions = LayoutOptions.End;
					mainGrid.Children.Add(rightButton);
				}
			}
			else if (rightButton != null)
			{
				// With no title, this expanding BoxView absorbs the free width so the right-hand
				// view is pushed to the far end of the bar.
				mainGrid.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand });
				rightButton.HorizontalOptions = LayoutOptions.End;
				mainGrid.Children.Add(rightButton);
			}

			if (!string.IsNullOrEmpty(infoButtonLink))
			{
				// Glyph code rendered through the FontAwesome font family set below; font
				// auto-scaling is off, so the icon keeps size 22.
				const string info = "\uF05A";
				var infoGrid = new Label
				{
					Text = info,
					FontSize = 22,
					Margin = new Thickness(11),
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.End,
					FontFamily = Views.Fonts.FontAwesome,
					FontAutoScalingEnabled = false,
					TextColor = Colors.White
				};
				// The tap opens infoButtonLink through LinkManager, passing the bar colour as
				// adjusted above.
				var infoTg = new TapGestureRecognizer { Command = new DebounceCommand(async () => await LinkManager.Instance.NavigateToLink(null, infoButtonLink, barColor ?? Configuration.PRIMARY_APP_COLOR)) };
				infoGrid.GestureRecognizers.Add(infoTg);
				mainGrid.Children.Add(infoGrid);
			}
			return mainGrid;
		}

		/// <summary>
		/// Builds the bar used outside a specific event, coloured by the app's primary colour. The
		/// left tab depends on activeTab and fromCommunity, then comes the title, and the right
		/// group holds only a chat tab. activeTab must not be null, because Equals is called on it.
		/// </summary>
		public static StackLayout HighLevelNavigationBar(INavigation Navigation, string activeTab = "home", bool fromCommunity = false, Color communityColor = null, string title = "")
		{
			var stack = new NavigationUtil().Navigate(false, Configuration.PRIMARY_APP_COLOR);
			StackLayout tabs = new StackLayout() { Spacing = 4, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, Orientation = StackOrientation.Horizontal };
			bool onHome = activeTab == "home";
			// Left tab background, 0.1 luminosity darker than the primary colour and clamped at 0,
			// matching the back button shade in Navigate.
			Color eventbackgroundcolor = Configuration.PRIMARY_APP_COLOR.WithLuminosity(Math.Max(0, Configuration.PRIMARY_APP_COLOR.GetLuminosity() - 0.1f));
			
			// Only on the home tab, outside a community, is the left tab shown as the active-home
			// image that returns by popping.
			if (onHome && !fromCommunity)
            {
				var evneza = new Image
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					WidthRequest = EventTab.MainNavigationBarSize,
					BackgroundColor = eventbackgroundcolor,
					Source = ImageSource.FromFile("myevneza_active.png"),
                    StyleId = ButtonUtil.EVNEZA_HOMEPAGE
                };
				var evneZaTab = EventTab.GetTabLayout(evneza, isVisible: true,
					activeIcon: false, badgePropertyName: null, barColor: Configuration.PRIMARY_APP_COLOR);
				var navEvneZaScreen = new TapGestureRecognizer {NumberOfTapsRequired = 1};
				navEvneZaScreen.Command = new DebounceCommand(async () => {
					// Writes the type name of each page in the navigation stack to the debug
					// output before popping.
					foreach (var page in App.Navigation.Navigation.NavigationStack)
					{
						Debug.WriteLine("Page nav stack: "+page.GetType().Name);
					}

					// Cleared so a second tap cannot pop a further page.
					navEvneZaScreen.Command = null;
					// The popped page is detached from its data and disposed if it supports
					// IDisposable.
					var p = await App.PopAsync(PlatformHelper.OnPlatform(iOS: true, android: false, windows: false));
					if (p != null)
					{
						p.BindingContext = null;
						(p as IDisposable)?.Dispose();
					}
				});
				evneZaTab.GestureRecognizers.Add(navEvneZaScreen);
				stack.Children.Add(evneZaTab);
            }
			else if (fromCommunity)
			{
				var evneza = new Image
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					WidthRequest = EventTab.MainNavigationBarSize,
					Source = ImageSource.FromFile("community.png"),
					BackgroundColor = eventbackgroundcolor,
				};
				var evneZaTab = EventTab.GetTabLayout(evneza, isVisible: true,
					activeIcon: false, badgePropertyName: null, barColor: Configuration.PRIMARY_APP_COLOR);
				var navEvneZaScreen = new TapGestureRecognizer();
				// In the community case the pop is always animated, unlike the platform-dependent
				// flag used in the home case.
				navEvneZaScreen.Command = new DebounceCommand(async () => await App.PopAsync(true));
				evneZaTab.GestureRecognizers.Add(navEvneZaScreen);
				stack.Children.Add(evneZaTab);
			}

			else
			{
				var eventImage = new Image
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					WidthRequest = EventTab.MainNavigationBarSize,
					BackgroundColor = eventbackgroundcolor,
					Source = ImageSource.FromFile("eventhome.png"),
                    StyleId = ButtonUtil.EVENT_HOMEPAGE
                };
				// This branch is reached only when activeTab is not "home", so the active-icon
				// argument here is false.
				var homeTab = EventTab.GetTabLayout(eventImage, isVisible: true, activeTab.Equals("home"), badgePropertyName: null, barColor: Configuration.PRIMARY_APP_COLOR);
				var navEventScreen = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				navEventScreen.Command = new DebounceCommand(async () => await App.PopAsync(true));
				homeTab.GestureRecognizers.Add(navEventScreen);
				stack.Children.Add(homeTab);
			}

            stack.Children.Add(new Label {

				HeightRequest = EventTab.MainNavigationBarSize,
				Text = title,
				TextColor = Colors.White,
				FontSize = AppUtil.FontSize14,
				FontAttributes = FontAttributes.Bold,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center
			});

			// The chat tab shows the UnreadChatCount badge. It gets no tap handler while chat is
			// the active tab, so tapping it then does nothing.
			var chatTab = EventTab.GetTabLayout("eventchat.png", isVisible: false, activeTab.Equals("chat"), badgePropertyName: "UnreadChatCount", barColor: Configuration.PRIMARY_APP_COLOR);
			chatTab.StyleId = ButtonUtil.EVENT_CHAT;
			var navChat = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navChat.Command = new DebounceCommand(async () =>
			{
				await App.PushAsync(new ChatListScreen(null), true);
			});
			if (!activeTab.Equals("chat")) chatTab.GestureRecognizers.Add(navChat);
			tabs.Children.Add(chatTab);

			// The width fits the icons plus 4-unit spacing between them: (size + 4) * count - 4.
			// One tab gives exactly size; two give 2 * size + 4.
			tabs.WidthRequest = tabs.MinimumWidthRequest = (EventTab.MainNavigationBarSize + 4) * tabs.Children.Count - 4;
			stack.Children.Add(tabs);
			return stack;
		}

		/// <summary>
		/// Builds an event's bar, coloured by the event's primary colour. zalrarelEvent and its settings
		/// must be non-null.
		/// </summary>
		public static StackLayout MainNavigationBar(INavigation Navigation, Event zalrarelEvent, string activeTab = "home", bool fromCommunity = false, Color communityColor = null)
		{
			// The bar has no back arrow and takes the event's own primary colour, after Navigate's
			// adjustment for very dark colours.
			var stack = new NavigationUtil().Navigate(false, zalrarelEvent.PrimaryColor);
			StackLayout tabs = new StackLayout() { Spacing = 4, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, Orientation = StackOrientation.Horizontal };
			tabs.BindingContext = zalrarelEvent;
			// The whole right-hand tab group is shown or hidden by the event's "joined" property
			// through this binding.
			tabs.SetBinding(VisualElement.IsVisibleProperty, "joined");
			bool onHome = activeTab == "home";
			Color eventbackgroundcolor = zalrarelEvent.PrimaryColor.WithLuminosity(Math.Max(0, zalrarelEvent.PrimaryColor.GetLuminosity() - 0.1f));
			// The left tab has three cases: home outside a community shows the return-to-main-home
			// tab, a community shows the community tab, and any other tab shows the event home
			// tab. Each pops one page.
			if (onHome && !fromCommunity)
			{
				var evneza = new Image
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					WidthRequest = EventTab.MainNavigationBarSize,
					BackgroundColor = eventbackgroundcolor,
					Source = ImageSource.FromFile("myEvneZa.png"),
					StyleId = ButtonUtil.EVNEZA_HOMEPAGE
				};
				var evneZaTab = EventTab.GetTabLayout(evneza, isVisible: true,
					activeIcon: false, badgePropertyName: null, barColor: zalrarelEvent.PrimaryColor);
				var navEvneZaScreen = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				navEvneZaScreen.Command = new DebounceCommand(async () =>
				{
					foreach (var page in App.Navigation.Navigation.NavigationStack)
					{
						Debug.WriteLine("Page nav stack: " + page.GetType().Name);
					}

					// Cleared before popping so a repeated tap cannot pop a second page.
					navEvneZaScreen.Command = null;
					var p = await App.PopAsync(PlatformHelper.OnPlatform(iOS: true, android: false, windows: false));
					if (p != null)
					{
						p.BindingContext = null;
						(p as IDisposable)?.Dispose();
					}
				});
				evneZaTab.GestureRecognizers.Add(navEvneZaScreen);
				stack.Children.Add(evneZaTab);
			}
			else if (fromCommunity)
			{
				var evneza = new Image
                {
                    HeightRequest = EventTab.MainNavigationBarSize,
                    WidthRequest = EventTab.MainNavigationBarSize,
					Source = ImageSource.FromFile("community.png"),
					BackgroundColor = eventbackgroundcolor,
				};
				var evneZaTab = EventTab.GetTabLayout(evneza, isVisible: true,
					activeIcon: false, badgePropertyName: null, barColor: zalrarelEvent.PrimaryColor);
				var navEvneZaScreen = new TapGestureRecognizer();
				navEvneZaScreen.Command = new DebounceCommand(async () => await App.PopAsync(PlatformHelper.OnPlatform(iOS: true, android: false, windows: false)));
				evneZaTab.GestureRecognizers.Add(navEvneZaScreen);
				stack.Children.Add(evneZaTab);
			}

			
			else
			{
				var eventImage = new Image
				{
					HeightRequest = EventTab.MainNavigationBarSize,
					WidthRequest = EventTab.MainNavigationBarSize,
					BackgroundColor = eventbackgroundcolor,
					Source = ImageSource.FromFile("eventhome.png"),
                    StyleId = ButtonUtil.EVENT_HOMEPAGE
                };
				var homeTab = EventTab.GetTabLayout(eventImage, isVisible: true, activeTab.Equals("home"), badgePropertyName: null, barColor: zalrarelEvent.PrimaryColor);
				var navScreen = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				navScreen.Command = new DebounceCommand(async () =>
				{
					// Goes back from an event sub-screen to the page below it, then detaches and
					// disposes the popped page.
					var p = await App.PopAsync(PlatformHelper.OnPlatform(iOS: true, android: false, windows: false));
					if (p != null)
					{
						p.BindingContext = null;
						(p as IDisposable)?.Dispose();
					}
				});
				homeTab.GestureRecognizers.Add(navScreen);
				stack.Children.Add(homeTab);
			}

			// A zero-width expanding spacer that pushes the tab group to the right edge of the
			// bar.
			stack.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand, WidthRequest = 0 });

			var detailsTab = EventTab.GetTabLayout("Deelnemers_icon.png", isVisible: false, activeTab.Equals("participants"), badgePropertyName: null, barColor: zalrarelEvent.PrimaryColor);
			var navDetails = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navDetails.Command = new DebounceCommand(async () =>
			{
				// After a successful push from a non-home tab, the page below the new one is
				// removed. Tab screens thus replace each other instead of piling up. For example,
				// a stack [A, B] with B the current tab becomes [A, B, C] and then [A, C].
				if (await App.PushAsync(new ParticipantsScreen(zalrarelEvent)) && !onHome)
				{
					var views = App.Navigation.Navigation.NavigationStack;
					// Index Count - 2 is the page directly under the one just pushed.
					var toRemove = views[views.Count - 2];
					App.Navigation.Navigation.RemovePage(toRemove);
					toRemove.BindingContext = null;
					(toRemove as IDisposable)?.Dispose();
				}
			});
			// The active tab gets no handler, so tapping it does not push a second copy of the
			// current screen.
			if (!activeTab.Equals("participants")) detailsTab.GestureRecognizers.Add(navDetails);


			
			var scheduleTab = EventTab.GetTabLayout("eventschedules.png", isVisible: false, activeTab.Equals("schedule"), badgePropertyName: null, barColor: zalrarelEvent.PrimaryColor);
			var navSchedule = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navSchedule.Command = new DebounceCommand(async () =>
			{
				if (await App.PushAsync(new ScheduleScreen(zalrarelEvent)) && !onHome)
				{
					var views = App.Navigation.Navigation.NavigationStack;
					var toRemove = views[views.Count - 2];
					App.Navigation.Navigation.RemovePage(toRemove);
					toRemove.BindingContext = null;
					(toRemove as IDisposable)?.Dispose();
				}
			});
			if (!activeTab.Equals("schedule")) scheduleTab.GestureRecognizers.Add(navSchedule);
			
			//QA
			var qaTab = EventTab.GetTabLayout("event_qa.png", isVisible: false, activeTab.Equals("qa"), badgePropertyName: "UnreadQACount", barColor: zalrarelEvent.PrimaryColor);
			var navQa = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navQa.Command = new DebounceCommand(async () =>
			{
				if (await App.PushAsync(new EventQuestionScreen(zalrarelEvent)) && !onHome)
				{
					var views = App.Navigation.Navigation.NavigationStack;
					var toRemove = views[views.Count - 2];
					App.Navigation.Navigation.RemovePage(toRemove);
					toRemove.BindingContext = null;
					(toRemove as IDisposable)?.Dispose();
				}
			});
			if (!activeTab.Equals("qa")) qaTab.GestureRecognizers.Add(navQa);

			//chat
			var chatTab = EventTab.GetTabLayout("eventchat.png", isVisible: false, activeTab.Equals("chat"), badgePropertyName: "UnreadChatCount", barColor: zalrarelEvent.PrimaryColor);
			chatTab.StyleId = ButtonUtil.EVENT_CHAT;
			var navChat = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navChat.Command = new DebounceCommand(async () =>
			{
				if (await App.PushAsync(new ChatListScreen(zalrarelEvent)) && !onHome)
				{
					var views = App.Navigation.Navigation.NavigationStack;
					var toRemove = views[views.Count - 2];
					App.Navigation.Navigation.RemovePage(toRemove);
					toRemove.BindingContext = null;
					(toRemove as IDisposable)?.Dispose();
				}
			});
			if (!activeTab.Equals("chat")) chatTab.GestureRecognizers.Add(navChat);

			//MEETINGS
			var meetingsTab = EventTab.GetTabLayout("eventmeeting.png", false, activeTab.Equals("meetings"), badgePropertyName: "UnconfirmedMeetingsCount", barColor: zalrarelEvent.PrimaryColor);
			meetingsTab.StyleId = ButtonUtil.MEETING_ICON;
			var navMeetings = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			navMeetings.Command = new DebounceCommand(async () =>
			{
				if (await App.PushAsync(new MeetingsScreen(zalrarelEvent, null, true)) && !onHome)
				{
					var views = App.Navigation.Navigation.NavigationStack;
					var toRemove = views[views.Count - 2];
					App.Navigation.Navigation.RemovePage(toRemove);
					toRemove.BindingContext = null;
					(toRemove as IDisposable)?.Dispose();
				}
			});
			if (!activeTab.Equals("meetings")) meetingsTab.GestureRecognizers.Add(navMeetings);

			// Tabs are added in a fixed order: schedule, Q&A, participants, chat, then meetings.
			// Event settings and QAEnabled decide which of these appear, and chat is always
			// included.
			if (!zalrarelEvent.settings.disable_schedule)
			{
				tabs.Children.Add(scheduleTab);
			}
			if (zalrarelEvent.QAEnabled)
            {
				tabs.Children.Add(qaTab);
			}
			if (!zalrarelEvent.settings.disable_participants_list)
			{
				tabs.Children.Add(detailsTab);
			}
			tabs.Children.Add(chatTab);
			if (!zalrarelEvent.settings.disable_meetings)
			{
				tabs.Children.Add(meetingsTab);
			}

			// Uses the same width formula as in HighLevelNavigationBar, so five tabs need 5 * size
			// + 16.
			tabs.WidthRequest = tabs.MinimumWidthRequest = (EventTab.MainNavigationBarSize + 4) * tabs.Children.Count - 4;
			stack.Children.Add(tabs);

			return stack;
		}
	}
}
