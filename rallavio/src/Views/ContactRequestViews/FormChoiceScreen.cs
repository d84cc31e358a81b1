/*
 * Builds a page that shows one colored, tappable button for each form of an event, and opens the
 * chosen form when a button is tapped. The constructor uses the event's forms to get the page
 * title, a banner image, a round logo and each button's color and text. Each button's tap command
 * carries its Form and calls CreateNewForm with that form's id. CreateNewForm creates a new answer
 * id, registers a pending answer through SaveAllForms, loads the form model from the session's
 * service and pushes a FormScreen. The activity indicator field is placed in the layout here, and
 * CreateNewForm shows and hides it around those calls.
 */
using FFImageLoading.Maui;
using rallavio.Models;
using rallavio.Util;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio.Views.ContactRequestViews
{
    public class FormChoiceScreen : ZALRARELContentPage
    {
        /// <summary>
        /// The event whose forms are listed; CreateNewForm and SaveAllForms use it after
        /// construction for the event id and for the FormScreen view model.
        /// </summary>
        readonly Event zalrarelEvent;
        readonly Layout navigationLayout;
        /// <summary>
        /// Starts hidden and stopped; it is the first child of the button stack, so it shows above
        /// the buttons while CreateNewForm runs.
        /// </summary>
        readonly ActivityIndicator _indicator;

        public FormChoiceScreen(Event zalrarelEvent)
        {
            this.zalrarelEvent = zalrarelEvent;
            string title_from_db = zalrarelEvent?.forms?.FirstOrDefault()?.choicescreen_title;
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, (string.IsNullOrEmpty(title_from_db) ? zalrarelEvent.GetLocalizedString("label.your-requests") : title_from_db));

            _indicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false
            };
            // Banner and logo each come from the first form that has a non-empty URL of that kind,
            // so they can come from two different forms. With no match the Source is null and no
            // image loads.
            var netwerkLogo = zalrarelEvent.forms.Where(f => !string.IsNullOrEmpty(f.icon_url)).FirstOrDefault();
            var eventLogo = zalrarelEvent.forms.Where(f => !string.IsNullOrEmpty(f.logo_url)).FirstOrDefault();
            var imageIcon = new CachedImage
            {
                HeightRequest = 100,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                Source = eventLogo?.logo_url,
                Aspect = Aspect.AspectFill
            };

            var imageLogo = new CachedImage
            {
                HeightRequest = 120,
                WidthRequest = 120,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                Source = netwerkLogo?.icon_url,
                Transformations = {
                    new FFImageLoading.Transformations.CircleTransformation(25, "#FFFFFF")
                }
            };

            AbsoluteLayout.SetLayoutFlags(imageIcon, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.PositionProportional | Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
            // PositionProportional with x 0 and y 0 pins the banner to the top left, and
            // WidthProportional 1 makes it full width; the 100 stays an absolute height.
            AbsoluteLayout.SetLayoutBounds(imageIcon, new Rect(0.0d, 0.0d, 1d, 100));
            AbsoluteLayout.SetLayoutFlags(imageLogo, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.PositionProportional);
            // Proportional position (0.5, 1) centers the 120x120 logo and puts it at the bottom.
            // In the 160-high container its top is at (160 - 120) * 1 = 40, so it overlaps the
            // lower 60 units of the 100-high banner.
            AbsoluteLayout.SetLayoutBounds(imageLogo, new Rect(0.5, 1, 120, 120));

            var buttonLayout = new StackLayout
            {
                Spacing = 25,
                Padding = new Thickness(15, 0, 15, 10),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _indicator,
                }
            };
            // Buttons are added in the order of the event's forms, after the indicator.
            foreach (Form f in zalrarelEvent.forms)
            {

                Color buttonColor = zalrarelEvent.PrimaryColor;
                // A form without a button_color keeps the event's primary color, and so does one
                // whose color string makes Color.FromArgb throw, because the exception is
                // swallowed.
                try
                {
                    string dbButtonColor = f?.button_color;
                    if (!string.IsNullOrEmpty(dbButtonColor))
                        buttonColor = Color.FromArgb(dbButtonColor);
                }
                catch { }

                // Each button gets its own recognizer, and its CommandParameter is this loop's
                // form, so the command gets back the tapped form rather than the loop variable's
                // last value.
                var newTapGestureRecognizer = new TapGestureRecognizer()
                {
                    Command = new Command((cp) =>
                    {
                        Form form = cp as Form;
                        CreateNewForm(form.id);
                    }),

                    CommandParameter = f

                };
                var buttonGrid = new Frame
                {
                    BackgroundColor = buttonColor,
                    HasShadow = false,
                    CornerRadius = 12,
                };
                var horizontal = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10,
                    Children = {
                        new StackLayout{
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Children =
                        {
                            new Label{
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                                Text = f.button_title,
                                FontSize = 18,
                                TextColor = Colors.White,
                            },
                            new Label{
                                Text = f.button_subtitle,
                                FontSize = 12,
                                TextColor = Colors.White,
                            }
                        }
                    },
                        new Image
                        {
                            HeightRequest = 30,
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            Source = "small_white_next.png"
                        }
                }
                };
                buttonGrid.Content = horizontal;
                buttonGrid.GestureRecognizers.Add(newTapGestureRecognizer);
                buttonLayout.Children.Add(buttonGrid);
            }
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                Content = new StackLayout
                {
                    Padding = 0,
                    Children = {
                        new AbsoluteLayout
                        {
                            // Height 160 holds the 100-high banner plus the logo hanging below it;
                            // the 40 bottom margin puts space between the logo and the first
                            // button.
                            HeightRequest = 160,
                            Margin = new Thickness(0,0,0,40),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            Children =
                            {
                                imageIcon,
                                imageLogo,
                            }
                        },
                        buttonLayout
                    }
                }
            };

            this.Content = new StackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                BackgroundColor = Colors.White,
                Children = {
                    navigationLayout,
                    scrollView
                }
            };
        }

        /// <summary>
        /// Runs as async void from the tap command, so exceptions are caught here into the base
        /// page's captured-exception properties instead of going to the caller.
        /// </summary>
        protected async void CreateNewForm(int form_id)
        {
            try
            {
                ViewUtil.ShowIndicator(_indicator);
                // The same new id is used for the saved answer, for the form-model request and for
                // the FormScreen view model, which links the three together.
                var formAnswerId = Guid.NewGuid();
                // SaveAllForms logs its own failures and does not rethrow them, so the form still
                // loads and opens even if the pending answer could not be saved.
                await SaveAllForms(form_id, formAnswerId);

                EvnezaService service = AppSessionUtil.getEvnezaService();
                await service.GetForm(form_id);
                var formModel = await service.GetFormByFormId(form_id, formAnswerId.ToString());

                // Indicator is hidden here before navigating. On an exception it is hidden after the catch blocks.
                ViewUtil.HideIndicator(_indicator);
                // The indicator is hidden just before this line, so it is not still showing after
                // the new page is pushed.
                await App.PushAsync(new FormScreen(new ViewModels.FormViewModel(zalrarelEvent, form_id, formAnswerId.ToString(), formModel, null)), true);
            }
            catch (WebException e)
            {
                // Web failures are stored apart from other exceptions, so ProcessException can
                // tell the two kinds apart.
                CapturedWebException = ExceptionDispatchInfo.Capture(e);
            }
            catch (Exception e)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(e);
            }

            // Reached both after a successful push and after an exception. Hiding the indicator
            // again is what clears it when the try block stopped before its own hide call.
            ViewUtil.HideIndicator(_indicator);
            await ProcessException(false, true);
        }

        /// <summary>
        /// Creates a pending answer record for the chosen form, linking the event, the current user
        /// and the answer id from CreateNewForm.
        /// </summary>
        async Task SaveAllForms(int formId, Guid formAnswerId)
        {
            EvnezaService service = AppSessionUtil.getEvnezaService();
            var answerFormModel = new data.model.FormAnswerModel()
            {
                id = formAnswerId,
                form_id = formId,
                event_id = zalrarelEvent.id,
                user_id = service.CurrentUser.Id,
                status = data.model.FormStatus.pending,
            };

            try
            {
                await service.SaveAllForms(answerFormModel);
            }
            catch (Exception e)
            {
                var extra = new Dictionary<string, string> { { "where", GetType().Name } };
                // The "where" entry tags the logged error with this page's runtime type name; the
                // exception is not rethrown.
                App.ErrorTracker.LogException(e, true, extra);
            }
        }
    }
}
