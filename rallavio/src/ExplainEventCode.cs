/*
 * Shows a screen explaining event codes, with one variant for no event and one for a specific
 * event. Both constructors end in initialize, which builds the header and description label and
 * then calls SetExplainEventCodeScreen to assemble the page. The event stored in _zalrarelEvent
 * decides the description text, the first button's text and where that button leads. primaryColor
 * sets the page background and is passed on to AddEventCode, so an event screen keeps the event's
 * color across that step.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using rallavio.Util;

namespace rallavio
{
    public class ExplainEventCode : ZALRARELContentPage
    {
        /// <summary>
        /// These three views are created in initialize and then read by SetExplainEventCodeScreen,
        /// which adds label2 and headerStackLayout to the page, so they must exist before that
        /// method runs.
        /// </summary>
        StackLayout headerStackLayout;
        StackLayout eventCodeTextLayout;
        Label label2;

        // Holds the event data passed in.
        private Event _zalrarelEvent;

        // Default primary color.
        private Color primaryColor = Configuration.TERTIAR_APP_COLOR;

        // Constructor for screen without event-specific information.
        public ExplainEventCode()
        {
            // Without an event there is no event-specific text, so the generic explanation string
            // is used. _zalrarelEvent stays null, which later switches the first button to the plain
            // app screen.
            initialize(MessageUtil.getValue("label.eventcode.explain.line2"));
        }

        // Constructor for screen with event-specific information.
        public ExplainEventCode(Event ev, Color primColor)
        {
            // The event must be assigned before initialize runs, because SetExplainEventCodeScreen
            // reads _zalrarelEvent to pick the button text and target. A null ev throws at the
            // GetLocalizedString call below.
            _zalrarelEvent = ev;
            // Overrides the TERTIAR_APP_COLOR default; the page background and the AddEventCode
            // screen both use this value.
            primaryColor = primColor;
            initialize(_zalrarelEvent.GetLocalizedString("label.eventcode-community.explain.line2"));
        }

        /// <summary>
        /// Builds the header row and the description label from the given text, then hands off to
        /// SetExplainEventCodeScreen to finish the layout and set Content.
        /// </summary>
        protected void initialize(string description)
        {
            // The system navigation bar is hidden because the header row supplies its own back
            // button.
            NavigationPage.SetHasNavigationBar(this, false);

            #region Back Button

            // The 44 by 44 ContentView gives a larger tap area than the 30 by 30 image it wraps.
            ContentView backButton = new ContentView
            {
                WidthRequest = 44,
                HeightRequest = 44,
                HorizontalOptions = LayoutOptions.Start,
                StyleId = ButtonUtil.RETURN_BACK,
                Content = new Image
                {
                    Source = "back_circle.png",
                    HeightRequest = 30,
                    WidthRequest = 30,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };

            TapGestureRecognizer backTgr = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // Pops this page off the app's navigation stack with animation.
                    await App.PopAsync(true);
                })
            };

            backButton.GestureRecognizers.Add(backTgr);

            #endregion Back Button

            // The trailing 44-wide BoxView matches the back button's width, so the logo has
            // equal-width neighbours on both sides of the horizontal row.
            headerStackLayout = new StackLayout
            {
                Spacing = 20,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 10, 0, 0),
                Children = {
                    backButton,
                    new Image
                    {
                        HeightRequest = 40,
                        Source = "SplashLogo.png"
                    },
                    new BoxView
                    {
                        WidthRequest = 44
                    }
                }
            };

            // Shows the description chosen by the constructor, either the generic text or the
            // event's localized text.
            label2 = new Label
            {
                Text = description,
                FontSize = AppUtil.FontSizeDefault,
                TextColor = Colors.White,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Left empty here; SetExplainEventCodeScreen sets its padding and size and adds the
            // illustration, label and buttons.
            eventCodeTextLayout = new StackLayout();

            // Both arguments are passed as null and the method body does not read them.
            SetExplainEventCodeScreen(null, null);
        }

        /// <summary>
        /// Pushes MyEvneZaScreen onto this page's navigation stack; only the first button uses it,
        /// and only when there is no event.
        /// </summary>
        private async System.Threading.Tasks.Task NavigationMyEvneZa()
        {
            await Navigation.PushAsync(new MyEvneZaScreen());
        }

        /// <summary>
        /// Styles eventCodeTextLayout and fills it in order: illustration, label2, the event-code
        /// button and the about button. It then replaces Content with a stack of the header and
        /// this layout. It appends to eventCodeTextLayout without clearing it first.
        /// </summary>
        public void SetExplainEventCodeScreen(ScrollView imageSlider, StackLayout eventBubbleLayout)
        {
            eventCodeTextLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 40, AppUtil.RIGHT_MARGIN_2, 20);
            // Caps the text column at 360 wide so that, centered, it stays narrow on large
            // screens.
            eventCodeTextLayout.MaximumWidthRequest = 360;

            eventCodeTextLayout.HorizontalOptions = LayoutOptions.Center;
            eventCodeTextLayout.Orientation = StackOrientation.Vertical;
            eventCodeTextLayout.VerticalOptions = LayoutOptions.Start;
            eventCodeTextLayout.Spacing = 30;

            // Add lock illustration at the top
            eventCodeTextLayout.Children.Add(new Image
            {
                WidthRequest = 120,
                HeightRequest = 100,
                Source = "lock_illustration.png"
            });

            eventCodeTextLayout.Children.Add(label2);

            /*
             * BUTTON 1: I HAVE AN EVENT CODE
             */

            // Text depends on whether we have event data or not.
            string goButtonText = _zalrarelEvent != null
                ? _zalrarelEvent.GetLocalizedString("label.have-code")
                : MessageUtil.getValue("label.go.MyEvneza");

            // Transparent background with a white outline and white text, so the button sits on
            // the primaryColor background.
            ButtonLayout goBtn = ViewUtil.getOneImageButtonLayoutRedesign(
                goButtonText,
                expand: true,
                red: false,
                backgroundColor: Colors.Transparent,
                color: Colors.White,
                buttonBorder: Colors.White,
                imagePadding: 0,
                showButtonOutline: true
            );
            goBtn.Label.TextDecorations = TextDecorations.Underline;
            goBtn.Label.HorizontalTextAlignment = TextAlignment.Center;
            goBtn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // Read at tap time, not at build time, so the branch follows whatever
                    // _zalrarelEvent holds when the button is pressed.
                    if (_zalrarelEvent != null)
                    {
                        // Passes the event's logo_url and primaryColor to AddEventCode so it can
                        // carry the event's look, and uses App.ReplaceAsync instead of a push.
                        await App.ReplaceAsync(new AddEventCode(false, _zalrarelEvent.logo_url, null, null, primaryColor, true), true);
                    }
                    else
                    {
                        await NavigationMyEvneZa();
                    }
                })
            });

            // The button is added after label2 and before aboutBtn, which sets its position in the
            // vertical stack.
            eventCodeTextLayout.Children.Add(goBtn);

            /*
             * BUTTON 2: READ MORE ABOUT RALLAVIO
             */

            ButtonLayout aboutBtn = ViewUtil.getOneImageButtonLayoutRedesign(
                MessageUtil.getValue("label.evneza-promotion"),
                expand: true,
                red: false,
                backgroundColor: Colors.Transparent,
                color: Colors.White,
                buttonBorder: Colors.White,
                imagePadding: 0,
                showButtonOutline: true
            );
            // Same outline style as goBtn, but without underlined text.
            aboutBtn.Label.HorizontalTextAlignment = TextAlignment.Center;

            var aboutTapGestureRecognizer = new TapGestureRecognizer();

            aboutTapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                // Opens FlyerScreen; the same target is used by the about button on
                // ExplainRallaVio.
                await Navigation.PushAsync(new FlyerScreen());
            });

            aboutBtn.GestureRecognizers.Add(aboutTapGestureRecognizer);

            eventCodeTextLayout.Children.Add(aboutBtn);

            // Content stack layout, add both views in.
            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                BackgroundColor = primaryColor,
                Children = { headerStackLayout, eventCodeTextLayout }
            };
        }
    }

    /// <summary>
    /// Forwards the event and color to the event-specific base constructor and adds no behaviour of
    /// its own.
    /// </summary>
    public class ExplainEventCodeCommunity : ExplainEventCode
    {
        public ExplainEventCodeCommunity(Event ev, Color primColor) : base(ev, primColor)
        {
        }
    }
}
