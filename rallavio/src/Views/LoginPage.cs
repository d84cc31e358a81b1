/*
 * Handles Apple sign-in for the login page: it shows Indicator, sends the Apple token and names to
 * the social login service and then rebuilds navigation. On success it pushes MyEvneZaScreen, and
 * RegistrationComplete for new users when event codes are enabled, then removes the pages beneath.
 * Errors appear as alerts, and the finally block always hides Indicator, so Indicator must be set
 * before this is called.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Views.Components;
using rallavio.Util;

namespace rallavio.Views
{
    public class LoginPage : ZALRARELContentPage
    {
        // UI Components:
        public ActivityIndicator Indicator { get; set; }

        #region Actions

        public async Task RegisterOrLogin(AppleCredentials appleCredentials)
        {
            try
            {
                Indicator.IsRunning = true;
                Indicator.IsVisible = true;
                SessionUser user = await Util.AppSessionUtil.getEvnezaService().SocialLoginAsync("apple-id", null, appleCredentials.Token, appleCredentials.FirstName, appleCredentials.LastName);
                // A null user is a failure without an exception. The return still passes through
                // finally, which hides the spinner.
                if (user == null) {
                    // Not successful
                    await DisplayAlert(MessageUtil.getValue("label.error"), "Unknown failure", MessageUtil.getValue("label.ok")); 
                    return;
                }
                await App.Navigation.PushAsync(new MyEvneZaScreen(), false);
                // The count of top pages to keep: MyEvneZaScreen and the page just under it,
                // plus RegistrationComplete when it is pushed. Everything below those is removed.
                // For example, with 5 pages and skip 2, indexes 3 down to 0 are removed.
                int skip = 2;
                if (Configuration.ENABLE_ADD_EVENTCODE) {
                    // Only new users see RegistrationComplete, and skip grows by one to keep it.
                    if (user.Is_new == true) {
                        skip++;
                        await this.Navigation.PushAsync(new RegistrationComplete(), false);
                    }
                }
                // Removing from the highest index downward means each removal never shifts an
                // index still waiting to be visited.
                for (int i = App.Navigation.Navigation.NavigationStack.Count - skip; i >= 0; i--)
                    App.Navigation.Navigation.RemovePage(App.Navigation.Navigation.NavigationStack[i]);
            }
            catch (ValidationException e) {
                await DisplayAlert(MessageUtil.getValue("label.error"), e.Message, MessageUtil.getValue("label.ok"));
            } catch (UnauthorizedException e) {
                // Unauthorized and unexpected errors use the input-error title, while validation
                // errors use the general error title.
                await DisplayAlert(MessageUtil.getValue("label.input-error"), e.Message, MessageUtil.getValue("label.ok"));
            }
            catch (System.Exception e) {
                await DisplayAlert(MessageUtil.getValue("label.input-error"), e.Message, MessageUtil.getValue("label.ok"));
            }
            finally {
                Indicator.IsRunning = false;
                Indicator.IsVisible = false;
            }
        }
        #endregion
    }
}
