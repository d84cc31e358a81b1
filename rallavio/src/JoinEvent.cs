/*
 * Builds the page that shows an event before the user joins it: a header image, date and time
 * rows, location rows, an optional meeting button and sign-up HTML, all in a scroll view above a
 * bottom stack of action controls. The constructor creates each view and keeps the ones whose
 * visibility changes later in readonly fields. It then calls CheckEventSignUpOptions, which reads
 * the join deadline, Allow_Join_From_Parent, Signup_Url and networking_enabled to decide which of
 * the join/leave buttons, sign-up button, private-event banner and access-code link are shown.
 * GetLocationText builds the address line for the location block.
 */
using System;
using rallavio.Util;
using rallavio.Views.Components;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Color = Microsoft.Maui.Graphics.Color;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
using Grid = Microsoft.Maui.Controls.Grid;
using Image = Microsoft.Maui.Controls.Image;
using Label = Microsoft.Maui.Controls.Label;
using StackLayout = Microsoft.Maui.Controls.StackLayout;
using Uri = System.Uri;

namespace rallavio
{
	public class JoinEvent : ZALRARELContentPage
	{
		/// <summary>
		/// Source of every label and rule on the page; the constructor, GetLocationText and
		/// CheckEventSignUpOptions all read it.
		/// </summary>
		private readonly Event _zalrarelEvent;
		private readonly ActivityIndicator _indicator;
		private readonly View _goToEventLayout;
		/// <summary>
		/// _privateEventLayout is never part of _buttonLayout; it only enters the page when
		/// CheckEventSignUpOptions inserts it into _eventDescription.
		/// </summary>
		private readonly Button _signUpLayout, _privateEventLayout;
		private readonly ContentView _addCodeLayout;
		private readonly StackLayout _buttonLayout, _eventDescription;

		public JoinEvent(Event _event, Color primColor)
		{
			_zalrarelEvent = _event;
			NavigationPage.SetHasNavigationBar(this, false);

			// The tap recognizer is attached to the whole bar, so a tap anywhere on it pops this
			// page.
			Layout bar = new NavigationUtil().Navigate(true, primColor, _zalrarelEvent.GetLocalizedString("label.event"),
				null, null, null, null);
			// close action
			bar.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new DebounceCommand(async () => { await App.PopAsync(); })
			});

			_indicator = new ActivityIndicator { IsRunning = false, IsVisible = false };

