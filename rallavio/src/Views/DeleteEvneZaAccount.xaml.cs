/*
 * Shows a confirmation page for permanently deleting the user's network account data. The page has
 * a header, a bold heading and two localized paragraphs in a scrolling area, and a cancel/confirm
 * button row fixed below it. Cancel pops the page. Confirm sends the event given to the
 * constructor to the session service's network-account delete call and then logs out. If either
 * step throws, the exception is stored in an inherited captured-exception field, and the inherited
 * ProcessException runs afterwards on both paths.
 */
using rallavio.data.service;
using rallavio.Util;
using System;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace rallavio.Views
{
    public class  DeleteEvneZaAccountScreen: ZALRARELContentPage
    {
        private SessionUser user;
        private StackLayout stl1;
        private StackLayout navigationLayout;
        private StackLayout stl2;
        private ActivityIndicator indicator;

        /// <summary>
        /// Event passed by the caller and forwarded unchanged to DeleteNetworkAccountAsync; nothing
        /// from it is displayed on this page.
        /// </summary>
        private Event EventModel;
        public DeleteEvneZaAccountScreen(Event model)
        {
            // Hides the platform navigation bar; the NavigationUtil header at the top of Content
            // replaces it.
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR, MessageUtil.getValue("label.delete.mydata"), null, null, null, null);
            indicator = new ActivityIndicator();

            this.EventModel = model;

            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            user = evnezaService.CurrentUser;

            Label MyAccountHeadingLbl = LabelUtil.createLabel(MessageUtil.getValue("label.delete.newtwork.data"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            // Bold size-17 heading, set apart from the size-14 body paragraphs below it.
            Label myAccountPersonalDataHeadingLbl = LabelUtil.createLabel(MessageUtil.getValue("label.deleteprofile.heading"),
            Font.SystemFontOfSize(AppUtil.FontSize17, FontWeight.Bold), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth1Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.paragraphnetwork1"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth2Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.paragraphnetwork2"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);



            Button BtnOk = new Button { Text = MessageUtil.getValue("button.yes-permanently"), HorizontalOptions = LayoutOptions.End, BackgroundColor = Colors.Red, FontFamily = Font.Default.Family, TextColor = Colors.White, WidthRequest = 230 };
            BtnOk.Clicked += BtnOk_Clicked;

            Button Btncancel = new Button { Text = MessageUtil.getValue("label.cancel"), BackgroundColor = Colors.White, FontFamily = Font.Default.Family, TextColor = Colors.Gray, WidthRequest = 100 };
            Btncancel.Clicked += Btncancel_Clicked;

            // The button row sits in Content outside the ScrollView, so it stays visible below the
            // paragraphs.
            this.stl2 = new StackLayout { VerticalOptions = LayoutOptions.End, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Orientation = StackOrientation.Horizontal, Children = { Btncancel, BtnOk } };

            // AppUtil.SPACE_UNIT sets the top padding; the heading and paragraphs are spaced 15
            // apart.
            this.stl1 = new StackLayout { Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT, AppUtil.RIGHT_MARGIN_1, 20), Orientation = StackOrientation.Vertical, Spacing = 15, Children = { myAccountPersonalDataHeadingLbl, myAccountPersonaldataParagrapth1Lbl, myAccountPersonaldataParagrapth2Lbl } };

            ScrollView scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };

            StackLayout MainScrollstackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,



                Children = {
					new ContentView { BackgroundColor=Colors.White, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Content = MyAccountHeadingLbl },

                    stl1

                }
            };
            scrollView.Content = MainScrollstackLayout;

            // Content stacks header, scroll area and button row; the ScrollView's FillAndExpand
            // takes the remaining height.
            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 5,
                Children = {
					navigationLayout,
					scrollView,stl2
				}
            };

            scrollView.IsClippedToBounds = true;
        }
        private void BtnOk_Clicked(object sender, EventArgs e)
        {
            // Starts DeleteNetworkAccountAsync and returns at once; exceptions from its service
            // calls are caught inside it.
            DeleteNetworkAccountAsync();
        }
        private void Btncancel_Clicked(object sender, EventArgs e)
        {
            // Cancel deletes nothing and only pops back to the previous page.
            App.PopAsync();
        }

        /// <summary>
        /// Logout is awaited only after the delete call completes, so a failed delete skips the
        /// logout and leaves the user on this page. A failed logout is captured the same way as a
        /// failed delete. Nothing here pops the page on success.
        /// </summary>
        public async Task DeleteNetworkAccountAsync()
        {
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            try
            {
                await evnezaService.DeleteNetworkAccountAsync(EventModel);
                await evnezaService.Logout();

            }
            catch (WebException ex)
            {
                // WebException is caught ahead of the general catch, so network failures are
                // stored in their own field.
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);

            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            // Runs after logout when both calls succeeded, or after one exception has been
            // captured.
            await ProcessException();

        }
    }
}
