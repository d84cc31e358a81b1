/*
 * Builds a page that lets a signed-in user upgrade their account to organizer or open the
 * organizer registration screen, with a footer button that opens a URL from the message resources.
 * The constructor builds the whole view tree. The session's CurrentUser decides whether the
 * upgrade row and the "or" label are built and shown at all. A tap on the upgrade row calls
 * UpgradeOrganizerAsync and stores any failure in the captured-exception properties for
 * ProcessException. It then replaces the navigation stack with a ThankYouPage whose message
 * depends on the returned status. The activity indicator is shared between the layout and that tap
 * handler.
 */
using rallavio.Util;
using rallavio.Services;
using System.Net;
using System.Runtime.ExceptionServices;
using FFImageLoading.Maui;
using Microsoft.Maui.Layouts;

namespace rallavio.Views;

public class UpgradeOrganizerScreen : ZALRARELContentPage {

    /// <summary>
    /// Header bar from NavigationUtil, placed first in the outer stack above the main content.
    /// </summary>
    private readonly StackLayout _navigationLayout;
    /// <summary>
    /// Kept as a field so the async tap handler can show and hide it after the constructor returns.
    /// </summary>
    private readonly ActivityIndicator indicator;

    public UpgradeOrganizerScreen() {

        NavigationPage.SetHasNavigationBar(this, false);
        _navigationLayout = new NavigationUtil().Navigate(true, Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("flyer.freetrial"));
        // spacer sets the avatar diameter, the row height and the button's left padding, so these
        // stay in proportion; user_width is the width of each action row.
        var spacer = PlatformHelper.OnPlatform(56, 54, 54);
        var user_width = PlatformHelper.OnPlatform(274, 270, 270);

        indicator = new ActivityIndicator {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            IsVisible = false
        };

        var logo = new Image {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = 0,
            Source = "elma.png"
        };

        var evnezaService = AppSessionUtil.getEvnezaService();

        var lbl_title = new Label {
            Text = MessageUtil.getValue("flyer.hiUser"),
            TextColor = Configuration.PRIMARY_APP_COLOR,
            FontSize = PlatformHelper.OnPlatform(28, 22, 22),
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var lbl_descr = new Label {
            Text = MessageUtil.getValue("flyer.nostrings"),
            TextColor = Color.FromHex("#515151"),
            FontSize = PlatformHelper.OnPlatform(14, 12, 12),
            Margin = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // Stays null when no user is signed in; the same CurrentUser check further down decides
        // whether it is added, so the two checks must stay in step.
        AbsoluteLayout organizer_layout = null;

        if (evnezaService.CurrentUser != null) {

            // Avatar cluster wider than the avatar by 10, e.g. 56 + 10 = 66, leaving room for the
            // badge to overhang its right edge.
            var organizer_rel = new AbsoluteLayout { WidthRequest = spacer + 10, VerticalOptions = LayoutOptions.Start };

            var organizer_avatar = new CachedImage {
                Source = evnezaService.CurrentUser.Image_url,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Aspect = Aspect.AspectFill,
                WidthRequest = spacer,
                HeightRequest = spacer
            };

            // Crops the downloaded avatar to a circle with a border in the primary color.
            organizer_avatar.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation(15, Configuration.PRIMARY_APP_COLOR.ToHex()));

            var organizer_event = new Label {
                Text = IconsFontIcon.User.AsString(),
                TextColor = Colors.White,
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                FontSize = 20
            };

            var organizer_tag = new Label {
                Text = FontAwesomeIcon.Circle.AsString(),
                TextColor = Color.FromHex("#f10889"),
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                FontSize = 28
            };

            // The avatar is pinned at the top-left; the pink circle sits at proportional x 1 (the
            // right edge), and the white icon is drawn last at 0.91/0.125 so it lands on top of
            // that circle.
            organizer_rel.Add(organizer_avatar, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.None);
            organizer_rel.Add(organizer_tag, new Rect(1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);
            organizer_rel.Add(organizer_event, new Rect(0.91, 0.125, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);

            organizer_layout = new AbsoluteLayout { WidthRequest = user_width, HeightRequest = spacer, HorizontalOptions = LayoutOptions.Center };

            // The pill is spacer - 16 tall, e.g. 56 - 16 = 40, and its left padding of spacer
            // keeps the label clear of the avatar overlaid on its left end.
            var btnUpgradeOrganizer = new Frame { CornerRadius = 28, HeightRequest = spacer - 16, HasShadow = false, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Configuration.PRIMARY_APP_COLOR, Padding = new Thickness(spacer, 8, 20, 8), Content = new Label { WidthRequest = 180, Text = MessageUtil.getValue("flyer.upgradeButton"), TextColor = Colors.White, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.Center, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, FontSize = PlatformHelper.OnPlatform(14, 12, 12), FontAttributes = FontAttributes.Bold } };
            // Proportional rect 0,0,1,1 with all flags makes the pill fill the whole row; the
            // avatar cluster added after it is drawn over it.
            organizer_layout.Add(btnUpgradeOrganizer, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            organizer_layout.Add(organizer_rel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);

            // The tap is on the whole row, so touching the avatar or the pill both start the
            // upgrade.
            organizer_layout.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new DebounceCommand(async () => {
                    // Status starts at 1, so if the call throws, the thank-you branch still uses
                    // the normal upgrade text once ProcessException lets it through.
                    int status = 1;
                    try {
                        ViewUtil.ShowIndicator(indicator);
                        // Clears errors from an earlier tap so only this attempt's failure is
                        // reported.
                        CapturedNormalException = null;
                        CapturedWebException = null;
                        status = await evnezaService.UpgradeOrganizerAsync();
                        // A status of 0 is turned into a captured WebException, so it goes through
                        // the same error handling as a thrown exception.
                        if (status == 0) CapturedNormalException = ExceptionDispatchInfo.Capture(new WebException("Server error"));
                    } catch (Exception ex) {
                        CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                    } finally {
                        // In finally so the spinner is hidden whether the call succeeds, returns 0
                        // or throws.
                        ViewUtil.HideIndicator(indicator);
                    }
                    // If ProcessException returns true, the handler stops and no navigation
                    // happens.
                    if (await ProcessException(false, true)) return;
                    // Popping to root first makes the thank-you page sit on the root page instead
                    // of on this screen.
                    await App.Navigation.PopToRootAsync(false);
                    // Status -1 selects the "already organizer" text; every other status reaching
                    // here gets the upgrade thank-you text. The Event passed holds only id 0 and
                    // the primary color as hex.
                    await App.PushAsync(new ThankYouPage(new Event { id = 0, settings = new EventSetting { primary_color = Configuration.PRIMARY_APP_COLOR.ToHex() } }, status == -1 ? MessageUtil.getValue("flyer.areadyOrganizer") : MessageUtil.getValue("flyer.upgradeThankYou"), MessageUtil.getValue("flyer.upgradeThankYouTitle")));
                })
            });
        }

        // The second row repeats the same avatar-plus-badge layout, but with a fixed no_avatar
        // image and a plus icon, and it is built even when no user is signed in.
        var personal_rel = new AbsoluteLayout { WidthRequest = spacer + 10, VerticalOptions = LayoutOptions.Start };


        var personal_avatar = new CachedImage {
            Source = "no_avatar.png",
            Aspect = Aspect.AspectFill,
            WidthRequest = spacer,
            HeightRequest = spacer
        };

        personal_avatar.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation(15, Configuration.PRIMARY_APP_COLOR.ToHex()));

        var personal_event = new Label {
            Text = IconsFontIcon.Plus.AsString(),
            TextColor = Colors.White,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            FontSize = 20
        };

        var personal_tag = new Label {
            Text = FontAwesomeIcon.Circle.AsString(),
            TextColor = Color.FromHex("#f10889"),
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            FontSize = 28
        };

        // Unlike the organizer avatar, this one uses proportional positioning; at position 0,0 the
        // result is the same top-left placement.
        personal_rel.Add(personal_avatar, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);
        personal_rel.Add(personal_tag, new Rect(1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);
        personal_rel.Add(personal_event, new Rect(0.91, 0.125, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);

        var personal_layout = new AbsoluteLayout { WidthRequest = user_width, HeightRequest = spacer, HorizontalOptions = LayoutOptions.Center };

        var organizer_btn = new Frame { CornerRadius = 28, HasShadow = false, HeightRequest = spacer - 16, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Configuration.PRIMARY_APP_COLOR, Padding = new Thickness(spacer, 8, 20, 8), Content = new Label { WidthRequest = 180, Text = MessageUtil.getValue("flyer.createOrgButton"), TextColor = Colors.White, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.Center, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, FontSize = PlatformHelper.OnPlatform(14, 12, 12), FontAttributes = FontAttributes.Bold } };

        personal_layout.Add(organizer_btn, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

        personal_layout.Add(personal_rel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize), AbsoluteLayoutFlags.PositionProportional);


        // Opens registration with no service call, so this row has no indicator or error handling.
        personal_layout.GestureRecognizers.Add(new TapGestureRecognizer {
            Command = new DebounceCommand(async () => {
                await App.PushAsync(new RegisterOrganizerScreen());
            })
        });

        var or_lbl = new Label { Text = MessageUtil.getValue("flyer.or"), FontSize = 20, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, TextColor = Color.FromHex("#515151") };

        var layout_options = new StackLayout {
            Spacing = 10,
            Padding = new Thickness(10, 30, 10, 30),
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End
        };

        // Signed-in users see upgrade, "or", then create-organizer; others see only the
        // create-organizer row.
        if (evnezaService.CurrentUser != null) {
            layout_options.Children.Add(organizer_layout);
            layout_options.Children.Add(or_lbl);
        }
        layout_options.Children.Add(personal_layout);

        // Defaults apply to every platform except Android, which gets a larger footer button.
        int buttonWidth = 15;
        int height = 30;

        if (DeviceInfo.Platform == DevicePlatform.Android) {
            buttonWidth = 20;
            height = 40;
        }

        // CornerRadius of half the height with an equal width makes the button a circle, e.g.
        // Android 40 gives radius 20 and font 20 * 1.5 = 30; otherwise 30 gives radius 15 and font
        // 22.5.
        var btn_dw = new Button {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            CornerRadius = height / 2,
            BorderWidth = 1,
            BorderColor = Colors.White,
            Padding = 0,
            FontSize = buttonWidth * 1.5,
            Text = IconsFontIcon.AppStore.AsString(),
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            TextColor = Colors.White,
            HeightRequest = height,
            WidthRequest = height,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // A malformed "evneza.url" value makes new Uri throw, and the empty catch swallows it, so
        // the tap then simply does nothing.
        btn_dw.Clicked += (sender, e) => {
            try {
                Launcher.OpenAsync(new Uri(MessageUtil.getValue("evneza.url")));
            } catch (Exception) {}
        };

        var layout_download = new ContentView {
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(5, 10, 5, 8),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.End,
            Content = btn_dw
        };

        // The indicator sits between the logo and the greeting text, and the CenterAndExpand text
        // block takes up the spare height so layout_options settles near the bottom.
        var layout = new StackLayout {
            BackgroundColor = Colors.White,
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            Children = {
                logo,
                indicator,
                new StackLayout {
                    Padding = new Thickness(25, 10, 25, 10),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = { lbl_title, lbl_descr }
                },
                layout_options
            }
        };

        // Scrolling keeps all rows reachable on short screens; the outer stack's top padding
        // reserves AppUtil.TopPaddingMainContent above the header.
        var container = new ScrollView { VerticalOptions = LayoutOptions.StartAndExpand, };
        var all = new StackLayout {
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Spacing = 0,
            BackgroundColor = Colors.White,
            Children = { _navigationLayout, layout, layout_download }
        };

        // The footer with the download button is added after the main stack, so it scrolls with
        // the content instead of staying fixed.
        container.Content = all;
        Content = container;
    }
}
