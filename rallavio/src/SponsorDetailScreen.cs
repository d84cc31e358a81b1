/*
 * Shows the detail page for one sponsor or exhibitor item of an event. The constructor builds the
 * parts that need no network: a navigation bar with an optional favorite button, a scroll view
 * that holds a spinner, and the tag chips. AfterPush fetches the item by id when it has no item
 * yet and sends a view-tracking message. It then replaces the spinner with the full layout: header
 * image or logo, title, location, sessions, description, tags, website/email/map buttons, content
 * links and contacts. BuildPresentationsLayout fills the sessionsLayout that AfterPush created and
 * refills linkedProgramItems, which the favorite button's handler reads.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.Helpers;
using rallavio.Models;
using rallavio.Util;
using rallavio.Views.Components;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace rallavio
{
	public class SponsorDetailScreen : ZALRARELContentPage
	{
		StackLayout parentLayout, tagLayout;
		StackLayout navigationLayout, sponsorImageLayout, sponsorDescriptionLayout, locationLayout, sessionsLayout;
		StackLayout sponsorTitleLayout;
		View sponsorWebLayout, sponsorEmailLayout, sponsorViewMapLayout;
		WebView browser;
		PromotionalItem sponsorItem;
		ScrollView scrollView;
		Event zalrarelEvent;
		/// <summary>
		/// Program items linked to this sponsor through its presentations. BuildPresentationsLayout
		/// replaces this list, and the favorite handler favorites every item in it, so it stays
		/// empty until sessions have loaded.
		/// </summary>
		List<EventSchedule> linkedProgramItems = new List<EventSchedule>();
		int sponsorId;
		/// <summary>
		/// Used for the title text and for contact rows. The configured app color is the default.
		/// </summary>
		public Microsoft.Maui.Graphics.Color PrimaryColor = Configuration.PRIMARY_APP_COLOR;

		public SponsorDetailScreen(PromotionalItem sponsorList, Event ev, ExhibitorsResult exhibitorsResult = null) {
			initialize(sponsorList, ev, exhibitorsResult);
		}

		void initialize(PromotionalItem sponsorList, Event ev, ExhibitorsResult exhibitorsResult = null) {
			sponsorItem = sponsorList;
			zalrarelEvent = ev;
			NavigationPage.SetHasNavigationBar(this, false);
			EventTabButton favEventTabButton = null;

			if (sponsorList != null)
			{
				var favoriteButton = new rallavio.Views.Components.FavoriteButton
				{
					HeightRequest = EventTab.MainNavigationBarImageSize,
					WidthRequest = EventTab.MainNavigationBarImageSize,
					UnselectedColor = Colors.White,
					BindingContext = sponsorList,
				};

				// The button is visible only while the bound item's Is_exhibitor is true, and its
				// selected state follows the item's Is_Favorite.
				favoriteButton.SetBinding(VisualElement.IsVisibleProperty, "Is_exhibitor");
				favoriteButton.SetBinding(rallavio.Views.Components.FavoriteButton.SelectedProperty, "Is_Favorite");

				favEventTabButton = EventTab.GetTabLayout(favoriteButton);

				//event handling
				favoriteButton.Clicked += async (object? source, TappedEventArgs args) =>
				{
					var service = Util.AppSessionUtil.getEvnezaService();
					try
					{
						if (sponsorItem.Is_Favorite)
						{
							await service.DeleteFavoriteSponsorAsync(sponsorItem);
						}
						else
						{
							await service.FavoriteSponsorAsync(sponsorItem);

							//also favorite linked programmes
							foreach (EventSchedule programItem in linkedProgramItems)
							{
								await service.FavoriteProgramAsync(programItem);
							}
						}
					}
					catch (WebException e)
					{

					}
					catch (Exception e)
					{
						var data = new Dictionary<string, string>
							{
								{ "where", this.GetType().Name }
							};
						App.ErrorTracker.LogException(e, true, data);
					}
				};
			}

			var category = "";
			if (!string.IsNullOrWhiteSpace(sponsorItem.Category))
			{
				category = sponsorItem.Category;
			}

			// The category text goes to the navigation bar and stays empty when the item's
			// category is blank or whitespace.
			navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, category, favEventTabButton);

			ActivityIndicator activityIndicator = new ActivityIndicator
			{
				IsEnabled = true,
				IsRunning = true,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};

			// The spinner stays as the scroll content until AfterPush assigns parentLayout to
			// scrollView.Content.
			scrollView = new ScrollView
			{
				Content = new ContentView
				{
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					Content = activityIndicator
				},
				BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.Fill,
			};

			// Filled here with tag chips and attached under the description in AfterPush.
			tagLayout = new StackLayout
			{
				Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, 0, 10),
				Orientation = StackOrientation.Vertical,
			};

			if (sponsorList?.tags != null && sponsorList.tags.Count > 0)
			{
				foreach (var categoryItem in sponsorList.tags)
				{
					var tagLabel = new Label
					{
						Text = categoryItem.name.ToUpper(),
						TextColor = AppUtil.COLOR_TEXT,
						FontSize = AppUtil.FontSizeSmall,
						Margin = new Thickness(0, 2, 0, 0),
					};
					// This local shadows the tagLayout field, so inside the loop the plain name
					// means this category's wrap row, while this.tagLayout means the field that
					// collects every category.
					var tagLayout = new WrapLayout
					{
						Margin = new Thickness(0, 5, 0, 5),
					};

					foreach (var t in categoryItem.options)
					{
						// Dark gray is kept when no color is found. Otherwise the color comes from
						// an option with the same name under a category with the same name in
						// exhibitorsResult. The break ends only the search within one category, so
						// if a later category has the same name and a matching option, its color
						// wins.
						Microsoft.Maui.Graphics.Color color = Colors.DarkGray;

						if (exhibitorsResult != null && exhibitorsResult.tags != null)
						{
							foreach (var tagCategory in exhibitorsResult.tags)
							{
								if (tagCategory.name == categoryItem.name)
								{
									foreach (var f in tagCategory.options)
									{
										if (f.name == t)
										{
											color = ViewUtil.parseColor(f.color);
											break;
										}
									}
								}
							}
						}

						tagLayout.Children.Add(new ContentView
						{
							Padding = new Thickness(6, 2),
							Margin = new Thickness(0, 0, 4, 3),
							BackgroundColor = color,
							Content = new Label
							{
								Text = t,
								TextColor = Colors.White,
								FontSize = AppUtil.FontSizeSmall,
							}
						});
					}

					// Each category adds two children in order: its upper-cased name label, then
					// its wrap row of chips.
					this.tagLayout.Children.Add(tagLabel);
					this.tagLayout.Children.Add(tagLayout);
				}
			}

			// The navigation bar sits above the scroll view, which AfterPush later fills.
			Content = new ParentStackLayout
			{
				Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
				Spacing = AppUtil.SPACE_UNIT / 2,
				Children = { navigationLayout, scrollView }
			};
		}

		public override async Task<bool> AfterPush()
		{
			var service = Util.AppSessionUtil.getEvnezaService();

			// The item is loaded by id only when a positive id is set and no item was passed in.
			if (sponsorId > 0 && sponsorItem == null)
			{
				try
				{
					sponsorItem = await service.GetExhibitorAsync(zalrarelEvent.id, sponsorId);
				}
				catch (WebException webException)
				{
					CapturedWebException = ExceptionDispatchInfo.Capture(webException);
				}
				catch (Exception normalException)
				{
					CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
				}

				// If ProcessException returns true for the captured error, AfterPush returns false
				// and builds nothing.
				if (await ProcessException(true, true))
				{
					return false;
				}
			}

			// StartNew with an async lambda yields a nested task, and only the outer one is
			// awaited. The page build therefore continues once the lambda reaches its first await,
			// without waiting for the tracking call, and every failure from that call is
			// swallowed.
			await Task.Factory.StartNew(async () =>
			{
				try
				{
					await AppUtil.DoWithRetryAsync(service.SendTrackingMessage(DateTime.UtcNow, zalrarelEvent.id, "exhibitor", "view", sponsorItem.Id, null, null));
				}
				catch
				{

				}
			});

			//parent layout
			parentLayout = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness(0),
				VerticalOptions = LayoutOptions.Fill
			};

			Label locLabel = new Label
			{
				Text = sponsorItem.Location,
				TextColor = AppUtil.COLOR_EXTRA_TEXT,
				FontSize = 14
			};

			//location stack
			locationLayout = new StackLayout
			{
				BackgroundColor = Colors.White,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			locationLayout.Children.Add(locLabel);
			locationLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, AppUtil.SPACE_UNIT);

			//image and text (intro) of location
			sponsorImageLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};

			sponsorDescriptionLayout = new StackLayout
			{
				BackgroundColor = Configuration.WEBVIEW_CONTENT_BACKGROUND_COLOR,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_1, 0),
			};

			// These placeholders are replaced by real buttons below and are added to the page only
			// when their conditions hold.
			sponsorWebLayout = new StackLayout
			{
				HeightRequest = 40
			};

			sponsorEmailLayout = new StackLayout
			{
				HeightRequest = 40
			};

			sponsorViewMapLayout = new StackLayout
			{
				HeightRequest = 40,
			};

			//sponsors detail main part
			Layout sponsorDetailLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			TapGestureRecognizer tgrWeblayout = new TapGestureRecognizer();
			TapGestureRecognizer tgrEmaillayout = new TapGestureRecognizer();
			TapGestureRecognizer tgrMaplayout = new TapGestureRecognizer();

			//Show the name nicely on screen along with the logo if any.
			sponsorTitleLayout = new StackLayout
			{
				BackgroundColor = Colors.White,
				Orientation = StackOrientation.Horizontal,
				Spacing = 10,
				Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
				Children =
				{
					new Label
					{
						Text = sponsorItem.Name,
						TextColor = PrimaryColor,
						FontSize = AppUtil.FontSize17,
						FontAttributes = FontAttributes.Bold,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalTextAlignment = TextAlignment.Center,
						VerticalOptions = LayoutOptions.Center
					}
				}
			};

			// A details image replaces sponsorDetailLayout with a header image. Without one, the
			// layout stays hidden and the small logo, if any, is placed at the end of the title
			// row.
			if (!string.IsNullOrWhiteSpace(sponsorItem.DetailsImageUrl))
			{
				sponsorDetailLayout = HeaderUtil.setHeaderImageFromUri(sponsorItem.DetailsImageUrl);
			}
			else
			{
				sponsorDetailLayout.IsVisible = false;

				if (!string.IsNullOrWhiteSpace(sponsorItem.Image_url))
				{
					sponsorTitleLayout.Children.Add(new Image
					{
						HeightRequest = 40,
						Source = sponsorItem.Image_url,
						HorizontalOptions = LayoutOptions.End
					});
				}
			}

			if (!AppUtil.IsEmptyText(sponsorItem.Description))
			{
				var views = ViewUtil.FormatHTMLString(sponsorItem.Description, zalrarelEvent);
				foreach (var item in views)
				{
					sponsorDescriptionLayout.Children.Add(item);
				}
			}

			// The website button is built and wired only when a hyperlink exists, matching the
			// check that adds it further down.
			if (!string.IsNullOrWhiteSpace(sponsorItem.Hyperlink))
			{
				sponsorWebLayout = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.website.visit"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent, 0);
				tgrWeblayout.Command = new DebounceCommand(async () =>
				{
					await LinkManager.Instance.NavigateToLink(zalrarelEvent, sponsorItem.Hyperlink, zalrarelEvent.PrimaryColor);
				});

				sponsorWebLayout.GestureRecognizers.Add(tgrWeblayout);
			}

			// The email button is always built but shown only when WithEmail is true. Tapping it
			// pushes an email dialog prepared for this sponsor's id.
			sponsorEmailLayout = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.email.send"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent, 0);
			tgrEmaillayout.Command = new DebounceCommand(async () =>
			{
				//email
				EmailDialog popup = new EmailDialog();
				popup.GetPopUp(sponsorItem.Id, "sponsor", zalrarelEvent);
				await Navigation.PushAsync(popup);
			});
			sponsorEmailLayout.GestureRecognizers.Add(tgrEmaillayout);

			// The map button is built under the same On_Map condition that adds it below.
			if (sponsorItem.On_Map == true)
			{
				sponsorViewMapLayout = ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("sponsor.view.on.map"), true, false, zalrarelEvent.SecondaryColor, Colors.White, Colors.Transparent, 0);
				tgrMaplayout.Command = new DebounceCommand(async () =>
				{
					// When PopTo yields null, a new map screen is pushed with this sponsor passed
					// in.
					var page = await App.PopTo<EventMapScreen>(true);

					if (page == null)
					{
						await Navigation.PushAsync(new EventMapScreen(zalrarelEvent, true, sponsorItem));
					}
				});
				sponsorViewMapLayout.GestureRecognizers.Add(tgrMaplayout);
			}

			//parent layout
			parentLayout.Children.Add(sponsorDetailLayout);
			// Order on screen: header, title, location, sessions (if any), description, tags, then
			// the action buttons, each followed by a 1-pixel box.
			parentLayout.Children.Add(sponsorTitleLayout);
			parentLayout.Children.Add(locationLayout);

			if (sponsorItem.HasPresentations())
			{
				// The gray background shows through the 1-unit spacing between children as divider
				// lines. The spinner child stays until BuildPresentationsLayout clears it after
				// the program loads.
				sessionsLayout = new StackLayout()
				{
					Padding = new Thickness(0, 1),
					BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("a8a8a8"),
					Spacing = 1,
					Children = { new ActivityIndicator() }
				};
				parentLayout.Children.Add(sessionsLayout);
			}

			parentLayout.Children.Add(sponsorDescriptionLayout);
			parentLayout.Children.Add(tagLayout);


			// The location label is removed when the location is blank, leaving only the padded
			// white strip.
			if (string.IsNullOrWhiteSpace(sponsorItem.Location))
			{
				locationLayout.Children.Remove(locLabel);
			}

			if (!string.IsNullOrWhiteSpace(sponsorItem.Hyperlink))
			{
				parentLayout.Children.Add(sponsorWebLayout);
				parentLayout.Children.Add(new BoxView() { HeightRequest = 1 });
			}

			if (sponsorItem.WithEmail)
			{
				parentLayout.Children.Add(sponsorEmailLayout);
				parentLayout.Children.Add(new BoxView() { HeightRequest = 1 });
			}

			if (sponsorItem.On_Map)
			{
				parentLayout.Children.Add(sponsorViewMapLayout);
				parentLayout.Children.Add(new BoxView() { HeightRequest = 1 });
			}

			// Each content link frame is stacked in a wrapping column flex layout, with grow set
			// to 1.
			if (sponsorItem?.content_links?.Count > 0)
			{
				//default direction is vertical
				FlexLayout flexLayout = new FlexLayout
				{
					HorizontalOptions = LayoutOptions.Fill,
					Margin = 5,
					Direction = FlexDirection.Column,
					Wrap = FlexWrap.Wrap,
					JustifyContent = FlexJustify.Start,
					AlignItems = FlexAlignItems.Stretch,
					AlignContent = FlexAlignContent.SpaceAround
				};

				foreach (var contentLink in sponsorItem.content_links)
				{
					var frame = ViewUtil.GetContenLinkFrame(contentLink, zalrarelEvent.PrimaryColor, zalrarelEvent.SecondaryColor);
					flexLayout.Add(frame);
					FlexLayout.SetGrow(frame, 1);
				}

				parentLayout.Children.Add(flexLayout);
			}

			//wrap in scrollview
			scrollView.Content = parentLayout;

			//load sessions
			if (sponsorItem.HasPresentations())
			{
				await BuildPresentationsLayout(sponsorItem);
			}

			//load contacts
			var contacts = sponsorItem.contacts;
			// Contacts are fetched only when the item has none attached and has a participant
			// query.
			if (contacts == null && sponsorItem.Participant_Query != null)
			{
				try
				{
					contacts = new List<EventParticipant>();
					var evnezaService = Util.AppSessionUtil.getEvnezaService();
					// Only the first non-empty key is used because of the break. For a query {"":
					// a, "k": v}, the empty key is skipped, participants are fetched with v, and
					// only those for which Matches("k", v) is true are kept.
					foreach (var key in sponsorItem.Participant_Query.Keys)
					{
						if (!string.IsNullOrEmpty(key))
						{
							var val = sponsorItem.Participant_Query[key];
							var eventParticipantsResult = await evnezaService.GetEventParticipantsAsync(sponsorItem.Event_id, AppUtil.ParticipantsFilter.query, val, false, null, false);
							var eventParticipants = eventParticipantsResult.Result;
							foreach (var p in eventParticipants)
							{
								if (p.Matches(key, val))
								{
									contacts.Add(p);
								}
							}
							break;
						}
					}
				}
				catch (WebException webException)
				{
					CapturedWebException = ExceptionDispatchInfo.Capture(webException);
				}
				catch (Exception normalException)
				{
					CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
				}

				// The result is ignored, so the page still completes after a failed lookup.
				// Contacts added before the failure are still shown.
				await ProcessException(false, true);
			}

			if (contacts != null && contacts.Count > 0)
			{
				parentLayout.Children.Add(new BoxView() { HeightRequest = AppUtil.SPACE_UNIT });
				// A header button labeled with the localized contacts text, followed by one
				// tappable participant row per contact.
				parentLayout.Children.Add(ViewUtil.getOneImageButtonLayoutRedesign(zalrarelEvent.GetLocalizedString("label.exhibitor.contacts"), true, false, Colors.White, zalrarelEvent.PrimaryColor, Colors.Transparent, 0, false));

				StackLayout contactsLayout = new StackLayout()
				{
					Padding = new Thickness(0, 1),
					BackgroundColor = Colors.White,
				};

				foreach (var contact in contacts)
				{
					var participantStackLayout = new ParticipantStackLayout(PrimaryColor, false);
					participantStackLayout.BindingContext = contact;
					TapGestureRecognizer programTapGestureRecognizer = new TapGestureRecognizer()
					{
						Command = new DebounceCommand(async () =>
						{
							// Each row opens the profile of the contact captured for that
							// iteration.
							await App.Navigation.PushAsync(new ProfileScreen(contact, zalrarelEvent, true));
						}),
					};
					participantStackLayout.GestureRecognizers.Add(programTapGestureRecognizer);
					contactsLayout.Children.Add(participantStackLayout);
				}

				parentLayout.Children.Add(contactsLayout);
			}

			//add spacing to scroll up
			parentLayout.Children.Add(new BoxView()
			{
				VerticalOptions = LayoutOptions.FillAndExpand
			});

			return true;
		}

		/// <summary>
		/// Fills sessionsLayout with one session summary per distinct program, followed by one
		/// summary per distinct speaker. It reads the sponsorItem field rather than its parameter
		/// and needs sessionsLayout to have been created by AfterPush first.
		/// </summary>
		async Task BuildPresentationsLayout(PromotionalItem promotionalItem)
		{
			    var service = Util.AppSessionUtil.getEvnezaService();

			//start clear
			CapturedNormalException = null;
			CapturedWebException = null;

			try
			{
				//get all programitems
				var schedulesResult = await service.GetEventProgramAsync(zalrarelEvent);

				//start building
				sessionsLayout.Children.Clear();

				//reset dictionary
				var speakers = new Dictionary<int, Speaker>();
				var speakerSessionDict = new Dictionary<int, bool>();

				linkedProgramItems = new List<EventSchedule>();

				foreach (var presentationItem in sponsorItem.presentations)
				{
					// The first program whose id matches the presentation's program id is picked
					// from the full event program.
					var programItem = schedulesResult.Response.Result.Where(programItem => programItem.id == presentationItem.program.id).FirstOrDefault();
					// Sessions are deduplicated by program id. Two presentations of program 12
					// with speakers 3 and 5 give one session view and two speaker entries.
					if (!speakerSessionDict.ContainsKey(presentationItem.program.id))
					{
						SpeakerProgramSessionSummary contentView = new SpeakerProgramSessionSummary(zalrarelEvent, schedulesResult.Response);
						contentView.BindingContext = new SpeakerSession
						{
							programItem = programItem,
						};

						sessionsLayout.Children.Add(contentView);
						speakerSessionDict[presentationItem.program.id] = true;
						linkedProgramItems.Add(programItem);
					}

					var speakerId = presentationItem.speaker.speaker_id;
					// Speakers with an id of zero or less are skipped. Each remaining speaker is
					// recorded once, on their first presentation.
					if (speakerId > 0)
					{
						if (!speakers.ContainsKey(speakerId))
						{
							// The speaker record from the program's sessions that is linked to
							// this sponsor is preferred. If there is none, a Speaker is built from
							// the presentation's id, name and photo.
							var speaker = programItem.GetSpeakerSessions(speakerId).FindAll(obj => obj.linked_sponsor_id == sponsorItem.Id).FirstOrDefault();
							if (speaker != null)
							{
								speakers[speakerId] = speaker;
							}
							//else if speaker has not this sponsor
							else
							{
								speakers[speakerId] = new Speaker { id = speakerId, name = presentationItem.speaker.name, photo_url = presentationItem.speaker.photo_url };
							}
						}
					}
				}

				//build speakers view
				foreach (var speaker in speakers.Values)
				{
					var speakerSummaryView = new SpeakerSummaryView(zalrarelEvent);
					speakerSummaryView.BindingContext = speaker;
					sessionsLayout.Children.Add(speakerSummaryView);
				}
			}
			catch (WebException webException)
			{
				CapturedWebException = ExceptionDispatchInfo.Capture(webException);
			}
			catch (Exception normalException)
			{
				CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
			}
			await ProcessException(true, true);
		}
	}
}
