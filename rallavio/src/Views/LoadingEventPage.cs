/*
 * Builds a loading page for one event that shows an optional welcome screen and then hands off to
 * the next screen. The constructor lays out the header, an optional logo image, HTML welcome text,
 * a spinner and a continue button. The button stays hidden until OnAppearing has run. When the
 * event reports open required enrichments, OnAppearing fetches them, keeps only the profile ones
 * and picks the first unanswered one. Without a welcome screen it replaces the page at once. With
 * one, it reveals the button, and the button's command reads the same enrichment fields.
 * OnDisappearing sets exitPage, which stops OnAppearing from navigating once the user has already
 * left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio.Views
{
    /// <summary>
    /// This page checks if there are required enrichments to fill in, optionally shows the welcome screen and forwards to the event home
    /// </summary>
    public class LoadingEventPage : ZALRARELContentPage
    {
        private Event zalrarelEvent;
        private bool fromCommunity;
        /// <summary>
        /// May be null because the constructor defaults it; it is only passed on to EventHome.
        /// </summary>
        private Color communityColor;
        ActivityIndicator activityIndicator;
        ContentView nextContainer;

        public LoadingEventPage(Event zalrarelEvent, bool fromCommunity = false, Color communityColor = null)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            StackLayout header = (StackLayout)new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, zalrarelEvent.name);
            this.zalrarelEvent = zalrarelEvent;
            this.fromCommunity = fromCommunity;
            this.communityColor = communityColor;

            activityIndicator = new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.Center };
            ContentView activityIndicatorContent = new ContentView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Content = activityIndicator
            };

            // An invisible placeholder fills the first slot of the scrolling stack, so the layout
            // is the same whether or not the event's logo image replaces it.
            View welcomeScreen = new ContentView { IsVisible = false };
            if (zalrarelEvent.ShowWelcomeScreen) {
                welcomeScreen = Util.HeaderUtil.setHeaderImageFromUri(zalrarelEvent.logo_url);
            }
            Components.ActionButton finishButton = new Components.ActionButton(zalrarelEvent) {
                Text = zalrarelEvent.GetLocalizedString("label.continue")
            };

            nextContainer = new ContentView
            {
                Padding = new Thickness(Util.AppUtil.LEFT_MARGIN_1, Util.AppUtil.SPACE_UNIT, Util.AppUtil.RIGHT_MARGIN_2, Util.AppUtil.SPACE_UNIT),
                VerticalOptions = LayoutOptions.End, // bottom align
                Content = finishButton
            };
            // Reads firstOpenEnrichment when tapped, not when built. It stays null when the fetch
            // failed or the event had no open required enrichments, so the tap then goes to
            // EventHome.
            finishButton.Command = new Util.DebounceCommand(async () =>
            {
                // Handle possible required enrichments
                if (firstOpenEnrichment != null)
                {
                    await App.ReplaceAsync(new EnrichmentQuestionScreen(zalrarelEvent, enrichments, firstOpenEnrichment));
                }
                else
                {
                    await App.ReplaceAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor));
                }
                // The page is replaced before the action is marked. A failure here never blocks
                // the user: network errors are ignored and other errors are only logged.
                try { await Util.AppSessionUtil.getEvnezaService().MarkAction(zalrarelEvent, "welcome_read"); }
                catch (System.Net.WebException) { }
                catch (System.Exception ex) {            // Let user continue, but log the exception
                    App.ErrorTracker.LogException(ex, "LoadingEventPage");
                }
            });


            StackLayout welcomeText = new StackLayout
            {
                Padding = new Thickness(Util.AppUtil.LEFT_MARGIN_1, Util.AppUtil.SPACE_UNIT, Util.AppUtil.RIGHT_MARGIN_2, Util.AppUtil.SPACE_UNIT),
                BackgroundColor = Configuration.WEBVIEW_CONTENT_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.Fill
            };
            // Each view produced from the event's HTML welcome text is appended in order.
            foreach (View view in Util.ViewUtil.FormatHTMLString(zalrarelEvent.welcome_text, zalrarelEvent))
            {
                welcomeText.Children.Add(view);
            }
            ParentStackLayout container = new ParentStackLayout
            {
                Spacing = 0,
                Padding = new Thickness(0, Util.AppUtil.TopPaddingMainContent, 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    header,
                    new BoxView { HeightRequest = Util.AppUtil.SPACE_UNIT / 2 }, // Purpose: Open space between evert title and the rest
                    new ScrollView {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content =  new StackLayout {
                            VerticalOptions= LayoutOptions.FillAndExpand,
                            Children = {welcomeScreen, welcomeText, activityIndicatorContent}
                        }
                    },
                    nextContainer
                }
            };

            // The welcome text is built anyway but hidden. Without a welcome screen the page only
            // shows the spinner until OnAppearing forwards.
            if (!zalrarelEvent.ShowWelcomeScreen)
            {
                welcomeText.IsVisible = false;
            }

            // Hidden until OnAppearing decides what comes next, so the command cannot run before
            // the enrichments have been loaded.
            nextContainer.IsVisible = false;
            Content = container;
        }

        // Custom exit page, if we navigate to eg event details or survey
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing checks this flag after its await, so a fetch that finishes after the
            // user has left does not replace whatever page is now shown.
            exitPage = true;
        }

        /// <summary>
        /// Both fields are filled by OnAppearing and read later by the continue button's command.
        /// </summary>
        List<Enrichment> enrichments;
        Enrichment firstOpenEnrichment;
        private bool exitPage = false;

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            bool showWelcome = this.zalrarelEvent.ShowWelcomeScreen;
            // If this event has enrichments:
            if (zalrarelEvent.open_required_enrichments_count > 0) {
                try {
                    // Get Only PROFILE enrichments
                    enrichments = await Util.AppSessionUtil.getEvnezaService().GetEventEnrichmentsAsync(zalrarelEvent.id);
                    // Only profile-category enrichments are kept, and the first open one is chosen
                    // from these. Enrichments of other categories never trigger the question
                    // screen.
                    enrichments = enrichments.FindAll(x => x.question.Category == EnrichmentCategory.PROFILE.GetHashCode());
                    // This is the first enrichment in list order with no answers. It is null when
                    // the list is empty or every item is answered.
                    firstOpenEnrichment = enrichments.FirstOrDefault(x => x.HasNoAnswers);

                    activityIndicator.IsRunning = false;
                    activityIndicator.IsVisible = false;
                    // Continue to event home
                    if (!exitPage && !showWelcome)
                    {
                        // Example: the event has 2 open required enrichments and no welcome
                        // screen, and one profile enrichment is unanswered, so the question screen
                        // replaces this page.
                        if (firstOpenEnrichment != null) {
                            await App.ReplaceAsync(new EnrichmentQuestionScreen(zalrarelEvent, enrichments, firstOpenEnrichment));
                        } else {
                            await App.ReplaceAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor));
                        }
                    }
                    else if (showWelcome)
                    {
                        // The user reads the welcome text and taps continue. The command then
                        // routes with the enrichments fetched above.
                        nextContainer.IsVisible = true;
                    }
                }
                catch (System.Net.WebException)
                {
                    // Loading enrichments failed, Default action to continue
                    if (showWelcome) {
                        nextContainer.IsVisible = true;
                    } else {
                        // Network failures fall back to EventHome without being logged, unlike the
                        // general exception case below.
                        if (!exitPage) { await App.ReplaceAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor)); }
                    }
                }
                catch (System.Exception ex)
                {
                    // Loading enrichments failed, but let the user continue anyway
                    if (showWelcome) {
                        nextContainer.IsVisible = true;
                    } else {
                        if (!exitPage) { await App.ReplaceAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor)); }
                    }
                    // The page's type name is sent as extra context with the logged exception.
                    var props = new Dictionary<string, string> { { "where", this.GetType().Name } };
                    App.ErrorTracker.LogException(ex, true, props);
                }
            }
            else
            {
                // Showing welcome screen AND NO enrichment loading (cause when this is set to true the event is freshly downloaded with fitting data)
                if (!showWelcome) {
                    // With zero open required enrichments nothing is fetched, so the page goes
                    // straight to EventHome.
                    await App.ReplaceAsync(new EventHome(zalrarelEvent, fromCommunity, communityColor));
                }
                else {
                    activityIndicator.IsRunning = false;
                    activityIndicator.IsVisible = false;
                    // firstOpenEnrichment is still null here, so tapping continue leads to
                    // EventHome.
                    nextContainer.IsVisible = true;
                }
            }
    }
    }
}
