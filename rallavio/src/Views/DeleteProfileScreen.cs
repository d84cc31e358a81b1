/*
 * Builds a menu page where the user picks which kind of data to delete: events, communities or the
 * account. A header from NavigationUtil and a caption sit above three option buttons made by
 * ViewUtil.CreateOptionButton. When tapped, each button pushes its own selection screen onto this
 * page's navigation stack. All layout is built in the constructor, and the caption and buttons sit
 * in a scroll view below the header.
 */
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio.Views
{
    public class DeleteProfileScreen : ZALRARELContentPage
    {
        StackLayout stl1;
        StackLayout navigationLayout;
        ActivityIndicator indicator = new ActivityIndicator();

        public DeleteProfileScreen(SessionUser user)
        {
            // The system navigation bar is hidden because the header built next takes its place at
            // the top of the page.
            NavigationPage.SetHasNavigationBar(this, false);

            // The header is the first child of the page content and sits outside the scroll view,
            // so it stays in place while the options scroll.
            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR, MessageUtil.getValue("label.delete.mydata"), null, null, null, null);

            Label label = LabelUtil.createLabel(MessageUtil.getValue("label.delete.typeofdata"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            // Each option takes a colour, a title, a short info text, an async tap handler and an
            // icon file; every tap pushes a new instance of the target screen, so repeated taps
            // can stack several pages.
            Microsoft.Maui.Controls.View optionEvents = ViewUtil.CreateOptionButton(Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("label.event"),
                                                                                    MessageUtil.getValue("label.delete-options-info.event"),
                                                                                    async delegate
                                                                                    {
                                                                                        await Navigation.PushAsync(new DeleteEventSelectScreen());
                                                                                    },
                                                                                    "calendar_icon.png");

            Microsoft.Maui.Controls.View optionCommunities = ViewUtil.CreateOptionButton(Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("label.community"),
                                                                               MessageUtil.getValue("label.delete-options-info.community"),
                                                                   async delegate
                                                                   {
                                                                       await Navigation.PushAsync(new DeleteCommunitySelectScreen());
                                                                   },
                                                                   "community.png");

            Microsoft.Maui.Controls.View optionEvnezaAccount = ViewUtil.CreateOptionButton(Configuration.PRIMARY_APP_COLOR, MessageUtil.getValue("label.evneza-account"),
                                                                              MessageUtil.getValue("label.delete-options-info.evneza"),
                                                                  async delegate
                                                                  {
                                                                      await Navigation.PushAsync(new DeleteEvneZaAccountScreen(null));
                                                                  },
                                                                  "myevneza_active.png");


            // The three options are stacked in the order events, communities, account, with a
            // spacing of 1 between them.
            StackLayout btnMenu = new StackLayout
            {
                Spacing = 1,
                Children = { optionEvents, optionCommunities, optionEvnezaAccount }
            };

            DeleteProfileScreen mbr = this;

            // The caption is wrapped in a ContentView padded by AppUtil.LEFT_MARGIN_1 on all four
            // sides, and the button column follows it with a spacing of 5.
            mbr.stl1 = new StackLayout
            {
                Padding = new Thickness(00, 5, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Children = { new ContentView { Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Content = label }, btnMenu }
            };

            // StartAndExpand aligns the scroll view to the top of its parent and lets it take the
            // space left below the header.
            ScrollView iscr = new ScrollView { VerticalOptions = LayoutOptions.StartAndExpand, 
                                               Content = new StackLayout { Children = { stl1 } } };


            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children = { navigationLayout, iscr }
            };


            // Clipping to bounds stops scrolled content from drawing outside the scroll view,
            // including over the header above it.
            iscr.IsClippedToBounds = true;
        }
    }
}
