/*
 * Builds a confirmation page for permanently deleting the single community event handed in by the
 * caller. The page shows the event's icon and name above a scrollable block of explanatory text,
 * with a Cancel and a confirm button in a row outside the scroll area. Cancel just leaves the
 * page. Confirm runs DeleteEventAsync, which deletes the event through the shared service, reloads
 * the event list, pushes that list into the root model and then navigates back. Any exception is
 * stored in the base page's capture fields, and ProcessException runs after every attempt, whether
 * it succeeded or failed.
 */
using System;
using System.Runtime.ExceptionServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.data.service;
using rallavio.Util;
using SkiaSharp.Views.Maui.Controls;

namespace rallavio.Views
{
    /// <summary>
    /// The whole page is built in code in the constructor; the base class supplies
    /// CapturedWebException, CapturedNormalException and ProcessException used below.
    /// </summary>
    public class DeleteCommunityConfirm : ZALRARELContentPage
    {
        private SessionUser user;
        /// <summary>
        /// stl1 holds the heading and paragraphs inside the scroll view; stl2 holds the button row,
        /// which sits outside it so the buttons stay on screen.
        /// </summary>
        StackLayout stl2, stl1, navigationLayout;
        ActivityIndicator indicator;
        /// <summary>
        /// The event to delete; the confirm action passes this same object to the service.
        /// </summary>
        Event EventModel;
        public DeleteCommunityConfirm(Event model)
        {
            // The platform bar is hidden because navigationLayout supplies a custom header at the
            // top of the page.
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR,
                      MessageUtil.getValue("label.delete.mydata"), null, null, null, null);
            indicator = new ActivityIndicator();
            EventModel = model;
            EvnezaService singleton = AppSessionUtil.getEvnezaService();
            user = singleton.CurrentUser;

            Label lbl = LabelUtil.createLabel(MessageUtil.getValue("label.delete.personal.data"),
                    Font.SystemFontOfSize(AppUtil.FontSize14),
                    Color.FromRgb(87, 86, 86), Colors.Transparent);


            Image img = new Image() { HorizontalOptions = LayoutOptions.Start,HeightRequest=50,WidthRequest=50 };
            img.Source= model.icon_url;
            Label name = new Label()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 14,
                TextColor = Colors.Black,
                Text = model.name
            };
            // Its text is empty, so the second line under the name shows nothing.
            Label type = new Label()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 10,
                TextColor = Colors.Gray,
                Text = ""
            };
            StackLayout namelayout = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Vertical, Margin = new Thickness(10, 0, 0, 0), WidthRequest=270};
            namelayout.Children.Add(name);
            namelayout.Children.Add(type);

            StackLayout dataLayout = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Padding = new Thickness(5, 5, 5, 5), BackgroundColor = Color.FromArgb("dbd8d1")};
            dataLayout.Children.Add(img);
            dataLayout.Children.Add(namelayout);


            var Heading = LabelUtil.createLabel(MessageUtil.getValue("label.deleteprofile.heading"),
                       Font.SystemFontOfSize(AppUtil.FontSize17),
                      Color.FromRgb(87, 86, 86), Colors.Transparent);

            var paragraph1 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph1"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);

            var paragraph2 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph2"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);


            var paragraph3 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph3"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);
            var paragraph4 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph4"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);
            var paragraph5 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph5"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);
            var paragraph6 = LabelUtil.createLabel(MessageUtil.getValue("label.comunitydelete.paragraph6"),
                   Font.SystemFontOfSize(AppUtil.FontSize14),
                   Color.FromRgb(87, 86, 86), Colors.Transparent);

            // The destructive action: red and wide, and wired to BtnOk_Clicked, which starts the
            // deletion.
            Button btnok = new Button()
            {
                Text = MessageUtil.getValue("button.yes-permanently"),
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor=Colors.Red,
                FontFamily=Microsoft.Maui.Font.Default.Family,
                TextColor=Colors.White,
                WidthRequest=230
            };
            btnok.Clicked += BtnOk_Clicked;
            Button btncancel = new Button()
            {
                Text = MessageUtil.getValue("label.cancel"),
                BackgroundColor = Colors.White,
                FontFamily = Microsoft.Maui.Font.Default.Family,
                TextColor=Colors.Gray,
                WidthRequest=100
            };
            btncancel.Clicked += Btncancel_Clicked;
            stl2 = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                Padding=new Thickness(AppUtil.LEFT_MARGIN_1),
                Children = { btncancel, btnok },
                Orientation = StackOrientation.Horizontal
            };

            stl1 = new StackLayout()
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 15, AppUtil.RIGHT_MARGIN_1, 15),
                Children = { Heading, paragraph1, paragraph2, paragraph3, paragraph4, paragraph5, paragraph6},
                Orientation = StackOrientation.Vertical,
                Spacing = 15
            };
            // Fills the space between the header and the button row and holds the intro label, the
            // event row and the paragraphs.
            ScrollView scrollView = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 0,
                    Children = {new ContentView()
                                    {
                                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                                        Content = lbl,
                                        BackgroundColor=Colors.White
                                    }
                              ,dataLayout
                              ,stl1
                           },
                }
            };
            // Order matters: the header, then the expanding scroll view, then stl2, so the buttons
            // end up at the bottom.
            this.Content = new ParentStackLayout()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 5,
                Children = { navigationLayout, scrollView, stl2 }
            };
            // Keeps scrolled content from drawing over the header and the buttons.
            scrollView.IsClippedToBounds = true;
        }
       

        private void BtnOk_Clicked(object sender, EventArgs e)

        {
            // The task is not awaited, so the handler returns at once; DeleteEventAsync handles
            // its own errors through the captured-exception fields.
            DeleteEventAsync();
        }
        private void Btncancel_Clicked(object sender, EventArgs e)
        {
            // Leaves without deleting by popping this page.
            App.PopAsync(true);
        }
        //api call to delete event
        public async System.Threading.Tasks.Task DeleteEventAsync()
        {
            EvnezaService singleton = AppSessionUtil.getEvnezaService();
            try
            {
                // The server delete comes first; if it throws, the reload and navigation below are
                // skipped and the catch blocks run.
                await singleton.DeleteEventAsync(EventModel);
                 // The list is reloaded only after the delete, so it no longer contains the
                 // removed event. When the result is null, the root model is left as it was.
                 var eventListModel =await UpdateDatabaseServices.Instance.UpdateEventModel(true);
                if (eventListModel != null)
                     await RootModel.Root.UpdateEvents(eventListModel, false);
                // Popping only after the root model update means the previous page already
                // reflects the deletion.
                await this.Navigation.PopAsync();
            }
            catch (System.Net.WebException e)
            {
                // Network failures are stored in their own field, apart from other exceptions, so
                // ProcessException can treat the two kinds differently.
                CapturedWebException = ExceptionDispatchInfo.Capture(e);
            }
            catch (Exception e)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(e);
            }
            // Runs on both the success path and the failure path, reporting whatever was captured
            // above.
            await ProcessException(false, true);
        }
    }
}
