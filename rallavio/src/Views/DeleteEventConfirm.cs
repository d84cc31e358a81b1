/*
 * Shows a confirmation page for permanently deleting one event. The page has a header, the event's
 * icon, name and short date, six localized explanation paragraphs, and a cancel/confirm button row
 * fixed below the scrolling content. Cancel pops the page. Confirm asks the session service to
 * delete the event, reloads the event list, passes the list to RootModel.Root when one comes back,
 * and pops the page. Failures go into the inherited captured-exception fields, and the inherited
 * ProcessException runs afterwards on both the success and failure paths.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using rallavio.data.service;
using rallavio.Util;
using rallavio.Views;
using OxyPlot;
using SkiaSharp;

namespace rallavio.Views
{
    public class DeleteEventConfirm : ZALRARELContentPage
    {
        private SessionUser user;
        private StackLayout stl1;
        private StackLayout navigationLayout;
        private StackLayout stl2;
        private ActivityIndicator indicator;

        /// <summary>
        /// Event handed in by the caller; DeleteEventAsync sends this same instance to the service.
        /// It is assigned before the confirm handler is wired, so it is always set by the time the
        /// button can be pressed.
        /// </summary>
        private Event EventModel;
        public DeleteEventConfirm(Event model)
        {
            // Hides the platform navigation bar; the header built by NavigationUtil sits at the
            // top of Content instead.
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate(true, null, null, null, null, null, null);

            // Dark primary header titled with the localized delete-my-data label; this is the
            // layout placed first in Content.
            navigationLayout = new NavigationUtil().Navigate(true, Configuration.DARK_PRIMARY_APP_COLOR, MessageUtil.getValue("label.delete.mydata"), null, null, null, null);
            indicator = new ActivityIndicator();

            this.EventModel = model;

            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

            user = evnezaService.CurrentUser;

            Label EventDeleteHeadingLbl = LabelUtil.createLabel(MessageUtil.getValue("label.delete.personal.data"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            var iconImage = new Image { HorizontalOptions = LayoutOptions.Start, HeightRequest = 50, WidthRequest = 50 };
            // The icon URL string converts implicitly to an ImageSource.
            iconImage.Source = model.icon_url;

            var EvntName = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = 14, TextColor = Colors.Black, Text = model.name };
            var IdAsLbl = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = 10, TextColor = Colors.Gray, Text = model.ShortDateString };

            var stackEvntName = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Vertical, Margin = new Thickness(10, 0, 0, 0), WidthRequest = 270 };

            stackEvntName.Children.Add(EvntName); stackEvntName.Children.Add(IdAsLbl);

            // Row of icon plus name and date, shaded so the chosen event stands apart from the
            // white heading block above it.
            StackLayout MainEventStack = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, 5, 5), BackgroundColor = Color.FromArgb("dbd8d1") };
            MainEventStack.Children.Add(iconImage); MainEventStack.Children.Add(stackEvntName);

            Label myAccountPersonalDataHeadingLbl = LabelUtil.createLabel(MessageUtil.getValue("label.deleteprofile.heading"),
            Font.SystemFontOfSize(AppUtil.FontSize17), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth1Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph1"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth2Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph2"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth3Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph3"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth4Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph4"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth5Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph5"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            Label myAccountPersonaldataParagrapth6Lbl = LabelUtil.createLabel(MessageUtil.getValue("label.eventdelete.paragraph6"),
            Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);

            // Confirm button is aligned to the end of the row and starts the deletion when
            // clicked.
            Button BtnOk = new Button { Text = MessageUtil.getValue("button.yes-permanently"), HorizontalOptions = LayoutOptions.End, BackgroundColor = Colors.Red, FontFamily = Font.Default.Family, TextColor = Colors.White, WidthRequest = 230 };
            BtnOk.Clicked += BtnOk_Clicked;

            Button Btncancel = new Button { Text = MessageUtil.getValue("label.cancel"), BackgroundColor = Colors.White, FontFamily = Font.Default.Family, TextColor = Colors.Gray, WidthRequest = 100 };
            Btncancel.Clicked += Btncancel_Clicked;

            // stl2 is placed in Content outside the ScrollView, so the buttons stay visible
            // however long the paragraphs get.
            this.stl2 = new StackLayout { VerticalOptions = LayoutOptions.End, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Orientation = StackOrientation.Horizontal, Children = { Btncancel, BtnOk } };

            this.stl1 = new StackLayout { Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 15, AppUtil.RIGHT_MARGIN_1, 20), Orientation = StackOrientation.Vertical, Spacing = 15, Children = { myAccountPersonalDataHeadingLbl, myAccountPersonaldataParagrapth1Lbl, myAccountPersonaldataParagrapth2Lbl, myAccountPersonaldataParagrapth3Lbl, myAccountPersonaldataParagrapth4Lbl, myAccountPersonaldataParagrapth5Lbl, myAccountPersonaldataParagrapth6Lbl } };

            ScrollView scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };

            // Scrolled content order is the padded heading, the event row, then the paragraph
            // stack; Spacing 0 keeps the three blocks flush.
            StackLayout MainScrollstackLayout = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0,
                Children = {
					new ContentView { BackgroundColor=Colors.White, Padding = new Thickness(AppUtil.LEFT_MARGIN_1), Content = EventDeleteHeadingLbl },
					MainEventStack, stl1
				}
            };

            scrollView.Content = MainScrollstackLayout;

            // Content stacks header, scroll area and button row; the ScrollView's FillAndExpand
            // lets it take the height left between header and buttons.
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
            // Starts DeleteEventAsync and returns at once without waiting; exceptions from the
            // service calls are caught inside that method.
            DeleteEventAsync();
        }
        private void Btncancel_Clicked(object sender, EventArgs e)
        {
            // Cancel deletes nothing and only pops back to the previous page.
            App.PopAsync();
        }

        /// <summary>
        /// The list reload starts only after the delete call has completed. A throw from any step
        /// skips the remaining steps, including the pop, and leaves the user on this page.
        /// </summary>
        public async Task DeleteEventAsync()
        {
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            try
            {
                await evnezaService.DeleteEventAsync(EventModel);
                // A null result leaves the root model as it was, but the page still pops.
                IList<Event> events = await UpdateDatabaseServices.Instance.UpdateEventModel(true);
                if (events != null)
                {
                    await RootModel.Root.UpdateEvents(events);
                }
                await App.PopAsync();

            }
            catch (WebException ex)
            {
                // WebException is caught before the general catch, so network failures land in
                // their own field for ProcessException.
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);

            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            // Runs on both paths: after the pop when every step succeeded, or after one exception
            // has been captured.
            await ProcessException();

        }
    }
}