			// Row 0 of this grid holds the date block and row 1 the location block, both in column
			// 0.
			Grid download_grid = new Grid
			{
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				},
				RowSpacing = 0,
				Padding = 15,
				BackgroundColor = Colors.White
			};

			Grid event_info_body = new Grid
			{
				RowSpacing = 0,
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				},
				ColumnSpacing = 15,
				Padding = new Thickness(0, 0, 0, 5),
				RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				}
			};
			// A multi-day event needs a third row at index 2 for the separate end date/time label.
			if (_zalrarelEvent.start.Date != _zalrarelEvent.end.Date)
			{
				event_info_body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}

			Grid clock_grid = new Grid
			{
				RowSpacing = 0,
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				},
				ColumnSpacing = 15,
				Padding = new Thickness(0, 5, 0, 0),
				RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				}
			};
			ColorizedImage clock_image = new ColorizedImage
			{
				HeightRequest = 15, VerticalOptions = LayoutOptions.Center,
				Color = Colors.DarkGray, Source = "calendar_icon.png"
			};
			Label date_start_lbl = new Label
			{
				Text = _zalrarelEvent.ShortDateString.ToUpper(), TextColor = Colors.Black,
				FontSize = 14, FontAttributes = FontAttributes.Bold
			};

			string date_timeLb = "";
			// Same-day example: a Monday the 5th from 09:00 to 17:30 gives "MONDAY 5  09:00 -
			// 17:30". A multi-day event shows only the start here, as "MONDAY\t5 - 09:00", and its
			// end goes on row 2.
			if (_zalrarelEvent.start.Date.Equals(_zalrarelEvent.end.Date))
			{
				date_timeLb = $"{_zalrarelEvent.start.DayOfWeek.ToString().ToUpper()} " +
				               $"{_zalrarelEvent.start.Day.ToString()}".ToUpper() +
				               $"  {_zalrarelEvent.start.TimeOfDay.ToString(@"hh\:mm")} - {_zalrarelEvent.end.TimeOfDay.ToString(@"hh\:mm")}".ToUpper();
			}
			else
			{
				date_timeLb = $"{_zalrarelEvent.start.DayOfWeek.ToString().ToUpper()}" +
				              $"\t{_zalrarelEvent.start.Day.ToString()}".ToUpper() +
				              $" - {_zalrarelEvent.start.TimeOfDay.ToString(@"hh\:mm")}";
			}
			Label date_start_time = new Label
			{
				Text = date_timeLb, TextColor = Colors.Gray, Opacity = 1, FontSize = 13
			};

			event_info_body.Add(clock_image, 0, 0);
			event_info_body.Add(date_start_lbl, 1, 0);
			event_info_body.Add(date_start_time, 1, 1);

			// The icon spans every filled row (three for multi-day, two otherwise) so it stays
			// vertically centred beside all the date labels.
			if (_zalrarelEvent.start.Date != _zalrarelEvent.end.Date)
			{
				Label date_end_time = new Label
				{
					Text = $"{_zalrarelEvent.end.DayOfWeek.ToString().ToUpper()}" +
					       $"\t{_zalrarelEvent.end.Day.ToString()}".ToUpper() +
					       $" - {_zalrarelEvent.end.TimeOfDay.ToString(@"hh\:mm")}", TextColor = Colors.Gray, Opacity = 1,
					FontSize = 13
				};

				event_info_body.Add(date_end_time, 1, 2);
				Grid.SetRowSpan(clock_image, 3);
			}
			else
			{
				Grid.SetRowSpan(clock_image, 2);
			}

			Image location_image = new Image { HeightRequest = 15, VerticalOptions = LayoutOptions.Center, Source = "globe.png" };
			Label location_lbl = new Label
			{
				Text = _zalrarelEvent.location_name.ToUpper(), TextColor = Colors.Black,
				FontSize = 14, FontAttributes = FontAttributes.Bold
			};

			Label location_location_lbl = new Label {TextColor = Colors.Gray, Opacity = 1, FontSize = 13};
			string location = GetLocationText();
			// GetLocationText returns "" only when address and city are both empty; the second
			// line is then hidden and its Text stays unset.
			if (location == "")
			{
				location_location_lbl.IsVisible = false;
			}
			else
			{
				location_location_lbl.Text = location;
			}

			clock_grid.Add(location_image, 0, 0);
			clock_grid.Add(location_lbl, 1, 0);
			clock_grid.Add(location_location_lbl, 1, 1);

			Grid.SetRowSpan(location_image, 2);

			// Because the second label's Text is left unset when there is no address, the whole
			// location block is hidden only when the location name is empty as well.
			if (string.IsNullOrEmpty(location_location_lbl.Text) && string.IsNullOrEmpty(location_lbl.Text))
			{
				clock_grid.IsVisible = false;
			}

			download_grid.Add(event_info_body, 0, 0);
			download_grid.Add(clock_grid, 0, 1);

			// Child order matters: header image at index 0, indicator at 1, download_grid at 2.
			// CheckEventSignUpOptions inserts the private banner at index 3, which is ahead of the
			// optional meeting button and HTML added below.
			_eventDescription = new StackLayout
			{
				VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { HeaderUtil.setHeaderImageFromUri(_zalrarelEvent.logo_url), _indicator, download_grid },
				BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
				Spacing = 0
			};

			if (_zalrarelEvent.IsAgendaItem() && !string.IsNullOrEmpty(_zalrarelEvent.meeting_link))
			{
				AgendaSessionContentButton meetLinkJoinbutton =
					new AgendaSessionContentButton(_zalrarelEvent, primColor)
					{
						HeightRequest = 45, Margin = new Thickness(AppUtil.LEFT_MARGIN_1, 15, AppUtil.RIGHT_MARGIN_2, 15)
					};
				// The meeting button is shown or hidden by a "joined" property on whatever binding
				// context it receives, not by CheckEventSignUpOptions.
				meetLinkJoinbutton.SetBinding(IsVisibleProperty, new Binding("joined"));
				_eventDescription.Children.Add(meetLinkJoinbutton);
			}

			if (!AppUtil.IsEmptyText(_zalrarelEvent.signup_html))
			{
				StackLayout noteLayout = new StackLayout { VerticalOptions = LayoutOptions.Fill, Padding = new Thickness(10) };

				// The formatted HTML views are appended in the order they are returned, inside a
				// padded stack.
				foreach (View aLayout in ViewUtil.FormatHTMLString(_zalrarelEvent.signup_html, _zalrarelEvent))
				{
					noteLayout.Children.Add(aLayout);
				}

				_eventDescription.Children.Add(new ContentView
				{
					BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR, VerticalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(0, 15, 0, 0), Content = noteLayout
				});
			}

			_goToEventLayout = EventHome.CreateJoinLeaveButtons(_zalrarelEvent, this, _indicator);

			_goToEventLayout.BindingContext = _zalrarelEvent; // to make visibility binding working
			_goToEventLayout.Margin = 0;

			_signUpLayout = new ZALRARELButton
			{
				Text = _zalrarelEvent.GetLocalizedString("label.event-signup"),
				TextColor = Colors.White,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Command = new DebounceCommand(async () =>
				{
					// With a missing or blank sign-up URL the tap does nothing.
					if (string.IsNullOrWhiteSpace(_event.Signup_Url))
					{
						return;
					}

					// A malformed URL throws from the Uri constructor, and launch failures throw
					// too; both are swallowed, so the tap just has no effect.
					try
					{
						await Launcher.OpenAsync(new Uri(_event.Signup_Url));
					}
					catch (Exception)
					{
						// ignored
					}
				}),
				BackgroundColor = primColor, BorderColor = primColor,
				VerticalOptions = LayoutOptions.End
			};

			// This button has no Command; it only marks the event as private.
			_privateEventLayout = new ZALRARELButton
			{
				Text = _zalrarelEvent.GetLocalizedString("label.event.private"),
				TextColor = Colors.White,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Colors.DarkRed
			};

			_addCodeLayout = new ContentView
			{
				Padding = new Thickness(10),
				Content = new UnderLineLabel(_zalrarelEvent.GetLocalizedString("label.have-registered"), AppUtil.FontSize14,
					Color.FromArgb("#9b9a9a"))
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					VerticalOptions = LayoutOptions.End
				}
			};
			// Tapping the underlined text opens ExplainEventCodeCommunity for the same event and
			// colour.
			_addCodeLayout.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new DebounceCommand(async () =>
				{
					await App.PushAsync(new ExplainEventCodeCommunity(_zalrarelEvent, primColor));
				})
			});

			_buttonLayout = new StackLayout
			{
				Padding = 0,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.End,
				Spacing = 0,
				Children = {_goToEventLayout, _signUpLayout, _addCodeLayout}
			};

			// Must run after _buttonLayout and _eventDescription are built, because it changes
			// their visibility, padding and children.
			CheckEventSignUpOptions();

			ScrollView scrollView = new ScrollView
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = _eventDescription
			};

			// The navigation bar sits at the top, the scroll view takes the remaining height, and
			// the button stack is pinned at the bottom.
			Content = new StackLayout
			{
				Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
				Spacing = 0,
				Children = { bar, scrollView, _buttonLayout },
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR
			};
		}

		/// <summary>
		/// Uppercases and joins whichever of address and city are non-empty. Example: "1 Main St"
		/// and "Springfield" give "1 MAIN ST, SPRINGFIELD"; if only the city is set, the result is
		/// "SPRINGFIELD"; if neither is set, it is "".
		/// </summary>
		private string GetLocationText()
		{
			if (string.IsNullOrEmpty(_zalrarelEvent.location_address) && string.IsNullOrEmpty(_zalrarelEvent.location_city))
			{
				return "";
			}

			if (!string.IsNullOrEmpty(_zalrarelEvent.location_address) && string.IsNullOrEmpty(_zalrarelEvent.location_city))
			{
				return _zalrarelEvent.location_address.ToUpper();
			}

			if (string.IsNullOrEmpty(_zalrarelEvent.location_address) && !string.IsNullOrEmpty(_zalrarelEvent.location_city))
			{
				return _zalrarelEvent.location_city.ToUpper();
			}

			return _zalrarelEvent.location_address.ToUpper() + ", " + _zalrarelEvent.location_city.ToUpper();
		}

		/// <summary>
		/// Sets the visibility of the bottom controls from the join deadline and sign-up settings;
		/// it is called once, from the constructor.
		/// </summary>
		private void CheckEventSignUpOptions()
		{
			// Sign-up options apply only while the deadline is strictly in the future; a deadline
			// equal to or before now falls through to the branch that hides everything.
			if (DateTime.Compare(_zalrarelEvent.join_deadline_utc.UtcDateTime, DateTime.UtcNow) > 0)
			{
				switch (_zalrarelEvent.Allow_Join_From_Parent)
				{
					// When joining is allowed from the parent, only the join/leave buttons keep
					// their own visibility, which comes from CreateJoinLeaveButtons and the
					// binding context set above.
					case true:
						_signUpLayout.IsVisible = false;
						_addCodeLayout.IsVisible = false;
						_privateEventLayout.IsVisible = false;
						break;
					case false:
						// A private event has no sign-up URL but has networking enabled; the user
						// can only reach it through the access-code link.
						if (String.IsNullOrEmpty(_zalrarelEvent.Signup_Url) && _zalrarelEvent.networking_enabled)
						{
							// private event
							_privateEventLayout.IsVisible = true;
							_goToEventLayout.IsVisible = false;
							_signUpLayout.IsVisible = false;
							_addCodeLayout.IsVisible = true;
							// The bottom bar stays visible for private events so the access-code
							// link in it can be reached.
							_buttonLayout.IsVisible = true;
							// Index 3 places the banner directly under the date and location grid.
							_eventDescription.Children.Insert(3, _privateEventLayout);
						}
						else if (!_zalrarelEvent.networking_enabled && !String.IsNullOrEmpty(_zalrarelEvent.Signup_Url))
						{
							// Event without Buddies or matching
							_goToEventLayout.IsVisible = false;
							// This branch is for an event with a sign-up URL and networking
							// disabled: only the external sign-up button remains.
							_signUpLayout.IsVisible = true;
							_addCodeLayout.IsVisible = false;
							_privateEventLayout.IsVisible = false;
						}
						else // Event with Buddies or matching
						{
							// The remaining cases are networking enabled with a URL (sign-up
							// button and code link shown) and neither set (both hidden, leaving
							// the bar empty). Only this branch adds padding to the bottom stack.
							_privateEventLayout.IsVisible = false;
							_goToEventLayout.IsVisible = false;
							_buttonLayout.Padding = AppUtil.SPACE_UNIT;
							_signUpLayout.IsVisible = !string.IsNullOrWhiteSpace(_zalrarelEvent.Signup_Url);
							_addCodeLayout.IsVisible = _zalrarelEvent.networking_enabled;
						}

						break;
				}
			}
			else
			{
				// Once the deadline has passed, the whole bottom stack is hidden along with each
				// control in it.
				_privateEventLayout.IsVisible = false;
				_goToEventLayout.IsVisible = false;
				_signUpLayout.IsVisible = false;
				_addCodeLayout.IsVisible = false;
				_buttonLayout.IsVisible = false;
			}
		}
	}
}
