/*
 * Builds two information screens and the slide data they use. ExplainRallaVio shows a carousel of
 * explanation slides, one per entry in Configuration.EXPLAIN_STRINGS, each pairing localized text
 * with a locale-specific numbered image. Below the carousel are a two-by-two grid of support and
 * legal buttons and an about button. A small label in its navigation bar opens DebugInfoPage,
 * which lists version, user and push-notification state. ExplainSlide objects are the carousel
 * items, bound to the slide template by property name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using rallavio.Util;
using rallavio.Views;

namespace rallavio
{
    /// <summary>
    /// A diagnostic page showing one label-value pair per grid row, read once when the page is
    /// constructed.
    /// </summary>
    public class DebugInfoPage : ZALRARELContentPage
    {
        public DebugInfoPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // The first positional argument is isBackShow, as at the named call in
            // ExplainRallaVio, so this bar shows a back button and nothing else is customised.
            var navigationLayout = new NavigationUtil().Navigate(true, null, null, null, null, null, null);

            var grid = new Grid
            {
                Padding = 10,
                ColumnSpacing = 10,
                RowSpacing = 5
            };

            // Each value label uses row and then increments it, so every pair shares a row. For
            // example, version is on row 0, build on row 1, and the seven pairs fill rows 0
            // through 6.
            int row = 0;
            grid.Add(new Label() { Text = "Version number", TextColor = Colors.Black }, 0, row);
            grid.Add(new Label() { Text = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString, TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "Build number", TextColor = Colors.Black }, 0, row);
            grid.Add(new Label() { Text = Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString, TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "User id", TextColor = Colors.Black }, 0, row);
            // With no current user, the null-conditional gives null and the value cell stays
            // empty.
            grid.Add(new Label() { Text = RootModel.Root.CurrentUser?.Id.ToString(), TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "User email", TextColor = Colors.Black }, 0, row);
            grid.Add(new Label() { Text = RootModel.Root.CurrentUser?.Email.ToString(), TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "Push token", TextColor = Colors.Black }, 0, row);
            grid.Add(new Label() { Text = App.PushToken, TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "Push initialized", TextColor = Colors.Black }, 0, row);
            grid.Add(new Label() { Text = App.PushTokenRegistered ? "true" : "false", TextColor = Colors.Black }, 1, row++);

            grid.Add(new Label() { Text = "Push preference", TextColor = Colors.Black }, 0, row);
            // If the setting was never stored, Preferences.Get returns the default true, so the
            // page shows "true".
            grid.Add(new Label() { Text = Preferences.Get(Configuration.PushNotificationsEnabledSetting, true) ? "true" : "false", TextColor = Colors.Black }, 1, row++);

            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                BackgroundColor = Color.FromArgb("f8f8f8"),
                Spacing = 0,
                Children =
                {
                    navigationLayout,
                    grid
                }
            };
        }
    }

    /// <summary>
    /// The explanation screen reached with a back button. It is built entirely in the constructor,
    /// and its layout depends on the locale and the platform width.
    /// </summary>
    public class ExplainRallaVio : ZALRARELContentPage
    {
        private CarouselView imageSlider;
        private StackLayout eventBubbleLayout;
        /// <summary>
        /// Static, so each new ExplainRallaVio replaces the single shared instance, and all pages
        /// see the most recently built one.
        /// </summary>
        public static StackLayout eventMessageLayout;
        StackLayout allignEventBubbleLayout;
        string localization;
        string imagePath;
        string[] descriptionOfimage;
        StackLayoutUtil eventsRenderingLayout;
        Layout navigationLayout;
        public ExplainRallaVio()
        {
            // Read once and used both for the image-name prefix and for the stored localization
            // field.
            string locale = AppUtil.Locale();

            NavigationPage.SetHasNavigationBar(this, false);

            // Pushes DebugInfoPage through App.PushAsync with animation when the navigation-bar
            // label is tapped.
            TapGestureRecognizer debugClick = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PushAsync(new DebugInfoPage(), true);
                })
            };

            var debugButtonOnSplash = new Label
            {
                HeightRequest = 44,
                WidthRequest = 44,
                FontAutoScalingEnabled = false,
                FontFamily = Fonts.FontAwesome,
                FontSize = 20,
                Text = "\uF0E4",
                TextColor = Color.FromArgb("66FFFFFF"),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            debugButtonOnSplash.GestureRecognizers.Add(debugClick);

            // The debug label goes into the navigation bar's right slot, next to the back button.
            navigationLayout = new NavigationUtil().Navigate(
                isBackShow: true,
                rightButton: debugButtonOnSplash);
            localization = locale;

            eventBubbleLayout = new StackLayout();

            // For alligning both the image and message to left/right.
            allignEventBubbleLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            // Layout for the message text.
            eventMessageLayout = new StackLayout
            {
                WidthRequest = 200,
                Padding = new Thickness(18, 10, 10, 10)
            };

            // Only the exact value "nl" selects the Dutch images; every other locale, including an
            // empty one, falls back to the English set.
            if (locale == "nl")
            {
                imagePath = "nl_scherm_pagina";
            }
            else
            {
                imagePath = "en_scherm_pagina";
            }

            descriptionOfimage = new string[Configuration.EXPLAIN_STRINGS.Length];

            List<ExplainSlide> explainSlides = new List<ExplainSlide>();

            // Slide numbers are one-based in file names. For the English locale, i = 0 yields
            // "en_scherm_pagina_1.png" and i = 2 yields "en_scherm_pagina_3.png", paired with the
            // message text for EXPLAIN_STRINGS[i].
            for (int i = 0; i < Configuration.EXPLAIN_STRINGS.Length; i++)
            {
                explainSlides.Add(new ExplainSlide
                {
                    Description = MessageUtil.getValue(Configuration.EXPLAIN_STRINGS[i]),
                    ImagePath = imagePath + "_" + (i + 1) + ".png"
                });
            }

            // Sets a grey-to-white FromColor and ToColor on StackLayoutUtil, with its width later
            // matched to the slider.
            eventsRenderingLayout = new StackLayoutUtil
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Spacing = 4,
                Padding = 20
            };
            eventsRenderingLayout.FromColor = Color.FromRgb(226, 226, 226);
            eventsRenderingLayout.ToColor = Color.FromRgb(255, 255, 255);

            // Each of the four menu buttons applies MenuCase to its localized label and uses
            // PRIMARY_APP_COLOR with white text.
            View termsButtonView = ViewUtil.getOneImageButtonLayoutRedesign(ViewUtil.MenuCase(MessageUtil.getValue("label.user.agreement")), true, false, Configuration.PRIMARY_APP_COLOR, Colors.White, Configuration.PRIMARY_APP_COLOR, 0, true);

            TapGestureRecognizer termsButtonTapRecognizer;
            termsButtonTapRecognizer = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new UserAgreement());
                })
            };
            termsButtonView.GestureRecognizers.Add(termsButtonTapRecognizer);

            View privacyButtonView = ViewUtil.getOneImageButtonLayoutRedesign(ViewUtil.MenuCase(MessageUtil.getValue("label.privacy.statement")), true, false, Configuration.PRIMARY_APP_COLOR, Colors.White, Configuration.PRIMARY_APP_COLOR, 0, true);
            TapGestureRecognizer privacyButtonTapRecognizer;
            privacyButtonTapRecognizer = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new PrivacyPolicy());
                })
            };
            privacyButtonView.GestureRecognizers.Add(privacyButtonTapRecognizer);

            View contactSupportView = ViewUtil.getOneImageButtonLayoutRedesign(ViewUtil.MenuCase(MessageUtil.getValue("label.contact.support")), true, false, Configuration.PRIMARY_APP_COLOR, Colors.White, Configuration.PRIMARY_APP_COLOR, 0, true);
            TapGestureRecognizer contactSupportRecognizer;
            contactSupportRecognizer = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // Builds a mailto URI from the "email.support" message and hands it to
                    // Launcher.OpenAsync; a value that does not form a valid URI makes the Uri
                    // constructor throw inside the command.
                    await Launcher.OpenAsync(new Uri("mailto:" + MessageUtil.getValue("email.support")));
                })
            };
            contactSupportView.GestureRecognizers.Add(contactSupportRecognizer);

            View supportPageView = ViewUtil.getOneImageButtonLayoutRedesign(ViewUtil.MenuCase(MessageUtil.getValue("label.support-page")), true, false, Configuration.PRIMARY_APP_COLOR, Colors.White, Configuration.PRIMARY_APP_COLOR, 0, true);
            TapGestureRecognizer supportPageClickRecognizer;
            supportPageClickRecognizer = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new FAQScreen());
                })
            };
            supportPageView.GestureRecognizers.Add(supportPageClickRecognizer);


            // A per-platform width that is reused for the carousel, each slide grid, its image and
            // eventsRenderingLayout, so that all of them line up.
            var sliderWidth = PlatformHelper.OnPlatform(320, 320, 450);

            imageSlider = new CarouselView
            {
                WidthRequest = sliderWidth,
                HeightRequest = 420,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                ItemsSource = explainSlides,
                ItemTemplate = new DataTemplate(() =>
                {
                    var sliderItem = new Grid
                    {
                        WidthRequest = sliderWidth,
                    };

                    // Row heights: the image gets a fixed 177, the divider 1, and the description
                    // sizes to its text, so slides with longer text grow downward.
                    sliderItem.RowDefinitions.Add(new RowDefinition { Height = new GridLength(177, GridUnitType.Absolute) });
                    sliderItem.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
                    sliderItem.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                    var image = new Image
                    {
                        WidthRequest = sliderWidth,
                    };
                    // Binds by property name to ExplainSlide; renaming ImagePath or Description
                    // there would leave these bindings empty with no compile error.
                    image.SetBinding(Image.SourceProperty, "ImagePath");
                    sliderItem.Add(image, 0, 0);

                    var divider = new BoxView
                    {
                        BackgroundColor = Colors.DarkGray
                    };
                    sliderItem.Add(divider, 0, 1);

                    var description = new Label
                    {
                        Padding = new Thickness(10),
                        FontSize = AppUtil.FontSizeDefault,
                        TextColor = Color.FromRgb(69, 68, 68),
                        LineHeight = 1.25
                    };
                    description.SetBinding(Label.TextProperty, "Description");
                    sliderItem.Add(description, 0, 2);

                    return sliderItem;
                })
            };

            // Linked through imageSlider.IndicatorView, so it shows one dot per slide and tracks
            // the current position; it is still placed in Content separately to be visible.
            var indicatorView = new IndicatorView
            {
                HorizontalOptions = LayoutOptions.Center,
                IndicatorColor = Colors.LightGray,
                SelectedIndicatorColor = Colors.DarkGray,
                Margin = new Thickness(10)
            };
            imageSlider.IndicatorView = indicatorView;

            eventsRenderingLayout.WidthRequest = sliderWidth;
            eventsRenderingLayout.HorizontalOptions = LayoutOptions.Center;


            // Two equal star columns; Grid.Add creates the rows as needed, giving support page and
            // contact in row 0, and terms and privacy in row 1.
            var bottomButtonsGrid = new Grid
            {
                ColumnSpacing = 1,
                RowSpacing = 1
            };

            bottomButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            bottomButtonsGrid.Add(supportPageView, 0, 0);
            bottomButtonsGrid.Add(contactSupportView, 1, 0);
            bottomButtonsGrid.Add(termsButtonView, 0, 1);
            bottomButtonsGrid.Add(privacyButtonView, 1, 1);

            // Inverted style compared with the grid buttons: white background with
            // DARK_PRIMARY_APP_COLOR text.
            var aboutZalrarelButton = ViewUtil.getOneImageButtonLayoutRedesign(
                MessageUtil.getValue("label.evneza-promotion"),
                expand: true,
                red: false,
                color: Configuration.DARK_PRIMARY_APP_COLOR,
                backgroundColor: Colors.White,
                buttonBorder: Colors.White,
                imagePadding: 0,
                showButtonOutline: true
            );
            TapGestureRecognizer aboutZalrarelClickRecognizer = new TapGestureRecognizer();
            aboutZalrarelClickRecognizer.Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new FlyerScreen());
            });
            aboutZalrarelButton.GestureRecognizers.Add(aboutZalrarelClickRecognizer);

            // Stacks top to bottom: navigation, carousel, dots, button grid, about button, and a
            // 1-high BoxView at the end.
            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                BackgroundColor = Color.FromArgb("f8f8f8"),
                Spacing = 0,
                Children = {
                    navigationLayout,
                    imageSlider,
                    indicatorView,
                    bottomButtonsGrid,
                    aboutZalrarelButton,
                    new BoxView { HeightRequest = 1 }
                }
            };
        }
    }

    /// <summary>
    /// A plain item for the carousel; its property names must match the binding paths in
    /// ExplainRallaVio's slide template.
    /// </summary>
    public class ExplainSlide
    {
        public string ImagePath { get; set; }
        public string Description { get; set; }

        public ExplainSlide()
        {
        }
    }
}
