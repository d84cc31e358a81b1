/*
 * Builds a staged "getting started" networking roadmap for an event. The roadmap is made of step
 * groups. Each step holds a label, visibility and enabled flags, and a debounced command that
 * opens or reuses the matching screen. AfterAppearing collects data in sequence: the programme,
 * the profile enrichment, the participants, then the chats and meetings. It calls _body.ShowMain
 * after each stage, so earlier groups are on screen while later calls are still running.
 * OpenParticipants finds an existing participants screen in the navigation stack, or inserts a new
 * one, then switches its view state or opens its filter before popping back. A SkiaSharp paint
 * handler and a header builder are also part of the page.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Views.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.ViewModels;
using SkiaSharp.Views.Maui;

namespace rallavio.Views
{
    /// <summary>
    /// One row of the roadmap. In the shown code, Label, Explainer and DisabledExplainer hold
    /// localization keys such as "start.upload_photo". The exception is the exhibitors step, whose
    /// Label is already formatted text.
    /// </summary>
    public class NetworkingStepViewModel
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public bool Completed { get; set; } = false;
        public ImageSource Icon { get; set; }
        public string Label { get; set; }
        public string Explainer { get; set; } = "";
        public string DisabledExplainer { get; set; } = "";
        public ICommand Command { get; set; }
        public bool IsDone { get; set; }
        public bool IsComplete { get; set; }
    }
    /// <summary>
    /// A titled block of steps. IconChar is a single glyph character, and Name and Description are
    /// localization keys.
    /// </summary>
    public class NetworkingStepGroupViewModel
    {
        public string IconChar { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// Starts as an empty list, so findGroup and chatMeetGroup can be shown before
        /// AfterAppearing replaces their steps.
        /// </summary>
        public List<NetworkingStepViewModel> Steps { get; set; } = new List<NetworkingStepViewModel>();
    }

    public class StartNetworkingScreen : ZALRARELContentPage
    {
        private readonly Event zalrarelEvent;
        /// <summary>
        /// Fills the upper shape drawn in Background_PaintSurface and the header background in
        /// ShowUserWithNetworking.
        /// </summary>
        public Color UpperColor { get; set; } = Color.FromArgb("#ececec");
        readonly StackLayout _contentStl;
        readonly Color _primaryColor;


        readonly StartNetworkingBody _body;
        private readonly ActivityIndicator activityIndicator;

        public StartNetworkingScreen(Event _event)
        {
            zalrarelEvent = _event;
            NavigationPage.SetHasNavigationBar(this, false);
            _primaryColor = rallavio.Util.ViewUtil.parseColor(zalrarelEvent.settings.primary_color);

            var navigation = new NavigationUtil();
            var navigationLayout = navigation.Navigate(true, _primaryColor,
                zalrarelEvent.GetLocalizedString("start.header"));

            var introView = new ContentView()
            {
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 10),
                BackgroundColor = Colors.White,
                Content = new Label
                {
                    Text = _event.GetLocalizedString("start.intro"),
                    FontSize = AppUtil.FontSize15,
                    TextColor = AppUtil.COLOR_TEXT,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                }

            };

            // Renders whatever roadmap is passed to ShowMain. AfterAppearing calls ShowMain again
            // after each loading stage.
            _body = new StartNetworkingBody(_event)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // Starts visible and running. AfterAppearing hides it only after the chat and meeting
            // stage; OpenParticipants also shows and hides it.
            activityIndicator = new ActivityIndicator() { IsRunning = true, IsEnabled = true, IsVisible = true };

            _contentStl = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    navigationLayout,
                    new ScrollView()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Spacing = 5,
                            Children =
                            {
                                introView,
                                new ContentView
                                {
                                    Content = activityIndicator,
                                    HeightRequest = 20,
                                    Margin = 5,
                                },
                                _body
                            }
                        }
                    }
                }
            };

            Content = new ParentStackLayout()
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Children = {  _contentStl }
            };
        }

        /// <summary>
        /// Dims the body and shows the indicator while navigating. It reuses a ParticipantsScreen
        /// already in the navigation stack, or creates and inserts one. FILTER places a filter
        /// screen that shares that screen's view model and pops to it. Every other state changes
        /// the list's state and pops to the list.
        /// </summary>
        async Task OpenParticipants(ParticipantsViewModel.ViewState viewState = ParticipantsViewModel.ViewState.ALL)
        {
            // Activity indicator activities
            activityIndicator.IsRunning = true;
            activityIndicator.IsVisible = true;
            _body.Opacity = 0.5;

            // -1 means no participants screen was found. The bounds check and the empty catch keep
            // a stale index from failing this method; page then stays null.
            var index = App.FindIndex<ParticipantsScreen>();
            ParticipantsScreen page = null;

            try
            {

                if (index != -1 && index < App.Navigation.Navigation.NavigationStack.Count)
                {
                    page = App.Navigation.Navigation.NavigationStack[index] as ParticipantsScreen;
                }
            }
            catch { }

            // Reached when no participants screen is in the stack, or when the entry at the index
            // is not a ParticipantsScreen.
            if (page == null)
            {
                
                page = new ParticipantsScreen(zalrarelEvent);
                // Awaited before the filter insertion or the state change below, both of which
                // look up screens in the navigation stack.
                await App.InsertBeforeLast(page);
            }


            if(viewState == ParticipantsViewModel.ViewState.FILTER)
            {
                // Passing page.ViewModel means filters chosen here act on the same list that the
                // participants screen shows.
                var filterScreen = new ParticipantsFilterScreen(page.ViewModel, zalrarelEvent);

                // Despite its name, root is the top page of the stack. The filter screen is
                // inserted directly beneath it, which puts it above the participants screen when
                // that screen was placed below the top page.
                var root =   App.Navigation.Navigation.NavigationStack.Last();

                App.Navigation.Navigation.InsertPageBefore(filterScreen, root);

               await App.PopTo<ParticipantsFilterScreen>(true);
            }else
            {
                // The state is changed before popping, so the list already shows the requested
                // mode (RECOMMENDED, SEARCH or ALL) when it is revealed.
                await page.ViewModel.ChangeState(viewState);
                await App.PopTo<ParticipantsScreen>(true);

            }
            // Restores the body and hides the indicator once navigation has been awaited.
            _body.Opacity = 1;
            activityIndicator.IsRunning = false;
            activityIndicator.IsVisible = false;

        }

        /// <summary>
        /// Rebuilds the roadmap in three rounds of ShowMain calls. Groups that need slower data
        /// appear empty first and are filled as each service call finishes.
        /// </summary>
        public override async Task<bool> AfterAppearing()
        {
            await base.AfterAppearing();
            var service = AppSessionUtil.getEvnezaService();
            var user = service.CurrentUser;
            bool hasPrograms = false;
            bool hasSelectable = false;
            bool hasSelected = false;
            // A bio counts as added only when the description has some non-whitespace text.
            bool has_bio = !string.IsNullOrWhiteSpace( user.Description);
            bool _anySpeeddate = false;
            // Programme errors are swallowed. All programme flags then stay false, which hides the
            // programme group and the speed-date step.
            try
            {
                var response = await service.GetEventProgramAsync(zalrarelEvent);
                // When the schedule is disabled the list is empty, so every flag below ends up
                // false without reading the response.
                List<EventSchedule> programItems = zalrarelEvent.settings.disable_schedule ? new List<EventSchedule>() : response.Response.Result;

                _anySpeeddate = programItems.Any(d => d.is_speeddate);
                hasSelectable = programItems.Any(d => d.is_selectable == true);
                hasSelected = programItems.Any(d => d.is_selected == true);
                hasPrograms = programItems.Count() > 0;

            }
            catch (Exception e) { }

            var profileEnrichment = zalrarelEvent.GetEnrichmentCategoryOrDefault(EnrichmentCategory.PROFILE);
            // A negative Visibility hides the complete-profile step. Any open enrichment item
            // (open_count > 0) marks the profile as not yet done.
            var showProfile = profileEnrichment.Visibility >= 0;
            var incompleteProfile = profileEnrichment.open_count > 0;


            // Reassigned below from the chat session count, where it controls whether the
            // view-chats step is enabled.
            bool hasQuests = true;
            // Both flags are set from the participants response below and decide which find steps
            // are shown.
            bool hasExhibitors = false;
            bool hasFavorites = false;

            // Its steps are added after the participants call returns. The group is hidden when
            // the event disables the participants list.
            var findGroup = new NetworkingStepGroupViewModel
            {
                IconChar = "\uF0C0",
                Name = "start.find",
                Description = "start.find.intro",
                IsVisible = !zalrarelEvent.settings.disable_participants_list
            };
            // Always visible, but it has no steps until chats and meetings are loaded.
            var chatMeetGroup = new NetworkingStepGroupViewModel
            {
                IconChar = "\uF27A",
                Name = "start.chat_and_meet",
                Description = "start.chat_and_meet.intro",
                IsVisible = true,

            };

            // Groups appear in this order: get found, find, quests, programme, favorites, chat and
            // meet. findGroup and chatMeetGroup are added by reference, so later assignments to
            // their Steps change this roadmap.
            var roadmap = new List<NetworkingStepGroupViewModel>(){
                            new NetworkingStepGroupViewModel{
                                IconChar = "\uF2C1",
                                Name="start.get_found",
                                Description="start.get_found.intro",
                                Steps = {
                                    new NetworkingStepViewModel()
                                    {
                                        // Marked done once the user has an image. Both IsDone and
                                        // IsComplete come from the same condition.
                                        Label = "start.upload_photo",
                                        Command = new DebounceCommand(async () =>
                                                    {
                                                        await Navigation.PushAsync(new ChangePhoto(user));
                                                    }),
                                        IsDone = user.HasImage,
                                        IsComplete = user.HasImage
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label = "start.complete_profile",
                                        IsVisible = showProfile,
                                        IsDone =  !incompleteProfile,
                                        IsComplete = !incompleteProfile,
                                        Command = new DebounceCommand(async () =>
                                                    {
                                                        // Opens the profile enrichment category so the open
                                                        // profile items can be answered.
                                                        await App.PushAsync(new EnrichmentScreen(zalrarelEvent, EnrichmentCategory.PROFILE, true));
                                                    })
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label= "start.add_bio",
                                        IsDone= has_bio,
                                        IsComplete= has_bio,
                                        Command = new DebounceCommand(async () =>
                                                    {
                                                        await Navigation.PushAsync( new EditProfile(user));
                                                    })
                                    },
                                }
                            },
                            findGroup,
                            new NetworkingStepGroupViewModel{
                                IconChar = "\uF12A",
                                Name="start.quests",
                                Description="start.quests.intro",
                                IsVisible = zalrarelEvent.QAEnabled,
                                Steps ={
                                    new NetworkingStepViewModel(){
                                        // PopTo returns null when no EventQuestionScreen is in the
                                        // stack, and only then is a new one created with
                                        // ReplaceAsync.
                                        Label="start.view_quests",
                                        Command = new DebounceCommand(async () =>
                                        {
                                            if(await App.PopTo<EventQuestionScreen>(true) == null)
                                                await App.ReplaceAsync(new EventQuestionScreen(zalrarelEvent), true);
                                        })
                                    },
                                    new NetworkingStepViewModel(){
                                        Label="start.post_quests",
                                         Command = new DebounceCommand(async () =>
                                        {
                                            // Reuses an open add-question screen when one exists;
                                            // otherwise it pushes a new one.
                                            if(await App.PopTo<AddOrEditQuestionScreen>(true) == null)
                                                await App.PushAsync(new AddOrEditQuestionScreen(zalrarelEvent, 0, null), true);
                                        })
                                    },
                                    new NetworkingStepViewModel(){
                                        Label="start.subscribe_category",
                                        IsVisible = zalrarelEvent.question_categories.Count > 0,
                                        Command = new DebounceCommand(async () =>
                                        {
                                            // Leads to the same question screen as view quests.
                                            // The step is shown only when the event has at least
                                            // one question category.
                                            if(await App.PopTo<EventQuestionScreen>(true) == null)
                                                await App.ReplaceAsync(new EventQuestionScreen(zalrarelEvent), true);
                                        }),
                                    }

                                }
                            },

                            new NetworkingStepGroupViewModel{
                                IconChar = "\uF017",
                                Name="start.programme",
                                Description="start.programme.intro",
                                IsVisible = hasPrograms,
                                Steps ={
                                    new NetworkingStepViewModel()
                                    {
                                        // Visible only when the programme has items, the same
                                        // condition as its group.
                                        Label="start.view_sessions",
                                        IsVisible = hasPrograms,
                                        IsDone=false,
                                        Command = new DebounceCommand(async () =>
                                        {
                                            if(await App.PopTo<ScheduleScreen>(true) == null)
                                                await App.ReplaceAsync(new ScheduleScreen(zalrarelEvent), true);
                                        })
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label="start.select_sessions",
                                        IsVisible = zalrarelEvent.settings.workshop_selection && hasSelectable,
                                        IsDone = hasSelected,
                                        Command = new DebounceCommand(async () =>
                                        {
                                            // Opens the same schedule screen as view sessions. It
                                            // is shown only when workshop selection is on and at
                                            // least one item is selectable, and marked done when
                                            // any item is already selected.
                                            if (await App.PopTo<ScheduleScreen>(true) == null)
                                                await App.ReplaceAsync(new ScheduleScreen(zalrarelEvent), true);
                                        }),
                                        
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label="start.speeddate",
                                        IsVisible = _anySpeeddate,
                                        IsDone=false,
                                        Command = new DebounceCommand(async () =>
                                        {
                                            // When no speed-date screen is in the stack, a new one
                                            // is pushed on top rather than replacing the current
                                            // page.
                                            if(await App.PopTo<SpeeddateScreen>(true) == null)
                                                await App.PushAsync(new SpeeddateScreen(zalrarelEvent));
                                        })
                                    },

                                        new NetworkingStepViewModel()
                                    {
                                        Label= string.Format(zalrarelEvent.GetLocalizedString("start.view_exhibitors"),    zalrarelEvent.settings.exhibitors_label  ),
                                        IsVisible = !string.IsNullOrWhiteSpace(zalrarelEvent.settings.exhibitors_label),
                                        IsDone=false,
                                        Command = new DebounceCommand(async () =>
                                        {
                                            // Shown only when exhibitors_label is non-blank. Its
                                            // Label is that text placed into the localized
                                            // template, so a "View {0}" template with "Sponsors"
                                            // reads "View Sponsors".
                                            if(await App.PopTo<ExhibitorsScreen>(true) == null)
                                                await App.PushAsync(new ExhibitorsScreen(zalrarelEvent, null));
                                        })
                                    },
                                }
                            },
                            new NetworkingStepGroupViewModel{
                                IconChar = "\uF005",
                                Name="start.favorite",
                                Description="start.favorite.intro",
                                IsVisible = !zalrarelEvent.settings.disable_participants_list,
                                Steps =
                                {
                                    new NetworkingStepViewModel()
                                    {
                                        // Shows an explanation alert first, then opens the
                                        // participants list in the default ALL state.
                                        Label="start.use_favorites",
                                        Command = new DebounceCommand(async () => {
                                            await DisplayAlert(zalrarelEvent.GetLocalizedString("start.use_favorites"),
                                            zalrarelEvent.GetLocalizedString("start.use_favorites.info"),
                                            zalrarelEvent.GetLocalizedString("label.ok")
                                            );
                                            await OpenParticipants();
                                        }),
                                        IsDone=false,

                                    }
                                }

                            },
                            chatMeetGroup,
                        };
            // First render, with the find and chat groups still empty, so the user sees the
            // roadmap before the participant call returns.
            _body.ShowMain(roadmap);

            var participantResult = await service.GetEventParticipantsAsync(zalrarelEvent.id,
                AppUtil.ParticipantsFilter.query,
                string.Empty,
                false,
                include_hidden: zalrarelEvent.CanViewHiddenParticipants
            );
            // has_recommended_filter decides the suggested-contacts step and has_filter decides
            // the filter-contacts step.
            hasFavorites = participantResult.has_recommended_filter;
            hasExhibitors = participantResult.has_filter;
            // Replaces the whole list. Because findGroup is already in the roadmap, the next
            // ShowMain shows these steps.
            findGroup.Steps = new List<NetworkingStepViewModel>()
                                {
                                    new NetworkingStepViewModel()
                                    {
                                        Label = "start.suggested_contacts",
                                        Command = new DebounceCommand(async () => {
                                            await OpenParticipants(ParticipantsViewModel.ViewState.RECOMMENDED);
                                        }),
                                        IsVisible=hasFavorites
                                    },
                                      new NetworkingStepViewModel()
                                    {
                                        Label="start.filter_contacts",
                                        IsVisible = hasExhibitors,
                                        Command = new DebounceCommand(async () => {
                                            await OpenParticipants(ParticipantsViewModel.ViewState.FILTER);
                                        })
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label = "start.search_contacts",
                                        Command = new DebounceCommand(async () => {
                                            await OpenParticipants(ParticipantsViewModel.ViewState.SEARCH);
                                        })
                                    },
                                    new NetworkingStepViewModel()
                                    {
                                        Label = "start.full_participants_list",
                                        Command = new DebounceCommand(async () => {
                                            await OpenParticipants();
                                        })
                                    },
                                };
            // Second render, now including the find steps.
            _body.ShowMain(roadmap);

            // These calls await the chats and meetings before the last group is built.
            hasQuests = (await service.GetAllChatSession(zalrarelEvent.id)).Result.Count > 0;
            // The task is awaited on the next line, so reading .Result afterwards does not block.
            var meetingTask = service.GetMeetingsAsync(zalrarelEvent.id);
            var hasMeetings = (await meetingTask).Count > 0;
            // Counts only meetings that start after the current UTC time and are still in the New
            // state. A New meeting starting in an hour counts; a past meeting, or one in any other
            // state, does not.
            var hasActive = meetingTask.Result.Count(m => m.start_utc > DateTimeOffset.UtcNow && m.state == Meeting.MeetingState.New) > 0;
            // These steps are disabled rather than hidden when nothing exists, and
            // DisabledExplainer holds the key for the reason shown.
            chatMeetGroup.Steps = new List<NetworkingStepViewModel>(){
                    new NetworkingStepViewModel()
                    {
                        Label="start.view_chats",
                        IsEnabled = hasQuests,
                        DisabledExplainer = "start.view_chats.disabled",
                        Command = new DebounceCommand(async () => {
                            
                            // Reuses an open chat list when there is one; otherwise the current
                            // page is replaced with a new one.
                            if(await App.PopTo<ChatListScreen>(true) == null)
                                await App.ReplaceAsync(new ChatListScreen(zalrarelEvent), true);
                        })
                    },
                    new NetworkingStepViewModel()
                    {
                        Label="start.view_meetings",
                        IsVisible = !zalrarelEvent.settings.disable_meetings,
                        IsEnabled = hasMeetings,
                        DisabledExplainer = "start.view_meetings.disabled",
                        Command = new DebounceCommand(async () => {
                            // View meetings and confirm meetings both open the same
                            // MeetingsScreen. They differ only in which flag enables them.
                            if(await App.PopTo<MeetingsScreen>(true) == null)
                                await App.ReplaceAsync(new MeetingsScreen(zalrarelEvent, null, true), true);
                        })
                    },

                    new NetworkingStepViewModel()
                    {
                        Label="start.confirm_meetings",
                        IsVisible = !zalrarelEvent.settings.disable_meetings,
                        IsEnabled = hasActive,
                        DisabledExplainer = "start.confirm_meetings.disabled",
                        Command = new DebounceCommand(async () => {
                            if(await App.PopTo<MeetingsScreen>(true) == null)
                                await App.ReplaceAsync(new MeetingsScreen(zalrarelEvent, null, true), true);
                        })
                    }

            };
            // Final render with all groups filled. The indicator is hidden only after this.
            _body.ShowMain(roadmap);
            activityIndicator.IsRunning = false;
            activityIndicator.IsVisible = false;
            return true;
        }


        /// <summary>
        /// Clears the canvas to white, then fills the region above a curved edge with UpperColor.
        /// On a 1000x500 surface the edge runs from (0,210) to (1000,210), with control points at
        /// (200,190) and (800,190). That bows it upward to y = 195 at the middle; lines to the top
        /// corners then close the shape.
        /// </summary>
        private void Background_PaintSurface(object sender, SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs e)
        {

            var canvas = e.Surface.Canvas;
            var info = e.Info;


            canvas.Clear(SkiaSharp.SKColors.White);


            // Both SkiaSharp objects are disposed when the block ends, after the path is drawn.
            using (var paint = new SkiaSharp.SKPaint())
            using (var path = new SkiaSharp.SKPath())
            {
                paint.Style = SkiaSharp.SKPaintStyle.Fill;
                paint.Color = UpperColor.ToSKColor();
                paint.IsAntialias = true;

                path.FillType = SkiaSharp.SKPathFillType.Winding;

                var c1 = new SkiaSharp.SKPoint(info.Width * 0.2f, info.Height * 0.38f);
                var c2 = new SkiaSharp.SKPoint(info.Width * 0.8f, info.Height * 0.38f);

                path.MoveTo(0, info.Height * 0.42f);

                path.CubicTo(c1, c2, new SkiaSharp.SKPoint(info.Width, info.Height * 0.42f));
                path.LineTo(info.Width, 0);
                path.LineTo(0, 0);
                path.LineTo(0, info.Height * 0.42f);

                path.Close();

                canvas.DrawPath(path, paint);
            }
        }


        /// <summary>
        /// Builds the header for the current user, with every circle colour derived from the
        /// event's primary colour.
        /// </summary>
        protected View ShowUserWithNetworking()
        {

            User user = AppSessionUtil.getEvnezaService().CurrentUser;

            var topStl = new StartNetworkingHeader(zalrarelEvent)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UpperColor,
                LeftCircleColor = _primaryColor,
                RightCircleColor = _primaryColor.Light(0.4),
                GhostColor = _primaryColor.Light(0.1),
                MiddleColor = _primaryColor,

            };


            // Tapping the left image opens the profile enrichment screen, reusing one from the
            // stack when PopTo finds it.
            topStl.LeftImageClicked += async (object sender, EventArgs e) =>
            {
                var page = await App.PopTo<EnrichmentScreen>(true);
                if(page == null)
                    page = new EnrichmentScreen(zalrarelEvent, EnrichmentCategory.PROFILE);
                await App.PushAsync(page);
            };


            // The image source is set only for a non-blank URL; otherwise the header's default
            // left image stays in place.
            if (!string.IsNullOrWhiteSpace(user.Image_url))
            {
                topStl.LeftImage.Source = user.Image_url;
            }
            return topStl;
        }
    }
}
