/*
 * Builds a MAUI page that shows one event participant's profile. It shows a header image with
 * their avatar, and the viewer's own avatar beside it for non-speaker profiles of other people.
 * Below come the name, position and company, the bio HTML and extra profile fields, chat, invite
 * and meeting actions, contact links, and, for speakers, their program sessions. The constructor
 * stores its inputs, builds the navigation bar and a scrolling content stack, then calls
 * RenderScreen, which clears and refills contentLayout from the user field. AfterPush and
 * OnRefresh both go through GetUserData. It may re-fetch the participant and re-render, then fills
 * the speaker session list that RenderScreen created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using FFImageLoading.Transformations;
using System.Net;
using rallavio.camera.services;
using System.Windows.Input;
using rallavio.Extensions;
using System.Runtime.ExceptionServices;
using rallavio.Views;
using rallavio.Views.Components;

namespace rallavio
{
    public class ProfileScreen : ZALRARELContentPage
    {
        #region data members
        /// <summary>
        /// Participant being shown. GetUserData replaces it after a successful fetch, and
        /// RenderScreen binds it as the page BindingContext, which the invite and meeting commands
        /// read back.
        /// </summary>
        private EventParticipant user;
        /// <summary>
        /// Spinner that is the only child of contentLayout until the first RenderScreen clears it.
        /// </summary>
        private ActivityIndicator indicator;
        private Layout navigationLayout;
         
        /// <summary>
        /// The event's configured primary color, or the app default when no event is given; it
        /// tints the header image, the labels, the buttons and the action grid.
        /// </summary>
        private Color primaryColor;
        /// <summary>
        /// Vertical stack inside the ScrollView. RenderScreen clears it and re-adds every section
        /// on each call, so nothing added elsewhere survives a re-render.
        /// </summary>
        private StackLayout contentLayout;
        /// <summary>
        /// Created only when the profile is a speaker and replaced on every render. GetUserData
        /// skips loading sessions while it is null.
        /// </summary>
        private StackLayout speakerSessionLayout; 
        /// <summary>
        /// When true, and an event and a positive user_id exist, GetUserData re-fetches the
        /// participant before rendering the rest. It is reset to false after that fetch.
        /// </summary>
        private bool partialData;
        private EventSlider eventSlider;
        /// <summary>
        /// Id of the program item the profile was opened from; 0 means it was not opened from the
        /// schedule.
        /// </summary>
        private int _scheduleContextId;
        /// <summary>
        /// May be null for an app-level profile. Many branches below then fall back to app-wide
        /// colors, strings and behavior.
        /// </summary>
        private Event zalrarelEvent;
        #endregion

        #region Constructor
        /// <summary>
        /// The page is built and rendered synchronously from the given participant. Network loading
        /// waits until AfterPush or OnRefresh.
        /// </summary>
        public ProfileScreen(EventParticipant user, Event _event, bool partialData = false, int scheduleContextId = 0)
        {
            this._scheduleContextId = scheduleContextId;
            this.partialData = partialData;
            indicator = new ActivityIndicator();
            this.user = user;
            this.zalrarelEvent = _event;
            // The spinner is visible from the start, because contentLayout shows only it until
            // RenderScreen replaces the children.
            ViewUtil.ShowIndicator(indicator);
            if (_event != null)
            {
                // Reads settings.primary_color, so a non-null event is expected to carry settings.
                primaryColor = ViewUtil.parseColor(_event.settings.primary_color);
            }
            else
            {
                primaryColor = Configuration.PRIMARY_APP_COLOR;
            }
            NavigationPage.SetHasNavigationBar(this, false);
            FavoriteButton favoriteButton = null;
            // A favorite toggle is offered only when viewing someone other than the signed-in
            // user, and only outside a schedule context.
            if (AppSessionUtil.getEvnezaService().CurrentUser.Id != user.Id && scheduleContextId == 0)
            {
                favoriteButton = new FavoriteButton
                {
                    Margin = new Thickness(0, 0, 5, 0),
                    Selected = user.Is_favorite,     
                    UnselectedColor = Colors.White

                };
                // The button's look flips at once. The service call is then chosen by the
                // participant's Is_favorite flag: true removes the favorite, false adds it. The
                // participant comes from the click args' Parameter rather than the user field, and
                // nothing is sent if it is not an EventParticipant.
                favoriteButton.Clicked += (sender, e) =>
                {
                    var favButton = sender as FavoriteButton;
                    if (favButton!=null)
                    {
                        favButton.Selected = !favButton.Selected;
                        EventParticipant participant = e.Parameter as EventParticipant;
                        if (participant != null)
                        {
                            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                            try
                            {
                                if (participant.Is_favorite)
                                {
                                    evnezaService.DeleteFavoriteEventParticipantAsync(participant);
                                }
                                else
                                {                                    
                                    evnezaService.FavoriteEventParticipantAsync(participant);
                                }
                            }
                            catch (WebException wexc)
                            {

                            }
                            catch (Exception exc)
                            {                                                              
                                // Tags the logged exception with the runtime class name, so
                                // reports show which screen raised it.
                                Dictionary<string, string> options = new Dictionary<string, string>() { { "where", this.GetType().Name } };
                                App.ErrorTracker.LogException(exc,true, options);                                
                            }
                        }
                    }
                };
            }

            // The bar title is left empty when the page was opened from a schedule item. The
            // favorite button, if any, goes into the bar.
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor,
                scheduleContextId == 0 ? GetLocalizedString("label.contact.information") : "",
                favoriteButton);
           
            contentLayout = new StackLayout()
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.SPACE_UNIT),
                Children = { indicator }
            };

            // The navigation bar stays fixed while only contentLayout scrolls beneath it.
            Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children = { navigationLayout, new ScrollView {VerticalOptions = LayoutOptions.FillAndExpand, Content = contentLayout } }
            };
            // Renders the data already passed in, so the page has content before any refresh from
            // the server.
            RenderScreen();
        }
        #endregion
        /// <summary>
        /// Prefers the event's own translations; without an event it uses the app-wide message
        /// table.
        /// </summary>
        private string GetLocalizedString(string key)
        {
            if (zalrarelEvent != null)
            {
                return zalrarelEvent.GetLocalizedString(key);
            }
            else
            {
                return MessageUtil.getValue(key);
            }
        }

        /// <summary>
        /// Forces partialData so the participant is fetched again. It then marks the participant
        /// list screen to be refreshed too, since favorites or profile details may have changed.
        /// </summary>
        public async override Task OnRefresh()
        {
            partialData = true;
            await GetUserData();
            this.MarkToBeRefreshed<ParticipantsScreen>();
        }

        /// <summary>
        /// Runs in two phases. The first optionally reloads the participant and re-renders. The
        /// second loads the event program and lists this person's speaker sessions.
        /// </summary>
        async Task GetUserData()
        {
            if(partialData && zalrarelEvent != null && user.user_id > 0)
            {
                EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                // Makes at most three attempts, and only a WebException leads to another one,
                // after a two-second pause. Example: two WebExceptions followed by a success means
                // attempts 0 and 1 fail, and attempt 2 assigns user. Three WebExceptions leave
                // user unchanged after about six seconds of waiting.
                int tries = 0;
                do
                {
                    try
                    {
                        user = await evnezaService.GetEventParticipantAsync(zalrarelEvent.id, user.user_id);
                        break;
                    }
                    catch (NotFoundException)
                    {
                        break; //We receive a not found exception when the participant deleted the event, we want to continue showing the data that we already have.
                    }
                    catch(WebException webException)
                    {
                        await Task.Delay(2000);
                    }
                    catch (Exception exc)
                    {
                        break; //We want to continue showing the data that we already have.
                    }
                    ++tries;
                } while (tries < 3);

                // The page is re-rendered even when every attempt failed, using whatever user
                // holds at this point.
                RenderScreen();
                // Cleared so that a later AfterPush does not fetch again unless OnRefresh sets the
                // flag.
                partialData = false;
            }

            // speakerSessionLayout exists only after RenderScreen drew a speaker. This phase
            // therefore runs only for speakers, and always after the first render.
            if (speakerSessionLayout != null && user.speaker_id > 0)
            {
                EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                // Resets both captured exceptions so that ProcessException below sees only a
                // failure from this load.
                CapturedNormalException = null;
                CapturedWebException = null;

                try
                {
                    APIResponse<EventScheduleResult> apiResponse = await evnezaService.GetEventProgramAsync(zalrarelEvent, false);
                    // Keeps program items that list this speaker, sorted by start, then order,
                    // then name. Each becomes a SpeakerSession holding the item and this speaker's
                    // roles in it. The query is deferred and runs in the foreach below.
                    IEnumerable<SpeakerSession> speakerSessions = apiResponse.Response.Result.Where(programItem => programItem.HasSpeakerId(user.speaker_id)).OrderBy(programItem => programItem.start).ThenBy(programItem => programItem.order).ThenBy(programItem => programItem.name).Select(programItem => new SpeakerSession { programItem = programItem, speakers = programItem.GetSpeakerSessions(user.speaker_id) });
                    // Removes the activity indicator placeholder that RenderScreen put in the
                    // list, as well as any rows from an earlier load.
                    speakerSessionLayout.Children.Clear();
                    foreach (var speakerSession in speakerSessions)
                    {
                        // Each row gets the event and the full program response, not just its own
                        // item.
                        SpeakerProgramSessionSummary speakerProgramSessionSummary = new(zalrarelEvent, apiResponse.Response);

                        // The session the user came from is shown but disabled, so tapping it
                        // cannot open the same item again.
                        if (speakerSession.programItem.id == _scheduleContextId)
                        {
                            speakerProgramSessionSummary.IsEnabled = false;
                            (speakerProgramSessionSummary.Children.Last() as View).IsVisible = false; //Hide the arrow
                        }
                        speakerProgramSessionSummary.BindingContext = speakerSession;
                        speakerSessionLayout.Children.Add(speakerProgramSessionSummary);
                    }
                }
                catch (WebException webex)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(webex);
                }
                catch (Exception exc)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(exc);
                }
                // Called on success as well; with both captured exceptions null, there is nothing
                // for it to report.
                await ProcessException(showMessage: true, shouldGoBack: true);
            }
        }

        /// <summary>
        /// Loading happens after the page is on the navigation stack, so the first render is
        /// already visible while the requests run.
        /// </summary>
        public async override Task<bool> AfterPush()
        {
            await GetUserData();
            return true;
        }

        #region private methods
        /// <summary>
        /// Rebuilds all content from the user field. It also sets BindingContext, which the invite
        /// and meeting commands cast back to EventParticipant when tapped.
        /// </summary>
        private void RenderScreen()
        {
            BindingContext = user;

            // A speaker profile changes the header layout. The header image gets no image source,
            // the selfie moves to x 72 instead of 145, and the viewer's avatar and the label
            // margin column are left out.
            bool isSpeaker = user.speaker_id > 0;

            #region selfie and profile color
            int profileImageSize = 248; // 72 * 3 + 32
            ColorizedImage profileBackImage = new ColorizedImage
            {
                WidthRequest = profileImageSize, HeightRequest = 106,
            };
            profileBackImage.Color = primaryColor;
            if (!isSpeaker)
            {
                profileBackImage.Source = "userProfileBack.png";
            }

            // A 100×100 circular avatar cached for 30 days, retried once after five seconds, with
            // placeholder images while loading and on error.
            CachedImage selfieImage = new CachedImage { HeightRequest = 100, WidthRequest = 100, CacheDuration = TimeSpan.FromDays(30), RetryCount = 1, RetryDelay = 5000, DownsampleToViewSize = true, LoadingPlaceholder = "placeholder.png", ErrorPlaceholder = "no_avatar.png" };
            selfieImage.Transformations.Add(new CircleTransformation() { });
            if(!string.IsNullOrWhiteSpace(user.Image_url))
            {
                selfieImage.Source = user.Image_url;
                // The tap opens Image_full_url rather than the thumbnail URL. It is registered
                // only when a thumbnail URL exists.
                var selfieTap = new TapGestureRecognizer() { Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new FullImageView(user.Image_full_url, zalrarelEvent != null ? zalrarelEvent.PrimaryColor : Configuration.PRIMARY_APP_COLOR,
                        MimeType.Photo, false, "",false), true);
                }) };
                
                selfieImage.GestureRecognizers.Add(selfieTap);
            }
            

            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            User currentUser = evnezaService.CurrentUser;

            // The signed-in user's avatar, with the same image settings as the selfie. It is
            // placed only on other people's non-speaker profiles.
            CachedImage currentUserImaage = new CachedImage { HeightRequest = 100, WidthRequest = 100, CacheDuration = TimeSpan.FromDays(30), RetryCount = 1, RetryDelay = 5000, DownsampleToViewSize = true, LoadingPlaceholder = "placeholder.png", ErrorPlaceholder = "no_avatar.png" };
            currentUserImaage.Transformations.Add(new CircleTransformation() { });
            if (!string.IsNullOrWhiteSpace(currentUser.Image_url))
            {
                currentUserImaage.Source = currentUser.Image_url;
            }

            AbsoluteLayout selfieLayout = new AbsoluteLayout { Children = { profileBackImage } };
            selfieLayout.HorizontalOptions = LayoutOptions.Center;

            // Positions inside the 248-wide header. A non-speaker selfie spans x 145 to 245, with
            // the viewer's avatar at x 3 to 103 on the left. A speaker selfie spans 72 to 172,
            // roughly centered.
            var selfieX = 145;
            if (isSpeaker)
            {
                selfieX = 72;
            }

            AbsoluteLayoutExtensions.Add(selfieLayout, selfieImage, new Microsoft.Maui.Graphics.Point(selfieX, 3));
            if (currentUser.Id != user.Id && !isSpeaker)
            {
                AbsoluteLayoutExtensions.Add(selfieLayout, currentUserImaage, new Microsoft.Maui.Graphics.Point(3, 3));
            }

            #endregion

            var userName = LabelUtil.createLabel(user.Fullname, Font.SystemFontOfSize(AppUtil.FontSize15), primaryColor);
            var userProfession = LabelUtil.createLabel(user.Position, Font.SystemFontOfSize(AppUtil.FontSizeDetails), AppUtil.COLOR_EXTRA_TEXT);
            var userCompany = LabelUtil.createLabel(user.Company, Font.SystemFontOfSize(AppUtil.FontSizeDetails), AppUtil.COLOR_EXTRA_TEXT);

            userName.HorizontalTextAlignment = TextAlignment.Center;
            userProfession.HorizontalTextAlignment = TextAlignment.Center;
            userCompany.HorizontalTextAlignment = TextAlignment.Center;

            #region User information layout
            // Worked numbers for a non-speaker: picXMargin = (160 − 106) / 2 = 27 and layoutWidth
            // = 248 + 2·27 = 302. The margin column is then 302 − 160 = 142 wide, which shifts the
            // 160-wide labels under the right-hand selfie.
            int labelWidth = 160;
            int picWidth = 106; // selfie width
            int picXMargin = (labelWidth - picWidth) / 2;
            int layoutWidth = profileImageSize + 2 * picXMargin;
            if (isSpeaker)
            {
                labelWidth = profileImageSize;
                layoutWidth = profileImageSize;
            }

            // Three auto-height rows hold the name, position and company, in that order.
            Grid labelLayout = new Grid
            {
                Padding = new Thickness(0, 0, 0, 5),
                MinimumWidthRequest = labelWidth,
                WidthRequest = labelWidth,
                RowSpacing = 3,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                }
            };

            labelLayout.Add(userName, 0, 0);
            labelLayout.Add(userProfession, 0, 1);
            labelLayout.Add(userCompany, 0, 2);

            var marginLayout = new StackLayout()
            {
                MinimumWidthRequest = layoutWidth - labelWidth,
                WidthRequest = layoutWidth - labelWidth,
                Spacing = 0,
                Padding = new Thickness(0)
            };

            StackLayout componentLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };
            // For speakers there is no margin column, so the 248-wide labels sit centered under
            // the centered selfie.
            if(!isSpeaker)
            {
                componentLayout.Children.Add(marginLayout);
            }
            componentLayout.Children.Add(labelLayout);
            #endregion

            #region User Information
            View bioMainLayout = ViewUtil.getOneImageButtonLayout(GetLocalizedString("label.bio"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, primaryColor);
                      

            StackLayout descriptionLayout = new StackLayout();
            // The description HTML is split into views by FormatHTMLString, and they are stacked
            // in order.
            foreach (var label in ViewUtil.FormatHTMLString(user.Description, zalrarelEvent))
            {
                descriptionLayout.Children.Add(label);
            }


            var showBioLayout = !AppUtil.IsEmptyText(user.Description);
            bool showBioMainLayout = false;

            // The bio header is shown when there is a description, categories or extra profile
            // data. getExtraValueLayout may also switch it on.
            if (showBioLayout || ((user.categories != null && user.categories.Count > 0) || (user.extra_profile_data != null && user.extra_profile_data.Count > 0)))
            {
                showBioMainLayout = true;
            }

            StackLayout bioInfoLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 0),
                Children =
                {
                    descriptionLayout,
                }
            };

            // An empty description stays in bioInfoLayout but is hidden, so the extra data rows
            // still follow it.
            descriptionLayout.IsVisible = showBioLayout;
            // The flag is passed by ref so the helper can turn the header on. The extra data rows
            // are appended after the description.
            getExtraValueLayout(user.extra_profile_data, ref showBioMainLayout, bioInfoLayout);
            bioMainLayout.IsVisible = showBioMainLayout;
            ViewUtil.getOneImageButtonLayout(GetLocalizedString("label.action"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, primaryColor);
            #endregion
            #region Favorites actions
            // Opens a chat with this user. Whether it is visible is decided further down.
            Button chatButton = new ZALRARELButton
            {
                Text = GetLocalizedString("label.chat"),
                BorderColor = primaryColor,
                BackgroundColor = primaryColor,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 0,
                FontSize = AppUtil.FontSize14,
                HeightRequest = EventTab.MainNavigationBarSize,
                Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new ChatDetail(user, zalrarelEvent, false));
                })
            };
            #endregion
            #region Bottom Action Buttons
            // On the viewer's own profile this opens the profile editor; on anyone else's it
            // starts a meeting invitation.
            Button actionButton = CreateActionButton();

            #endregion    
            // Reads the participant from BindingContext, which RenderScreen set to user. It sends
            // the participant_id with the type "participant" to the email dialog.
            Button InviteButton = new ZALRARELButton()
            {
                Text = GetLocalizedString("label.invite.me.to.rallavio"),
                BorderColor = this.primaryColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new DebounceCommand(async () =>
                {
                    EmailDialog emailDialog = new EmailDialog();
                    var participant = (EventParticipant)this.BindingContext;
                    emailDialog.GetPopUp(participant.participant_id, "participant", zalrarelEvent);
                    await App.Navigation.PushAsync(emailDialog);
                }),

            };

            StackLayout inviteLayout = new StackLayout()
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                Children = { InviteButton }
            };

            #region Connect if you prefer (call/webcam)
            

            View linkedin1 = ViewUtil.getTwoImageButtonLayout(
                "LinkedIn_icon.png", true,
                GetLocalizedString("label.linkedin-view-profile"), Color.FromRgb(69, 68, 68), "next.png"
            );

            View emailLayout = ViewUtil.getTwoImageButtonLayout(
                "E_mail_icon.png", true,
                GetLocalizedString("label.send.email"), Color.FromRgb(69, 68, 68), "next.png"
            );
            var emailTapGestureRecognizer = new TapGestureRecognizer();
            emailTapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                EmailDialog emailDialog = new EmailDialog();
                // Only entries without a participant_id open the dialog, keyed by user_id as a
                // "user". Other entries get an alert instead.
                if (user.participant_id != 0)
                {
                    await DisplayAlert("Report", "can't email", "ok");
                }
                else
                {
                    emailDialog.GetPopUp(user.user_id, "user", zalrarelEvent);
                    await Navigation.PushAsync(emailDialog);
                }
            });
            emailLayout.GestureRecognizers.Add(emailTapGestureRecognizer);

            var linkedin1TapGestureRecognizer = new TapGestureRecognizer();
            linkedin1TapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                // A malformed or missing URL makes the Uri constructor throw. The catch takes it,
                // so the tap simply does nothing.
                try
                {
                    var _linkedinUrl = new Uri(user.Linkedin_profile_url);
                    await Browser.OpenAsync(_linkedinUrl, BrowserLaunchMode.SystemPreferred);
                }
                catch (Exception ex)
                {
                }
            });
            
            linkedin1.GestureRecognizers.Add(linkedin1TapGestureRecognizer);         

            StackLayout linkedInActions = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 25, 0, 16),
                Spacing = 5
            };

            // Chat is offered only to a registered user (participant_id ≤ 0 and user_id > 0) who
            // allows chat and is not the viewer. For example, user_id 7 with chat allowed, viewed
            // by user 9, shows the button.
            chatButton.IsVisible = 
                user != null 
                && user.participant_id <= 0 && user.user_id > 0 
                && user.Pref_available_for_chat == true 
                && evnezaService.CurrentUser.Id != user.user_id;

            // The invite-to-app button applies to participant-only entries (participant_id > 0)
            // that allow poking.
            inviteLayout.IsVisible = user != null && user.participant_id > 0 && user.can_poke;
            
            // True for registered users without a participant record. These get the action grid,
            // the email row and the connected-events slider.
            var showOtherUserNameLayout = user.participant_id == 0 && user.user_id > 0;

            // A null allow_email counts as not allowed.
            emailLayout.IsVisible = user.is_contact && user.allow_email.GetValueOrDefault(false);

            #endregion

            // Removes the initial spinner or the previous render before the sections are re-added
            // in display order.
            contentLayout.Children.Clear();
            // The privacy tip appears only on the viewer's own profile while they are hidden from
            // the participant list.
            if (user.Id == evnezaService.CurrentUser.Id && !evnezaService.CurrentUser.Pref_show_on_list)
            {
                contentLayout.Children.Add(CreateTipPrivacyShowOnList());
            }

            contentLayout.Children.Add(selfieLayout);
            contentLayout.Children.Add(componentLayout);

            // Organizer details need an event that allows viewing participant schedules, and an
            // entry that has a user or participant id.
            if (zalrarelEvent != null && zalrarelEvent.CanViewParticipantSchedule)
            {
                if (user.user_id > 0 || user.participant_id > 0)
                {
                    contentLayout.Children.Add(new OrganizerParticipantDetail(zalrarelEvent));
                }
            }

            // The chat/action grid appears for registered users, or for speakers reached from a
            // schedule item. Every other profile gets the invite layout in that position.
            if (showOtherUserNameLayout || (_scheduleContextId > 0 && user.speaker_id > 0))
            {
                // Two equal star columns separated by a 1-unit gap; the grid's background shows
                // through the gap between the buttons.
                Grid actions = new Grid
                {
                    BackgroundColor = primaryColor.Light(0.2f),
                    ColumnSpacing = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                    }
                };
                actions.Add(chatButton, 0, 0);
                actions.Add(actionButton, 1, 0);
                // Without an event the grid is always visible. With an event it shows only if the
                // viewer has joined it.
                actions.IsVisible = zalrarelEvent == null || zalrarelEvent.joined;

                contentLayout.Children.Add(actions);
            }
            else
            {
                contentLayout.Children.Add(inviteLayout);
            }
            // A fixed 10-unit spacer between the action area and the bio.
            contentLayout.Children.Add(new BoxView()
            {
                HeightRequest = 10,
            });
            contentLayout.Children.Add(bioInfoLayout);

            // A fresh session list with a spinner placeholder on every render. GetUserData clears
            // it and fills in the sessions afterwards.
            if (isSpeaker)
            {
                speakerSessionLayout = new StackLayout()
                {
                    Padding = new Thickness(0, 1),
                    BackgroundColor = Color.FromArgb("a8a8a8"), //grey
                    Spacing = 1,
                    Children = { new ActivityIndicator() }
                };
                contentLayout.Children.Add(speakerSessionLayout);
            }
            if (!string.IsNullOrWhiteSpace(user.Linkedin_profile_url))
            {
                linkedInActions.Children.Add(linkedin1);
            }

            if (showOtherUserNameLayout)
            {
                linkedInActions.Children.Add(emailLayout);

                // Connected events are listed only on an app-level profile, and only when the user
                // has at least one.
                if (zalrarelEvent == null && user.events_connected != null && user.events_connected.Count > 0)
                {
                    var eventContacts = ViewUtil.getOneImageButtonLayout(GetLocalizedString("label.contacted_at"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, primaryColor);
                    contentLayout.Children.Add(eventContacts);

                    // Tapping an event the viewer has not joined does nothing. A joined one is
                    // looked up in the locally loaded events first and fetched from the service
                    // only if not found. A failed fetch leaves nothing to open.
                    Action<Event> eventAction = new Action<Event>(async (Event obj) =>
                    {
                        Event evFull = null;
                        if (!obj.joined)
                        {
                            return;
                        }
                        foreach (var ev in RootModel.Root.Events)
                        {
                            if (obj.id == ev.id)
                            {
                                evFull = ev;
                                break;
                            }
                        }
                        try
                        {
                            if (evFull == null)
                            {
                                evFull = await evnezaService.GetUserEventAsync(obj.id, false);
                            }
                        }
                        catch (Exception ex) { }
                        if (evFull != null)
                        {
                            // Opens this person's profile in that event's context with partialData
                            // set, so the new page fetches the event-specific participant record.
                            await Navigation.PushAsync(new ProfileScreen(user, evFull, partialData: true));
                        }
                    });
                    eventSlider = new EventSlider(user.events_connected, 320, 3, null, eventAction, true);
                    // Keeps the slider at least 125 units tall inside the stack.
                    eventSlider.MinimumHeightRequest = 125;
                    eventSlider.VerticalOptions = LayoutOptions.Fill;
                    contentLayout.Children.Add(eventSlider);
                }
            }

            // Added last and always; it stays empty when there is neither a LinkedIn URL nor an
            // email row.
            contentLayout.Children.Add(linkedInActions);
        }

        private View CreateTipPrivacyShowOnList()
        {
            // The tip is added only for the viewer's own profile.
            View v = (View)ViewUtil.TipLayout(GetLocalizedString("tip.show_on_list"), zalrarelEvent != null ? zalrarelEvent.PrimaryColor : Configuration.PRIMARY_APP_COLOR, null, async () =>
            {
                await App.PushAsync(new PrivacySetting(RootModel.Root.CurrentUser), true);
            });
            v.VerticalOptions = LayoutOptions.Start;
            return v;
        }

        /// <summary>
        /// Decides between the two bottom buttons by comparing the signed-in user's Id with the
        /// profile's Id.
        /// </summary>
        private Button CreateActionButton()
        {
            if(AppSessionUtil.getEvnezaService().CurrentUser.Id == user.Id)
            {
                return new ZALRARELButton()
                {
                    Text = GetLocalizedString("label.go.to.profile"),
                    BorderColor = primaryColor,
                    BackgroundColor = primaryColor,
                    TextColor = Colors.White,
                    CornerRadius = 0,
                    FontSize = AppUtil.FontSize14,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = EventTab.MainNavigationBarSize,
                    Command = new DebounceCommand(async () =>
                    {
                        // Opens the profile section of the enrichment editor for the current
                        // event, which may be null.
                        await Navigation.PushAsync(new EnrichmentScreen(zalrarelEvent, EnrichmentCategory.PROFILE, false));                       
                    })
                  
                };
            }
            else
            {
                return new ZALRARELButton()
                {
                    Text = GetLocalizedString("label.send.invitation"),
                    BorderColor = primaryColor,
                    BackgroundColor = primaryColor,
                    TextColor = Colors.White,
                    StyleId = ButtonUtil.APPOINTMENT_BUTTON,
                    CornerRadius = 0,
                    FontSize = AppUtil.FontSize14,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = EventTab.MainNavigationBarSize,
                    Command = new DebounceCommand(async () =>
                    {
                        // Passes the bound participant and the schedule context, so the invitation
                        // can refer to the program item the profile was opened from.
                        await Navigation.PushAsync(new CreateInviteScreen(((EventParticipant)BindingContext), zalrarelEvent) { ScheduleContextId = _scheduleContextId });
           
                    }),
                    IsVisible = zalrarelEvent != null && !zalrarelEvent.settings.disable_meetings
                };
            }
        }

        /// <summary>
        /// Appends one row per extra-data entry: a bold name, then either value buttons or one
        /// label with the values separated by newlines. The ref flag is set whenever the list is
        /// non-empty, so null or empty input changes nothing.
        /// </summary>
        private void getExtraValueLayout(List<ExtraDataEntry> categories, ref bool showBioLayout,StackLayout bioInfoLayout)
        {
            if (categories != null && categories.Count > 0)
            {
                showBioLayout = true;
                foreach (var category in categories)
                {
                    Label categoryLabel = LabelUtil.createLabel(category.name, Font.SystemFontOfSize(AppUtil.FontSizeName, FontWeight.Bold), primaryColor);
                    View val;
                    // Entries with exhibitor back-references are clickable even when their type is
                    // none of email, phone or link.
                    bool isClickable = category.Exhibitor_backrefs != null && category.Exhibitor_backrefs.Count > 0;
                    if (category.type == "email" || category.type == "phone" || category.type == "link" || isClickable)
                    {
                        StackLayout pathColumn = new StackLayout();
                        foreach (string value in category.value)
                        {
                            ZALRARELButton st = new ZALRARELButton
                            {
                                Text = value.Replace("https://", ""),
                                FontAttributes = FontAttributes.Bold,
                                HeightRequest = AppUtil.ZALRARELButtonHeight,
                                BorderColor = primaryColor,
                                BindingContext = category
                            };
                            // The entry comes from the button's BindingContext. The
                            // do/while(false) lets each matching branch break out, so at most one
                            // action runs per click.
                            st.Clicked += async (object sender, EventArgs e) =>
                            {
                                ExtraDataEntry entry = (st.BindingContext as ExtraDataEntry);
                                if (entry == null)
                                {
                                    return;
                                }
                                try
                                {
                                    do
                                    {
                                        // The type checks come before the back-reference check. An
                                        // entry of type email, link or phone that also has
                                        // back-references therefore uses its type's action.
                                        if (entry.type == "email")
                                        {
                                            // Every branch uses the pressed button's own value.
                                            await Launcher.OpenAsync(new Uri("mailto:" + value));
                                            break;
                                        }
                                        else if (entry.type == "link")
                                        {
                                            await rallavio.Helpers.LinkManager.Instance.NavigateToLink(zalrarelEvent, value, zalrarelEvent?.PrimaryColor ?? primaryColor, null, null, null, null);
                                            break;
                                        }
                                        else if (entry.type == "phone")
                                        {
                                            // Spaces in the number are turned into dashes before
                                            // the tel: URI is built.
                                            await Launcher.OpenAsync(new Uri("tel:" + value.Replace(' ', '-')));
                                            break;
                                        }
                                        else if (entry.Exhibitor_backrefs != null)
                                        {
                                            // Only values that appear as keys in the
                                            // back-references open a promotional item; other
                                            // values do nothing.
                                            if (entry.Exhibitor_backrefs.ContainsKey(value))
                                            {
                                                await AppUtil.OpenPromotionalItem(entry.Exhibitor_backrefs[value], zalrarelEvent);
                                            }
                                        }
                                    }
                                    while (false);
                                }
                                catch (Exception exc)
                                {
                                    // Launcher or navigation failures are logged with a label
                                    // naming this screen and helper, and the click then just ends.
                                    App.ErrorTracker.LogException(exc, "ProfileScreen::getExtraValueLayout value button clicked");
                                }
                            };
                            pathColumn.Children.Add(st);
                        };
                        val = pathColumn;
                    }
                    else
                    {
                        // Non-clickable entries show all their values in one label, one per line.
                        val = LabelUtil.createLabel(String.Join("\n", category.value), Font.SystemFontOfSize(AppUtil.FontSizeName), AppUtil.COLOR_TEXT);
                    }

                    var keyValueLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 1,
                        Padding = new Thickness(0, 7, 0, 0),
                        Children = { categoryLabel,val }
                    };

                    bioInfoLayout.Children.Add(keyValueLayout);                  
                }
            }
        }
        /// <summary>
        /// Simpler variant for a string dictionary: one bold "key:" label and one value label per
        /// pair. It sets the same ref flag when there is at least one pair.
        /// </summary>
        private void getKeyValueLayout(Dictionary<string,string> categories, ref bool showBioLayout, StackLayout bioInfoLayout)
        {
            if (categories != null && categories.Count > 0)
            {
                showBioLayout = true;
                foreach (var category in categories)
                {
                    Label categoryLabel = LabelUtil.createLabel(category.Key.ToString()+":", Font.SystemFontOfSize(AppUtil.FontSizeName, FontWeight.Bold), primaryColor);
                    Label nameLabel = LabelUtil.createLabel(category.Value.ToString(), Font.SystemFontOfSize(AppUtil.FontSizeName), AppUtil.COLOR_TEXT);
                    var keyValueLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 1,
                        Padding = new Thickness(0, 7, 0, 0),
                        Children = { categoryLabel, nameLabel }
                    };

                    bioInfoLayout.Children.Add(keyValueLayout);
                }
            }
        }
        #endregion
    }
}
