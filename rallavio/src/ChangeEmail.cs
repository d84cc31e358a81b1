/*
 * Lets the user replace the email on the SessionUser passed in. The constructor shows the current
 * email read-only, with entries for the new address and its confirmation. The save button runs
 * validation and, if that passes, writes the new address into the user and sends it with
 * EditUserAsync. On success the service's current user is replaced and the page is popped. A
 * ValidationException shows a duplicate-email alert, and other exceptions are captured for
 * ProcessException. validation stops at the first failing rule, shows an alert and sometimes turns
 * the new-email border red.
 */
using rallavio.Models;
using rallavio.Util;
using System;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;

namespace rallavio
{
    public class changeEmail : ZALRARELContentPage
    {
        Entry oldEmailEntry;
        Entry newEmailEntry;
        Entry confirmEmailEntry;

        /// <summary>
        /// The Border wrappers are kept in fields so validation can set their Stroke to red on a
        /// failure.
        /// </summary>
        private Border oldEmailEntryLayout;
        private Border newEmailEntryLayout;
        private Border confirmEmailEntryLayout;
        StackLayout stl1;
        StackLayout navigationLayout;
        private ActivityIndicator indicator;


        public changeEmail(SessionUser user)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate(true);

            View changeEmail = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.change.email"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 18);

            indicator = new ActivityIndicator();

            // Disabled and prefilled with the current email; validation compares the new address
            // against this text.
            oldEmailEntry = new Entry
            {
                Keyboard = Keyboard.Text,
                TextColor = Colors.Black,
                Placeholder = MessageUtil.getValue("label.changeemail.previousemail"),
                Text = user.Email,
                IsEnabled = false
            };

            newEmailEntry = new Entry
            {
                Keyboard = Keyboard.Text,
                TextColor = Colors.Black,
                Placeholder = MessageUtil.getValue("label.changeemail.newemail"),
            };

            confirmEmailEntry = new Entry
            {
                Keyboard = Keyboard.Text,
                TextColor = Colors.Black,
                Placeholder = MessageUtil.getValue("label.changeemail.confirmemail"),
            };

            // GetEntryBaseLayout wraps each entry, and the wrappers rather than the entries are
            // placed in stl1.
            oldEmailEntryLayout = AppUtil.GetEntryBaseLayout(oldEmailEntry);
            newEmailEntryLayout = AppUtil.GetEntryBaseLayout(newEmailEntry);
            confirmEmailEntryLayout = AppUtil.GetEntryBaseLayout(confirmEmailEntry);

            var saveBtn = new ZALRARELButton()
            {
                Text = MessageUtil.getValue("label.editprofile.store"),
                BackgroundColor = Configuration.PRIMARY_APP_COLOR,
                BorderColor = Configuration.PRIMARY_APP_COLOR,
                BorderWidth = 1,
                FontSize = AppUtil.PARTICIPANT_HEADER_SIZE,
                TextColor = Colors.White,
                Margin = new Thickness(AppUtil.LEFT_MARGIN_1),
                Command = new DebounceCommand(async () =>
                {
                    // Nothing is sent and the user object is not changed unless every validation
                    // rule passes.
                    if (validation())
                    {
                        var email = newEmailEntry.Text;
                        user.Email = email;
                        var service = AppSessionUtil.getEvnezaService();
                        indicator.IsRunning = true;
                        indicator.IsVisible = true;
                        CapturedNormalException = null;
                        CapturedWebException = null;
                        // The flag lets the duplicate alert be awaited after the try/catch instead
                        // of inside the catch.
                        bool showDuplicateError = false;
                        try
                        {
                            // The returned user becomes the service's CurrentUser only when the
                            // call returns without throwing.
                            var me = await service.EditUserAsync(user);
                            ViewUtil.HideIndicator(indicator);
                            service.CurrentUser = me;
                            await App.PopAsync();
                        }
                        catch (ValidationException)
                        {
                            showDuplicateError = true;
                            indicator.IsRunning = false;
                            indicator.IsVisible = false;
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
                        if (showDuplicateError) {
                            await DisplayAlert(MessageUtil.getValue("label.input-error"),
                            MessageUtil.getValue("message.emailDuplicate"),
                            MessageUtil.getValue("label.ok"));
                        }
                        // Called on every path; after success or a duplicate error both captured
                        // fields are still null.
                        await ProcessException();
                    }
                })
            };

            this.stl1 = new StackLayout
            {
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 15),
                Orientation = StackOrientation.Vertical,
                Spacing = 15,
                Children = { oldEmailEntryLayout, newEmailEntryLayout, confirmEmailEntryLayout }
            };

            ScrollView editEmailSV = new ScrollView
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = new StackLayout
                {
                    Children = { stl1, saveBtn }
                },
                IsClippedToBounds = true
            };

            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children = { navigationLayout, changeEmail, indicator, editEmailSV }
            };
        }

        /// <summary>
        /// Checks run in this order: empty, format, same as the old address ignoring case, then
        /// exact match with the confirmation. For example, a confirmation that differs from the new
        /// address only in letter case fails the last check. Only the empty and format checks color
        /// the border.
        /// </summary>
        private bool validation()
        {
            bool validationStatus = true;

            try  //empty field validation
            {
                // Empty Validation
                if (string.IsNullOrEmpty(newEmailEntry.Text))
                {
                    newEmailEntryLayout.Stroke = Colors.Red;
                    DisplayAlert("Error", MessageUtil.getValue("message.allfieldsrequired"), "OK");
                    return false;
                }
                // Rejects a leading dot, two dots in a row and a dot just before @. The local part
                // is a quoted string or the listed characters. The domain must start and end with
                // a letter or digit and end in a dot followed by letters. Case is ignored.
                Regex rxEmail = new Regex(@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""" + @"|([-a-z0-9!#$%&'*+/=?^_`{|}~]" + @"|(?<!\.)\." + @")*)(?<!\.)" + @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$", RegexOptions.IgnoreCase);

                if (!rxEmail.IsMatch(newEmailEntry.Text))
                {
                    newEmailEntryLayout.Stroke = Colors.Red;
                    DisplayAlert("Error", MessageUtil.getValue("message.validemailaddress"), "OK");
                    return false;
                }
                if (newEmailEntry.Text.ToLower().Equals(oldEmailEntry.Text.ToLower()))
                {
                    DisplayAlert("Error", MessageUtil.getValue("message.previousemailsame"), "OK");
                    return false;
                }
                if (!newEmailEntry.Text.Equals(confirmEmailEntry.Text))
                {
                    DisplayAlert("Error", MessageUtil.getValue("message.confirmemaildoesn'tmatch"), "OK");
                    return false;
                }
            }
            catch (Exception e)
            {
                NullReferenceException _e = new NullReferenceException();
                if (e.GetType() == _e.GetType() && newEmailEntry.Text == null)
                {
                    DisplayAlert("Error", "Please Fill All Required Fields", "OK");
                }
                return false;
            }
            return validationStatus;
        }

    }
}
