/*
 * Shows a farewell page for an event that has ended: the event's round icon, a greeting to the
 * current user, a message naming the event and its date, two buttons and a social media bar.
 * Everything is built once in the constructor from the passed event and from the current user held
 * by the session's EvnezaService, so both must be available when the page is created. The contacts
 * button opens MyContactsScreen through App.PushAsync, and the promotion button pushes FlyerScreen
 * onto this page's own navigation stack. The header, the content and the social bar all sit in one
 * scroll view, so none of them stays fixed.
 */
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio.Views
{
    public class EventClosedScreen : ZALRARELContentPage
    {
        private readonly Event _zalrarelEvent;
        /// <summary>
        /// The header is the first child inside the scroll view, so it scrolls away with the rest
        /// of the page.
        /// </summary>
        private readonly Layout _navigationLayout;

        /// <summary>
        /// zalrarelEvent must not be null; its icon_url, name and ShortDateString are read while the
        /// page is built.
        /// </summary>
        public EventClosedScreen(Event zalrarelEvent)
        {
            _zalrarelEvent = zalrarelEvent;
            // The system navigation bar is hidden because the page draws its own header from
            // NavigationUtil at the top of its content.
            NavigationPage.SetHasNavigationBar(this, false);

            _navigationLayout = new NavigationUtil().Navigate(true, Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("eventclosed.title"), null, null, null, null);

            // The event icon is shown as a 90 by 90 circle through FFImageLoading. A downloaded
            // image is cached for 30 days. A failed load is retried once after 5000 ms, and
            // placeholder.png is shown both while loading and after an error. AspectFit keeps the
            // whole image visible inside the circle transformation.
            CachedImage ciIcon = new CachedImage
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 90,
                WidthRequest = 90,
                Source = zalrarelEvent.icon_url,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "placeholder.png",
                Aspect = Aspect.AspectFit,
                Transformations = { new CircleTransformation() },
                Margin = new Thickness(0, 20, 0, 0)
            };

            // CurrentUser is dereferenced below with no null check, so a null service or a null
            // current user throws while the page is being built.
            EvnezaService _evnezaService = AppSessionUtil.getEvnezaService();

            // The greeting depends on the locale. For "de" it reads "Hallo " followed by the
            // user's Fullname; for any other locale it reads "Hi " followed by First_name only.
            Label lblHello = new Label
            {
                Text = AppUtil.Locale() == "de" ? $"Hallo {_evnezaService.CurrentUser.Fullname}" : $"Hi {_evnezaService.CurrentUser.First_name}",
                TextColor = Configuration.PRIMARY_APP_COLOR,
                FontSize = 34,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // The two message resources are joined with a newline, and the result is used as the
            // format string. Argument 0 is the event name and argument 1 is its ShortDateString,
            // so placeholders {0} and {1} in the resources receive them. Any other literal braces
            // in the resource text would make string.Format throw a FormatException.
            Label lblMessage = new Label
            {
                Text = string.Format($"{MessageUtil.getValue("eventclosed.niceseenyou")}\n{MessageUtil.getValue("eventclosed.closedevent")}", zalrarelEvent.name, zalrarelEvent.ShortDateString),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = AppUtil.COLOR_TEXT
            };

            // The contacts text and the goodbye text are joined with a single space into one
            // centred paragraph.
            Label lblContacts = new Label
            {
                Text = MessageUtil.getValue("eventclosed.contacts") + " " + MessageUtil.getValue("eventclosed.bye"),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = AppUtil.COLOR_TEXT
            };

            Label lblTeam = new Label
            {
                Text = MessageUtil.getValue("eventclosed.team"),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = AppUtil.COLOR_TEXT
            };

            // The button is a fixed 250 by 50 frame with CornerRadius 25, which is half its
            // height, so both ends are fully rounded into a pill. Horizontal padding of 30 on each
            // side leaves 190 units of width for the 35-wide icon, the 8 spacing and the 140-wide
            // label, which together fill 183.
            Frame frame = new Frame
            {
                WidthRequest = 250,
                CornerRadius = 25,
                HeightRequest = 50,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                Padding = new Thickness(30, 8, 30, 8),
                Content =
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Fill,
                        WidthRequest = 180,
                        Spacing = 8,
                        Children =
                    {
                        new Image
                        {
                            Source = "Deelnemers_icon.png",
                            WidthRequest = 35,
                            HeightRequest = 35,
                            Aspect = Aspect.AspectFill,
                            VerticalOptions = LayoutOptions.Start
                        },
                        new Label
                        {
                            WidthRequest = 140,
                            HeightRequest = 40,
                            Text = MessageUtil.getValue("label.my.contacts"),
                            TextColor = Colors.White,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = 14,
                            FontAttributes = FontAttributes.Bold,
                        }
                    }
                    }
            };
            // The tap handler opens the contacts screen through App.PushAsync rather than through
            // this page's Navigation property, as the second button does.
            var tapGestureRecognizer = new TapGestureRecognizer { Command = new DebounceCommand(async () => await App.PushAsync(new MyContactsScreen())) };
            frame.GestureRecognizers.Add(tapGestureRecognizer);

            Frame frame2 = new Frame
            {
                WidthRequest = 250,
                CornerRadius = 25,
                HasShadow = false,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                Padding = new Thickness(30, 8, 30, 8),
                Content =
                    new StackLayout
                    {
                        WidthRequest = 180,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Fill,
                        Spacing = 8,
                        Children =
                    {
                        new Image
                        {
                            Source = "icon_wit.png",
                            WidthRequest = 35,
                            HeightRequest = 35,
                            Aspect = Aspect.AspectFill,
                            VerticalOptions = LayoutOptions.Start
                        },
                        new Label
                        {
                            WidthRequest = 140,
                            HeightRequest = 40,
                            LineBreakMode = LineBreakMode.WordWrap,
                            LineHeight = 1,
                            Text = MessageUtil.getValue("label.evneza-promotion"),
                            TextColor = Colors.White,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.Center,
                            FontSize = 14,
                            FontAttributes = FontAttributes.Bold,
                        }
                    }
                    }
            };
            // This tap pushes FlyerScreen onto this page's own navigation stack; it has the same
            // layout as the first button but a different icon and label.
            var tapGestureRecognizer2 = new TapGestureRecognizer { Command = new DebounceCommand(async () => await Navigation.PushAsync(new FlyerScreen())) };
            frame2.GestureRecognizers.Add(tapGestureRecognizer2);

            // The two buttons sit on a light grey band. VerticalOptions End keeps the band below
            // the centred text block inside the white layout.
            StackLayout slButtons = new StackLayout
            {
                Spacing = 20,
                Padding = new Thickness(10, 20, 10, 20),
                BackgroundColor = Color.FromArgb("#f6f6f6"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Children =
                {
                   frame,frame2
                }
            };

            // The social bar receives five link values read from the message resources, an extra
            // list of icons and the evneza.url value. The extra list holds a single store-review
            // icon.
            Microsoft.Maui.Controls.View sm_icons = ViewUtil.SocialMediaIcons(Configuration.PRIMARY_APP_COLOR,
                                                                              MessageUtil.getValue("link.social.twitter"),
                                                                              MessageUtil.getValue("link.social.facebook"),
                                                                              MessageUtil.getValue("link.social.linkedin"),
                                                                              MessageUtil.getValue("link.social.insta"),
                                                                              MessageUtil.getValue("link.social.youtube"),
                                                                              new List<SocialIcon> {new SocialIcon("rate_appstore.png", new DebounceCommand(() =>
                                                                              {
                                                                                  // OnPlatform chooses the identifier string for the
                                                                                  // running platform, iOS or Android, and the review
                                                                                  // plugin opens that store's review page.
                                                                                  Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage(PlatformHelper.OnPlatform<string>(ios: "IOS_APP_STORE_ID", android: "ANDROID_PACKAGE_NAME"));
                                                                              })) },
                                                                              MessageUtil.getValue("evneza.url"));

            // The social bar sits on the primary app colour, with a little more padding above (5)
            // than below (3).
            StackLayout stls = new StackLayout
            {
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Padding = new Thickness(0, 5, 0, 3),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Children = { sm_icons }
            };

           

            // The white content area stacks the icon, then the text block, then the button band,
            // with no spacing between them. CenterAndExpand on the text block lets it take the
            // spare height and centres the labels within it.
            StackLayout layout = new StackLayout
            {
                BackgroundColor = Colors.White,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    ciIcon,
                    new StackLayout
                    {
                       Padding = new Thickness(25, 5, 25, 10),
                       VerticalOptions = LayoutOptions.CenterAndExpand,
                       Children =
                       {
                           lblHello,
                           lblMessage,
                           lblContacts,
                           lblTeam
                       }
                    },
                   slButtons
                }
            };

            // The top padding AppUtil.TopPaddingMainContent goes above the header. All three
            // sections sit in a single vertical stack, so the page scrolls as one piece.
            ScrollView _scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 0,
                    BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                    Children =
                    {
                        _navigationLayout,
                        layout,
                        stls
                    },
                },
            };

            // The scroll view becomes the page content only after every child has been built.
            Content = _scrollView;
        }
    }
}
