/*
 * Confirmation page showing a title, the given confirmation text and a continue button, all
 * coloured with the event's primary colour. The button removes up to two pages from the navigation
 * stack before popping, so the user goes back past the pages that came before this one.
 */
using rallavio.Util;

namespace rallavio.Views
{
    public class ThankYouPage : ZALRARELContentPage
    {
        public ThankYouPage(Event zalrarelEvent, string confirmationText, string title = null)
        {
            // Both a null and an empty title fall back to the localized thank-you label.
            if (string.IsNullOrEmpty(title))
            {
                title = MessageUtil.getValue("label.thankyou");
            }
            NavigationPage.SetHasNavigationBar(this, false);
            var _navigationLayout = new NavigationUtil().Navigate(false, zalrarelEvent.PrimaryColor);

            var thankYou = new UnderLineLabel(title, 18, Colors.Black)
            {
                FontAttributes = FontAttributes.Bold,
                Opacity = 0.9,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
            };

            var description = new Label()
            {
                Text = confirmationText,
                TextColor = Colors.Black,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                Opacity = 0.7,
                FontSize = 18
            };

            var continueButton = new Button()
            {
                Text = MessageUtil.getValue("label.continue"),
                TextColor = Colors.White,
                WidthRequest = 200,
                BackgroundColor = zalrarelEvent.PrimaryColor,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Command = new Util.DebounceCommand(async () =>
                {
                    // With 5 pages, indexes 3 and 2 are removed, in that order, so that index 2
                    // still points at the original page; the stack becomes pages 0, 1 and 4, and
                    // the pop leaves page 1 on top. With 4 pages only index 2 is removed. With
                    // fewer than 4, the page is simply popped.
                    int count = App.Navigation.Navigation.NavigationStack.Count;

                    if (count >= 5)
                    {
                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[3]);
                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[2]);
                    }
                    else if (count == 4)
                    {
                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[2]);
                    }

                    await App.PopAsync(true);
                })
            };

            StackLayout contents = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = 15,
                Spacing = 40,
                Children =
                {
                    thankYou,
                    description,
                    continueButton,
                }
            };

            // This wrapper fills the space below the navigation bar with white while the inner
            // stack stays vertically centred.
            StackLayout content = new StackLayout();
            content.Children.Add(contents);
            content.VerticalOptions = LayoutOptions.FillAndExpand;
            content.BackgroundColor = Colors.White;

            ParentStackLayout myContent = new ParentStackLayout()
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.White,
                Children = { _navigationLayout, content }
            };

            Content = myContent;
        }
    }
}
