/*
 * Builds and runs the home screen: a header with the user's avatar and shortcut buttons, a
 * communities slider, an events slider and footer links, all in a scroll view under a navigation
 * bar. The constructor lays out every static view once and leaves the two slider areas empty, with
 * a spinner in the events area. Each time the page appears, AfterAppearing calls LoadEventSlider.
 * That method fetches the user's events with retries and passes them to RootModel.Root. On the
 * first successful load it also builds filtered views and the two EventSlider controls; later
 * loads only update the shared model. Once the events slider exists, it is scrolled to the first
 * event that has not yet ended, after the first load and again on every size change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web;
using FFImageLoading.Transformations;
using rallavio.Util;
using rallavio.Helpers;
using Microsoft.Maui.Controls.Xaml;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;
using SkiaSharp;
using System.Net.Http;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using FFImageLoading.Maui;
using Plugin.StoreReview;

namespace rallavio
{
    public class MyEvneZaScreen : ZALRARELContentPage
    {

        /// <summary>
        /// Width passed to both sliders, with one of three values picked by
        /// PlatformHelper.OnPlatform. LoadEventSlider divides it by 100 using integer division, so
        /// 300 gives a bubble width of 3 and 450 gives 4.
        /// </summary>
        private int pageWidth = PlatformHelper.OnPlatform(300, 300, 450);
        private EventSlider eventSlider;
        private Microsoft.Maui.Controls.StackLayout eventBubbleLayout;
        private EventSlider communitySlider;
        private readonly StackLayout navigationLayout;


        private ActivityIndicator indicator;
        /// <summary>
        /// Index in eventsOnly of the first event that has not ended. It is recomputed on each
        /// first load and uses -1 as a marker while the search runs.
        /// </summary>
        int focusIndex = 0;
        /// <summary>
        /// Filtered, sorted views over RootModel.Root.Events. They are created only on the first
        /// successful load and stay null before that, so code that reads them must run after
        /// LoadEventSlider has succeeded once.
        /// </summary>
        private ObservableCollectionView<Event> eventsOnly;
        private ObservableCollectionView<Event> communitiesOnly;
        private ObservableCollectionView<Event> archivedEvents;
        View myCommunitiesLayout;
        View myEventsLayout;

        StackLayout communitiesRenderingLayout;
        StackLayout eventsRenderingLayout;
        StackLayout eventsRenderingWrapperLayout;

        Image headerImage;
        Layout addEventHint;

        /// <summary>
        /// Background for the header row and the footer: the primary colour with its luminosity
        /// lowered by 0.1 and floored at 0. A luminosity of 0.5 becomes 0.4, and 0.05 becomes 0
        /// rather than a negative value.
        /// </summary>
        Color darkerBack = Configuration.PRIMARY_APP_COLOR.WithLuminosity(Math.Max(0, Configuration.PRIMARY_APP_COLOR.GetLuminosity()-0.1f));

        /// <summary>
        /// Height of the events slider area: icon size plus 13 points of fixed spacing plus 7.2
        /// times the detail font size. With FontSizeDetails of 10 that is IconSize + 13 + 72. The
        /// communities area uses 3.6 instead, which gives it half the text allowance.
        /// </summary>
        double sliderHeight = EventSlider.IconSize + 8 + 5 + 7.2 * AppUtil.FontSizeDetails + 0;

        public MyEvneZaScreen()
        {
            Console.Out.WriteLine("MyEvnezaScreen start constructor");
            // The standard navigation bar is hidden because the page draws its own bar from
            // NavigationUtil at the top of Content.
            NavigationPage.SetHasNavigationBar(this, false);

            // navigationLayout is readonly, so it can only be assigned here in the constructor. It
            // must be set before _myEvneZaScreen runs, because that method places it in Content.
            navigationLayout = NavigationUtil.HighLevelNavigationBar(this.Navigation, "home");
            _myEvneZaScreen();
            Console.Out.WriteLine("MyEvnezaScreen end constructor");
        }

        private void _myEvneZaScreen()
        {
            // The user is read once here and feeds both the avatar binding and the profile page
            // opened from the avatar.
            var service = AppSessionUtil.getEvnezaService();

            var user = service.CurrentUser;
            var headerHeight = 80;
            headerImage = new Microsoft.Maui.Controls.Image
            {
                Source = ImageSource.FromFile("en_my_top_img.png"),
                HeightRequest = headerHeight,
                HorizontalOptions = LayoutOptions.Start,
            };
            headerImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = (new DebounceCommand(async () =>
                {
                    await App.PushAsync(new ExplainRallaVio());
                }))
            });

            CachedImage userImg = new CachedImage
            {
                WidthRequest = EventSlider.IconSize,
                HeightRequest = EventSlider.IconSize,
                HorizontalOptions = LayoutOptions.Center,
                BindingContext = user,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Transformations = { new CircleTransformation() }
            };
            // The source is bound to the user's Image_url rather than set once, so the avatar
            // follows that property. The placeholders cover the loading and error states.
            userImg.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "Image_url");


            Microsoft.Maui.Controls.StackLayout profileWrapper = new StackLayout()
            {
                WidthRequest = PlatformHelper.OnPlatform(90, 90, 110), HeightRequest = 0.8 * headerHeight, Orientation = StackOrientation.Vertical, Spacing = 6,
                Padding = new Thickness(0), HorizontalOptions=LayoutOptions.End, VerticalOptions = LayoutOptions.Center,
                Children = { userImg }
            };
            profileWrapper.GestureRecognizers.Add(new TapGestureRecognizer { Command = (new DebounceCommand(  async () => {
                // Opens the profile of the user captured at construction, not one read again at
                // tap time.
                await App.PushAsync(new UserProfile(user));
            }))});

            Microsoft.Maui.Controls.StackLayout headerInnerLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0,0,0,0), Spacing = 2, HeightRequest = headerHeight, BackgroundColor = Colors.White,
                Children = {
                    new StackLayout {Children = {headerImage}, HorizontalOptions = LayoutOptions.FillAndExpand},
                    profileWrapper
                }
            };

            ButtonLayout addEventLayout = ViewUtil.IconButton(MessageUtil.getValue("label.new.eventcode"), "plus_img.png", Colors.White);
            addEventLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = (new DebounceCommand(async() => {
                await App.PushAsync(new AddEventCode(false));
            }))});

            var myContactsLayout = ViewUtil.IconButton( MessageUtil.getValue("label.my.contacts"), "Deelnemers_icon.png", Colors.White);
            myContactsLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = (new DebounceCommand(  async () => {
                await App.PushAsync(new MyContactsScreen());
            }))});

            var notificationsLayout = ViewUtil.IconButton( MessageUtil.getValue("label.Notifications"), "eventnews.png", Colors.White, null, "NotificationCount");
            notificationsLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = (new DebounceCommand(async () => {
                await App.PushAsync(new NotificationsScreen());
            }))});


            myContactsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            notificationsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            addEventLayout.HorizontalOptions = LayoutOptions.FillAndExpand;

            // RootModel.Root is the binding context inherited by the buttons in this row. The
            // notifications button binds to NotificationCount, the same counter OnRefresh checks.
            Microsoft.Maui.Controls.StackLayout headerRow = new StackLayout
            {
                BindingContext = RootModel.Root,
                Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0), Spacing = AppUtil.SPACE_UNIT, BackgroundColor = darkerBack,
                Children =
                {
                    notificationsLayout,
                    myContactsLayout,
                }
            };

            // The add-event-code and help buttons are appended only when their configuration flags
            // are set, so the row holds two to four buttons.
            if (Configuration.ENABLE_ADD_EVENTCODE)
            {
                headerRow.Children.Add(addEventLayout);
            }

            if (Configuration.SHOW_HOME_HELP_ICON)
            {
                var helpDesk = ViewUtil.IconButton(MessageUtil.getValue("label.help"), "helpdesk_icon.png", Colors.White);
                helpDesk.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = (new DebounceCommand(async () => { await App.PushAsync(new ExplainRallaVio()); }))
                });
                headerRow.Children.Add(helpDesk);
            }

            // Hint shown under the header when the user has nothing on the home screen. It starts
            // hidden, and LoadEventSlider decides its visibility after each successful fetch.
            addEventHint = new StackLayout {Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                Children = {
                    new Image {Source="pointer_up.png", HeightRequest=50, HorizontalOptions=LayoutOptions.End, TranslationX = -35},
                    new Frame{HasShadow = false, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), BackgroundColor = Colors.White, Content =
                            new Label
                            {
                                Text = MessageUtil.getValue("hint.add-event"),
                                TextColor = AppUtil.HEADER_FONT_COLOR,
                                HorizontalTextAlignment = TextAlignment.Center,
                                FontSize = AppUtil.FontSize14
                            }
                    }
                }
            };
            addEventHint.IsVisible = false;

            // Zero here makes the communities padding 5 on top and 0 elsewhere, and adds nothing
            // to the height request below.
            var myCommunityPaddingTop = 0;
            myCommunitiesLayout = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.my.communities").ToUpper()
                , true, false, null, Configuration.PAGE_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR,
                Colors.Transparent, paddingBottom: 8, shorter:true);
            // Fixed height with clipping, so the communities slider added later cannot grow this
            // area beyond about half the events area height.
            communitiesRenderingLayout = new StackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = new Thickness(myCommunityPaddingTop, myCommunityPaddingTop + 5, myCommunityPaddingTop, myCommunityPaddingTop),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = EventSlider.IconSize + 8 + 5 + 3.6 * AppUtil.FontSizeDetails + (2 * myCommunityPaddingTop),
                IsClippedToBounds = true
            };


            myEventsLayout = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.my.events").ToUpper()
                , true, false, null, Configuration.PAGE_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR,
                Colors.Transparent, paddingBottom:8, shorter:true);


            // The spinner is the only child of the events area until the first successful load
            // clears it and inserts the slider. If loading fails, it is stopped but left in place.
            indicator = new ActivityIndicator() { IsRunning = true, IsVisible = true, VerticalOptions = LayoutOptions.Center};
            var paddingTop = 0;
            eventsRenderingLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0, Padding = new Thickness(paddingTop),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = sliderHeight,
                Children = {indicator }
            };

            // Wrapper that carries the background and vertical padding. LoadEventSlider hides or
            // shows this wrapper together with myEventsLayout.
            eventsRenderingWrapperLayout = new StackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 10,
                Padding = new Thickness(0, 5, 0, 5),
                Children = { eventsRenderingLayout }
            };

            var aboutApp = ViewUtil.getOneImageButtonLayoutRedesign(MessageUtil.getValue("label.about.rallavio"), true, false, Colors.White, Configuration.DARK_PRIMARY_APP_COLOR,
                Colors.White, 0, true);
            aboutApp.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = (new DebounceCommand(async () => { await App.PushAsync(new ExplainRallaVio()); }))
            });

            //social sharing screen
            var socialShare = ViewUtil.SocialMediaIcons(darkerBack, null,
                MessageUtil.getValue("link.social.facebook"),
                MessageUtil.getValue("link.social.linkedin"),
                MessageUtil.getValue("link.social.insta"),
                MessageUtil.getValue("link.social.youtube"),
                new List<SocialIcon>
                {
                    new SocialIcon("rate_appstore.png", new DebounceCommand(async () =>
                    {
                        CrossStoreReview.Current.OpenStoreReviewPage(PlatformHelper.OnPlatform<string>("YOUR_IOS_APP_ID", "YOUR_ANDROID_PACKAGE_NAME", ""));
                    }))
                }, MessageUtil.getValue("evneza.url"));
            var footer = new StackLayout
            {
                BackgroundColor = darkerBack, Orientation = StackOrientation.Vertical, Spacing = 5,
                Padding = new Thickness(0, 10, 0, 5), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End,
                Children = {socialShare}
            };

            // Children stack top to bottom in the order added: header, thin divider, button row,
            // hint, then the section headings and slider areas appended next.
            Microsoft.Maui.Controls.StackLayout mainLayout = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Children =
                {
                    headerInnerLayout,
                    new BoxView{HeightRequest = 1},
                    headerRow,
                    addEventHint,
                }
            };

            mainLayout.Children.Add(myCommunitiesLayout);
            mainLayout.Children.Add(communitiesRenderingLayout);
            mainLayout.Children.Add(myEventsLayout);
            mainLayout.Children.Add(eventsRenderingWrapperLayout);
            // Expanding spacer that takes up leftover height, pushing the sections below toward
            // the bottom when the content is shorter than the screen.
            mainLayout.Children.Add(new BoxView
            {
                HeightRequest = 1, BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand
            });

            // A null key skips the whole welcome section: both its heading and its bold text
            // block.
            if (Configuration.HOME_EXPLAIN_STRING_KEY != null)
            {
                mainLayout.Children.Add(ViewUtil.getOneImageButtonLayout(
                    MessageUtil.getValue("label.description.welcome-head"),
                    true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR));

                var welcomeNoteText = MessageUtil.getValue(Configuration.HOME_EXPLAIN_STRING_KEY);
                mainLayout.Children.Add(new StackLayout()
                {
                    BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, Padding = new Thickness(AppUtil.SPACE_UNIT),
                    Children =
                    {
                        new Label
                        {
                            Text = welcomeNoteText, FontSize = AppUtil.FontSize14, TextColor = AppUtil.COLOR_TEXT, FontAttributes = FontAttributes.Bold
                        }
                    }
                });
            }
            mainLayout.Children.Add(aboutApp);

            var faqLayout = ViewUtil.getOneImageButtonLayoutNormal(MessageUtil.getValue("label.evneza-promotion"),
                true, false, Configuration.PRIMARY_APP_COLOR, Colors.White, Colors.White);
            // This handler pushes through the page's own Navigation, while the other handlers here
            // go through App.PushAsync.
            faqLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = (new DebounceCommand(async () => {
                    await Navigation.PushAsync(new FlyerScreen());
                }))
            });
            mainLayout.Children.Add(faqLayout);

            // The footer goes on the page only when this flag is set. The feedback label added to
            // it below therefore appears only in that case too.
            if (Configuration.SHOW_SOCIAL_MEDIA_ICONS)
            {
                mainLayout.Children.Add(footer);
            }

            var lbl = new Label();
            lbl.Margin = 10;
            lbl.TextColor = Colors.White;
            lbl.HorizontalTextAlignment = TextAlignment.Center;
            lbl.VerticalTextAlignment = TextAlignment.Center;
            lbl.Text = MessageUtil.getValue("label.help-us-improve");
            lbl.FontSize = 12;
            lbl.TextDecorations = TextDecorations.Underline;
            lbl.HorizontalOptions = LayoutOptions.Center;
            var to = new TapGestureRecognizer
            {
                Command = (new DebounceCommand(async () =>
                {
                    // Opening the feedback form runs through Task.Run, so the awaited call does
                    // not run on the tap handler's thread.
                    await Task.Run(async () =>
                    {
                        await LinkManager.Instance.OpenAppForm(Configuration.FeedbackFormCode, this);
                    });
                }))
            };
            lbl.GestureRecognizers.Add(to);
            footer.Children.Add(lbl);

            Console.Out.Write("MyEvnezaScreen before set content");
            // The navigation bar stays fixed at the top while everything in mainLayout scrolls
            // beneath it.
            Content = new ParentStackLayout {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0), Spacing = 0, VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    navigationLayout,
                    new ScrollView
                    {
                        Content = mainLayout, VerticalOptions = LayoutOptions.FillAndExpand
                    }
                }
            };
            Console.Out.Write("MyEvnezaScreen after set content");
        }

        /// <summary>
        /// Runs after the page has been pushed. It first tries any queued URI load, then starts
        /// database updates, and finally handles a pending push notification.
        /// </summary>
        public override async Task<bool> AfterPush()
        {
            await App.TryQueuedUriLoad();

            // once everything is rendered, start updates
            (Application.Current as App)?.StartDatabaseUpdates();

            // The pending push is opened, then cleared in App and set to null, so it is acted on
            // only once and not replayed on a later push of this page.
            if (App.PendingPushInfo != null)
            {
                await App.NavigateToPush(App.PendingPushInfo);
                App.ClearPush(App.PendingPushInfo);
                App.PendingPushInfo = null;
            }


            return true;
        }

        /// <summary>
        /// Fetches the user's events, stores them in RootModel.Root and, when firstLoad is true,
        /// builds the filtered views, the visibility handlers and both sliders. It returns false
        /// only if every fetch attempt failed. With firstLoad false, only the model and the hint
        /// are updated.
        /// </summary>
        public async Task<bool> LoadEventSlider(bool firstLoad=true)
        {

            // Until the communities area has been filled once, the hint and the communities
            // section stay hidden, so empty sections don't flash while the fetch runs.
            if(firstLoad && communitiesRenderingLayout.Children.Count == 0) { 
                addEventHint.IsVisible = false; 
                myCommunitiesLayout.IsVisible = false;
                communitiesRenderingLayout.IsVisible = false;
            }


            var index = 0;

            IEnumerable<Event> events = null;
            var service = AppSessionUtil.getEvnezaService();

            var retries = 0;
            // Up to 10 attempts, since retries is incremented before the comparison. Attempts 1
            // and 2 retry at once. From attempt 3 on, each failure waits retries times 2 seconds
            // before the next try: 6 s after the third, up to 20 s after the tenth. A success
            // breaks out before any wait.
            while(retries++ < 10)
            {
                try
                {
                    var response = await service.CurrentUserEventsAsync(false);
                    events = response.Response;
                    break;
                }
                catch (WebException)
                {
                    // Network errors show an alert only from the fourth failed attempt on, so
                    // brief outages retry silently. Once past that point, each further failure
                    // shows another alert.
                    if(retries > 3)
                    {
                        await this.DisplayAlert(MessageUtil.getValue("label.error"),
                            MessageUtil.getValue("message.networkerror"), MessageUtil.getValue("label.ok"));
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception is logged on every attempt, and from the third attempt
                    // on the user also gets an alert.
                    if (retries > 2)
                    {
                        await this.DisplayAlert(MessageUtil.getValue("label.error"),
                            MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
                    }

                    var vals = new Dictionary<string, string>();
                    vals.Add("where", this.GetType().Name + ".LoadEventSlider");
                    App.ErrorTracker.LogException(ex, true, vals);
                }
                if(retries > 2)
                {
                    await Task.Delay(TimeSpan.FromSeconds(retries * 2));
                }
                
            }
           
            

            // All attempts failed: the spinner stops and the existing views are left as they were.
            if (events == null)
            {
                indicator.IsRunning = false;
                return false;
            }

            await RootModel.Root.UpdateEvents(events, false);


            if (firstLoad)
            {
                // Upcoming and current events and communities are sorted by
                // SortUtil.DateComparison, while archived events use the reverse order.
                this.eventsOnly = new ObservableCollectionView<Event>(RootModel.Root.Events, 
                    p => p.IsEvent && !p.Archived,
                    SortUtil.DateComparison);
                this.communitiesOnly = new ObservableCollectionView<Event>(RootModel.Root.Events, p => p.IsCommunity, 
                    SortUtil.DateComparison);
                this.archivedEvents = new ObservableCollectionView<Event>(RootModel.Root.Events,
                                    p => p.IsEvent && p.Archived, SortUtil.ReverseDateComparison);

                focusIndex = -1;
                // These handlers keep each section's heading and content in step with its view's
                // count after the first load. The events handler looks only at eventsOnly, so
                // archived events alone don't keep the section visible once it changes.
                this.eventsOnly.CollectionChanged += (sender, e) => {
                    var visible = this.eventsOnly.Count > 0 && Configuration.SHOW_EVENTS_ON_HOME;
                    this.myEventsLayout.IsVisible = this.eventsRenderingWrapperLayout.IsVisible = visible;
                };
                this.communitiesOnly.CollectionChanged += (sender, e) => {
                    var visible = this.communitiesOnly.Count > 0;
                    this.myCommunitiesLayout.IsVisible = this.communitiesRenderingLayout.IsVisible = visible;
                };
                
                // Picks the first event whose end is after now. With ends at yesterday, tomorrow
                // and next week the result is 1; with all three in the past it falls back to the
                // last index, 2. With no events, index stays 0, so the fallback yields -1.
                var now = DateTime.Now;
                foreach (var ev in this.eventsOnly)
                {
                    if (ev.end > now && focusIndex == -1)
                        focusIndex = index;
                    ++index;
                }
                //select the last one if none is upcoming
                if (focusIndex == -1)
                    focusIndex = index - 1;



                //fill the communities layout
                communitiesRenderingLayout.Children.Clear();
                // The communities area is emptied before a new slider is added, so a repeated
                // first load doesn't stack two sliders.
                eventBubbleLayout = null;

                var bubbleLayoutWidth = pageWidth / 100;

                if (this.communitiesOnly.Count > 0)
                {
                    this.myCommunitiesLayout.IsVisible = true;
                    this.communitiesRenderingLayout.IsVisible = true;
                }else
                {
                    this.myCommunitiesLayout.IsVisible = false;
                    this.communitiesRenderingLayout.IsVisible = false;
                }

                // The communities slider gets no archived list and has a minimum height of 135 on
                // every platform.
                communitySlider = new EventSlider(communitiesOnly, pageWidth, bubbleLayoutWidth, null, null, true) { MinimumHeightRequest=PlatformHelper.OnPlatform(135,135,135), VerticalOptions = LayoutOptions.Fill};

                communitiesRenderingLayout.Children.Add(communitySlider);


                //set the visibility of dynamically rendered event sectiions on this screen
                if (eventsOnly.Count > 0 || archivedEvents.Count > 0)
                {
                    // The events section shows when there are current or archived events, and then
                    // only if SHOW_EVENTS_ON_HOME is set.
                    eventsRenderingWrapperLayout.IsVisible = Configuration.SHOW_EVENTS_ON_HOME;
                    myEventsLayout.IsVisible = Configuration.SHOW_EVENTS_ON_HOME;
                }
                else
                {
                    this.myEventsLayout.IsVisible = false;
                    this.eventsRenderingWrapperLayout.IsVisible = false;
                }

                eventsRenderingLayout.Children.Clear();
                // The archived list is passed only when it has entries, so the slider receives
                // null instead of an empty view.
                this.eventSlider = new EventSlider(eventsOnly, pageWidth, bubbleLayoutWidth, archivedEvents == null || archivedEvents.Count <= 0 ? null : archivedEvents, null, true) { VerticalOptions = LayoutOptions.FillAndExpand };

                eventSlider.HeightRequest = sliderHeight;
                eventsRenderingLayout.Children.Add(eventSlider);

            }

            // The hint appears only when all three lists are empty, and this runs on every
            // successful load, first or not.
            addEventHint.IsVisible = eventsOnly.Count == 0 && communitiesOnly.Count == 0 && (archivedEvents == null || archivedEvents.Count == 0 );
            return true;
        }

        /// <summary>
        /// On refresh, the push indicator is hidden once RootModel.Root reports zero notifications.
        /// Non-zero counts leave it as it is.
        /// </summary>
        public override async Task OnRefresh()
        {
            if (RootModel.Root.NotificationCount == 0)
            {
                HidePush();
            }

        }

        /// <summary>
        /// Runs on every appearance: retries a queued URI load, resets the exhibitors filter, then
        /// loads events.
        /// </summary>
        public override async Task<bool> AfterAppearing() { 
            await base.AfterAppearing();
            await App.TryQueuedUriLoad();
            ExhibitorsScreen.FilterState = null;
            // The events slider is created only by a successful first load. If that load fails,
            // the next appearance tries a first load again.
            var firstLoad = this.eventSlider == null;
            await LoadEventSlider(firstLoad);
            
            try{
                if(firstLoad) {
                    // The scroll is delayed by 20 ms and then sent back to the main thread, so the
                    // newly added slider can be laid out before it is scrolled.
                    _ = Task.Run(async () => {
                        await Task.Delay(20);
                        MainThread.BeginInvokeOnMainThread(() => {
                            ScrollToMostRelevantEvent();
                        });
                    });
                }
            }
            catch(Exception ex){
                var vals = new Dictionary<string, string>();
                vals.Add("where", this.GetType().Name);
                App.ErrorTracker.LogException(ex, true, vals);
            }
            
            return true;
        }

        /// <summary>
        /// Scrolls the events slider to the first event in eventsOnly whose end is still after now,
        /// using the same rule as focusIndex.
        /// </summary>
        private async void ScrollToMostRelevantEvent() {
            var scrollIndex = this.eventsOnly?.ToList()?.FindIndex(x => x.end > DateTime.Now);
            if(scrollIndex != null) { 
                await this.eventSlider.ScrollToIndex(scrollIndex.Value);
            }
        }

        /// <summary>
        /// Each new size allocation re-runs the scroll once the slider exists, so the relevant
        /// event stays in view after layout changes such as rotation.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if(this.eventSlider != null)
                ScrollToMostRelevantEvent();

        }

    }



}
