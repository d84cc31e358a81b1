/*
 * Shows a page where the user sets a new password: two masked entries, a requirements label, an
 * activity indicator and a submit button. On tap, the entries are checked locally, then the user's
 * stored password and the new one go to ResetPassword on the service. On success, the returned
 * user becomes the service's current user, a confirmation is shown and the app pops back to
 * UserProfile. Returned error messages and validation exceptions appear in alerts. Web and other
 * exceptions are captured into the inherited fields and then handed to ProcessException.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio;

public class ChangePassword : ZALRARELContentPage {

	private Entry newPasswordEntry;

	private Entry confirmPasswordEntry;

	private Border newPasswordEntryLayout;

	private Border confirmPasswordEntryLayout;

	private StackLayout stl1;

	private StackLayout navigationLayout;

	private ActivityIndicator indicator;

	/// <summary>
	/// Checked before anything else in validation: an 11-character password is rejected and a
	/// 12-character one passes that check.
	/// </summary>
	private int minPasswordLength = 12;



	/// <summary>
	/// The user is captured by the command's closure, and its Password is sent as the old password
	/// on every attempt.
	/// </summary>
	public ChangePassword(SessionUser user) {

		NavigationPage.SetHasNavigationBar(this, false);
		navigationLayout = new NavigationUtil().Navigate(true);
		View headerLayout = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.word.change"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);

		indicator = new ActivityIndicator();

		newPasswordEntry = new Entry (){Keyboard = Keyboard.Text, IsPassword = true, Placeholder = MessageUtil.getValue("label.new.password"), StyleId = ButtonUtil.NEW_PASSWORD, TextColor = Colors.Black};
		confirmPasswordEntry = new Entry (){Keyboard = Keyboard.Text, IsPassword = true, Placeholder = MessageUtil.getValue("label.repeat.password"), StyleId = ButtonUtil.CONFIRM_PASSWORD};

		newPasswordEntryLayout = AppUtil.GetEntryBaseLayout(newPasswordEntry);
		confirmPasswordEntryLayout = AppUtil.GetEntryBaseLayout(confirmPasswordEntry);

		var changePasswordButton = new ZALRARELButton (){Text = MessageUtil.getValue("label.changeemail.store"), BackgroundColor = Configuration.PRIMARY_APP_COLOR, BorderColor = Configuration.PRIMARY_APP_COLOR, BorderWidth = 1, FontSize = AppUtil.PARTICIPANT_HEADER_SIZE, TextColor = Colors.White, Margin = new Thickness(AppUtil.LEFT_MARGIN_1)};
		changePasswordButton.Command = new DebounceCommand(async () => {

			if (validation()) {
				var password = newPasswordEntry.Text;

				EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
				indicator.IsRunning = true;
				indicator.IsVisible = true;
				// Both captured exceptions are cleared first, so the ProcessException call at the
				// end of this attempt only sees exceptions raised by this attempt.
				CapturedNormalException = null;
				CapturedWebException = null;

				try {
					SessionUser authenticated = await evnezaService.ResetPassword(user.Password, password);


					// Success needs a non-null result with no Error_msg. A null result falls into
					// the else branch and shows the failure alert with an empty detail.
					if (authenticated != null && authenticated.Error_msg == null) {

						ViewUtil.HideIndicator(indicator);

						evnezaService.CurrentUser = authenticated;

						await DisplayAlert(MessageUtil.getValue("label.message"), MessageUtil.getValue("label.password.successfully.update"), MessageUtil.getValue("label.ok"));
						await App.PopTo<UserProfile>();
					}
					else {

						// Falls back to an empty string so the alert text ends after the newline
						// instead of carrying a null detail.
						string error_message = authenticated?.Error_msg != null ? authenticated?.Error_msg : "";

						await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.fail-change-password") + "\n" + error_message, MessageUtil.getValue("label.ok"));

					}
				}
				catch (ValidationException ex) {
					// After this alert both entries are emptied, so the user must type and confirm
					// the password again.
					await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.fail-change-password") + "\n\n" + ex.Message, MessageUtil.getValue("label.ok"));

					//Clean invalid password
					((Entry)newPasswordEntry).Text = "";
					((Entry)confirmPasswordEntry).Text = "";

				}
				catch (WebException webException) {
					indicator.IsRunning = false;
					indicator.IsVisible = false;
					CapturedWebException = ExceptionDispatchInfo.Capture(webException);
				}
				catch (Exception ex) {
					indicator.IsRunning = false;
					indicator.IsVisible = false;
					CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
				}
				finally {
					indicator.IsRunning = false;
					indicator.IsVisible = false;
				}

				// Runs once for every attempt that passed validation, whether or not an exception
				// was captured above.
				await ProcessException();
			}
		});

		stl1 = new StackLayout () {Padding = new Thickness (AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 15), Orientation = StackOrientation.Vertical, Spacing = 15, Children = {newPasswordEntryLayout, confirmPasswordEntryLayout}};

		var scrollView = new ScrollView {VerticalOptions = LayoutOptions.StartAndExpand};

		var viewLayout = new VerticalStackLayout (){HorizontalOptions = LayoutOptions.Fill};

		viewLayout.Children.Add(headerLayout);
		viewLayout.Children.Add(new Label (){HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(AppUtil.LEFT_MARGIN_1), Text = MessageUtil.getValue("message.password-requirements"), FontSize = AppUtil.FontSize14, LineBreakMode = LineBreakMode.WordWrap});
		viewLayout.Children.Add(new BoxView() {HeightRequest = 5});
		viewLayout.Children.Add(indicator);
		viewLayout.Children.Add(stl1);

		viewLayout.Children.Add(changePasswordButton);

		scrollView.Content = viewLayout;

		scrollView.IsClippedToBounds = true;


		Content = new ParentStackLayout {
			Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
			Spacing = 5,
			Children = { navigationLayout, scrollView }
		};

	}

	/// <summary>
	/// Returns false on the first failed check, and the alert call is not awaited. The checks run
	/// in this order: length, then empty, then a match with the confirmation.
	/// </summary>
	private bool validation() {

		var result = true;

		try {
			// Null Text throws here, which the catch below handles. Text such as "abc" has length
			// 3, which is below 12, so it is rejected here.
			if (newPasswordEntry.Text.Length < minPasswordLength) {
				DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.passwordlengthexceeds"), "OK");
				return false;
			}

			if (string.IsNullOrEmpty(newPasswordEntry.Text)) {
				newPasswordEntryLayout.Stroke = Colors.Red;
				DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.allfieldsrequired"), "OK");
				return false;
			}

			// The comparison is case-sensitive. A null confirmation text never equals a non-null
			// password, so that case also shows the mismatch alert.
			if (!newPasswordEntry.Text.Equals(confirmPasswordEntry.Text)) {
				DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("label.both.password.dosn't.match"), "OK");
				return false;

			}

		}
		catch (Exception ex) {
			// The required-fields alert only appears when the exception is exactly a
			// NullReferenceException and the new password text is null. Any other exception
			// returns false with no alert.
			NullReferenceException ex1 = new NullReferenceException();
			if (ex.GetType().Equals(ex1.GetType()) && newPasswordEntry.Text == null) {
				DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.allfieldsrequired"), "OK");
			}

			return false;

		}

		return result;

	}

}
