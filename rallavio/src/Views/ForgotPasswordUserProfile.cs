/*
 * Confirmation page shown after an account is recovered. It places a custom navigation bar above a
 * scrolling stack that holds a change button, an activity indicator, the recovery message and a
 * continue button. Only the continue button gets a tap handler in this constructor, and that
 * handler awaits App.PopTo<UserProfile>. The whole layout is padded at the top by
 * AppUtil.TopPaddingMainContent, like the other screens built on ParentStackLayout.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using static rallavio.Util.AppUtil;

namespace rallavio.Views
{
    /// <summary>
    /// Displays a confirmation message to the former user of a just recovered account
    /// </summary>
    public class ForgotPasswordUserProfile : ZALRARELContentPage
    {
        public ForgotPasswordUserProfile()
        {
            // The system bar is hidden because the bar from NavigationUtil is placed first in the
            // page content instead.
            NavigationPage.SetHasNavigationBar(this, false);

            //NavBar
            var navBar = new NavigationUtil().Navigate(true);

            //recoveredAccount button
            View renewPasswordButton = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.word.change"), true, false,
                null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);
            var activityIndicator = new ActivityIndicator();

            //recoveredAccount info message
            var recoveredAccountLabel = LabelUtil.createLabel(MessageUtil.getValue("message.forgottenPasswordRecovered"), Font.SystemFontOfSize(FontSize14), Color.FromRgb(87, 86, 86));
            recoveredAccountLabel.VerticalOptions = LayoutOptions.Center;

            //continue button
            View continueButton = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.continue"), true, true,
                "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);
            // The tap goes through a DebounceCommand that wraps an async lambda, and the
            // navigation is awaited inside that lambda.
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await App.PopTo<UserProfile>();
                })
            };

            // The recognizer is attached to the button's whole layout view, so a tap anywhere on
            // it runs the command.
            continueButton.GestureRecognizers.Add(tapGestureRecognizer);

            //recoveredAccount stack
            var recoveredAccountStack = new StackLayout
            {
                Padding = new Thickness(LEFT_MARGIN_1, 0, RIGHT_MARGIN_1, 15),
                Children = { recoveredAccountLabel },
                Orientation = StackOrientation.Vertical,
                Spacing = 15
            };

            //scroll
            var scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = new StackLayout
                {
                    Children = { renewPasswordButton, activityIndicator, recoveredAccountStack, continueButton }
                },
                IsClippedToBounds = true,
            };

            //final layout
            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children = { navBar, scroll }
            };
        }
    }
}
