/*
 * Lists the app's languages and saves the one the user taps. The constructor adds one tappable row
 * for each key of AppUtil.Languages and highlights the current locale. Each tap runs submit with
 * that key. submit sets the language code on the service's current user and sends it with
 * EditUserAsync. A reply without an error message is stored, MyEvneZaScreen is pushed and every
 * page below it is removed. A null reply or an error message becomes an exception and, like thrown
 * ones, goes to ProcessException.
 */
using rallavio.Models;
using rallavio.Util;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace rallavio
{
    public class ChangeLanguage : ZALRARELContentPage
    {
        StackLayout navigationLayout;
        private ActivityIndicator indicator;

        public ChangeLanguage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            navigationLayout = new NavigationUtil().Navigate(true);

            View changeLanguage = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.select.language"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0);

            indicator = new ActivityIndicator();

            var s1 = new StackLayout
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
            };

            var sv1 = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = s1
            };

            // Each foreach iteration has its own lang variable, so every row's command submits its
            // own language.
            foreach (var lang in AppUtil.Languages.Keys)
            {
                Color selectedBackgroundColor = Color.FromRgb(25, 176, 198);
                // The current locale gets a different background and the selected state in its
                // row.
                if (lang == AppUtil.Locale())
                {
                    selectedBackgroundColor = Color.FromRgb(0, 150, 175);
                }

                var thisLanguageStackLayout = ViewUtil.getOneImageButtonLayout(AppUtil.Languages[lang], lang == AppUtil.Locale(), false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, selectedBackgroundColor, 0);

                TapGestureRecognizer languageEvent = new TapGestureRecognizer();
                languageEvent.Command = new DebounceCommand(async () =>
                {
                    await submit(lang);
                });

                thisLanguageStackLayout.GestureRecognizers.Add(languageEvent);
                s1.Children.Add(thisLanguageStackLayout);
            }


            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children = { navigationLayout, changeLanguage, indicator, sv1 },
                IsClippedToBounds = true
            };
        }

        private async Task<bool> submit(string newLang)
        {
            var service = AppSessionUtil.getEvnezaService();
            var _sessionUser = service.CurrentUser;
            // The language is set on the existing CurrentUser object before the request is sent.
            _sessionUser.Language_code = newLang;
            indicator.IsRunning = true;
            indicator.IsVisible = true;
            CapturedNormalException = null;
            CapturedWebException = null;
            try
            {
                var sessionUser = await service.EditUserAsync(_sessionUser);
                if (sessionUser != null && sessionUser.Error_msg == null)
                {
                    ViewUtil.HideIndicator(indicator);
                    service.CurrentUser = sessionUser;

                    await Navigation.PushAsync(new MyEvneZaScreen());
                    // Walks down from the page under the new screen to index 0, so removals do not
                    // shift the indices still to be visited. With 4 pages it removes indices 2, 1
                    // and 0, leaving only MyEvneZaScreen.
                    for (int i = App.Navigation.Navigation.NavigationStack.Count - 2; i >= 0; i--)
                    {
                        App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[i]);
                    }

                    return true;
                }
                ViewUtil.HideIndicator(indicator);
                // A null reply becomes an Exception with a null message, and a reply with
                // Error_msg carries that text.
                CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(new Exception(sessionUser?.Error_msg));
            }
            catch (System.Net.WebException wex)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedWebException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception e)
            {
                indicator.IsRunning = false;
                indicator.IsVisible = false;
                CapturedNormalException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
            }
            await ProcessException();
            // Returns true only on the success path above; every failure ends here with false.
            return false;
        }
    }
}
