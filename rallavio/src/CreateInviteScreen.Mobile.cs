using rallavio.Util;

namespace rallavio;

public partial class CreateInviteScreen
{
    /// <summary>
    /// Builds the frame that getPageContent fills once the view model has loaded: the navigation
    /// bar, the scrolling body and the footer that takes the confirm button.
    /// </summary>
    void _init()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        primaryColor = zalrarelEvent?.PrimaryColor ?? Configuration.PRIMARY_APP_COLOR;
        indicator = new ActivityIndicator { Color = primaryColor, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        navigationLayout = new NavigationUtil().Navigate(true, primaryColor, zalrarelEvent?.GetLocalizedString("label.appointment"));
        scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = indicator };
        footer = new ContentView { Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10) };
        Content = new StackLayout { Spacing = 0, BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, Children = { navigationLayout, scrollView, footer } };
    }
}
