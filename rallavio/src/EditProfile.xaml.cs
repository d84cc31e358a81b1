/*
 * Builds a page where the signed-in user edits their first name, surname, position, company and
 * biography. The constructor fills the controls from the given SessionUser. Position and company
 * become free-text entries when the matching Configuration options list is null, and pickers with
 * a leading blank item otherwise. The store button checks that both names are filled, copies the
 * control values into that same user object and sends it through EditUserAsync. On success it
 * shows a message, replaces the service's CurrentUser, marks ProfileScreen for refresh,
 * reinitialises the app user and pops the page; failures are captured and passed to
 * ProcessException, which runs after either outcome.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System;
using System.Runtime.ExceptionServices;
using rallavio.Util;
using rallavio;


namespace rallavio;

public class EditProfile : ZALRARELContentPage
{
	private Layout navigationLayout;
	private Entry firstNameEntry;
	private Entry surNameEntry;
	/// <summary>
	/// Only one of functionEntry and functionPicker is created, chosen by whether
	/// Configuration.POSITION_OPTIONS is null; the same holds for businessEntry and businessPicker
	/// with COMPANY_OPTIONS. The save handler tests the picker for null to know which one to read.
	/// </summary>
	private Entry functionEntry;
	private Entry businessEntry;
	private Picker functionPicker;
	private Picker businessPicker;
	private Editor mybiographyEditor;

	private Border firstNameEntryLayout;
	private Border surNameEntryLayout;
	/// <summary>
	/// These two wrappers stay null when the matching picker is used, so the layout below places
	/// the picker itself instead.
	/// </summary>
	private Border functionEntryLayout;
	private Border businessEntryLayout;
	private Frame mybiographyEntryLayout;

	/// <summary>
	/// Sits above the form inside the scroll view and is shown only while a save request is
	/// running.
	/// </summary>
	private ActivityIndicator indicator;

    public EditProfile(SessionUser user)
	{
        NavigationPage.SetHasNavigationBar(this, false);
        navigationLayout = new NavigationUtil().Navigate(true, null, MessageUtil.getValue("label.editprofile.customizing.profile"), null, null, null, null);
        HideSoftInputOnTapped = true;

        // The service is fetched once here and captured by the save command below.
        EvnezaService s = AppSessionUtil.getEvnezaService();

        indicator = new ActivityIndicator();

        firstNameEntry = new Entry() { Keyboard = Keyboard.Text, Text = user.First_name, StyleId = ButtonUtil.PROFILE_FIRSTNAME, TextColor = Colors.Black, BackgroundColor = Colors.White };
        surNameEntry = new Entry() { Keyboard = Keyboard.Text, Text = user.Last_name, StyleId = ButtonUtil.PROFILE_SURNAME, TextColor = Colors.Black, BackgroundColor = Colors.White };
        if (Configuration.POSITION_OPTIONS == null)
        {
            functionEntry = new Entry() { Keyboard = Keyboard.Text, Text = user.Position, TextColor = Colors.Black, BackgroundColor = Colors.White };
            functionEntryLayout = AppUtil.GetEntryBaseLayout(functionEntry);
        } else
        {
            functionPicker = new Picker();
            // The blank first item is the default, so a position not found in the options leaves
            // the picker on an empty selection.
            functionPicker.Items.Add("");
            functionPicker.SelectedIndex = 0;
            int i = 0;
            // The counter i tracks the index of the item just added. Example: options ["A","B"]
            // with position "B" give items ["", "A", "B"]; i reaches 2 on "B", so SelectedIndex is
            // 2. With duplicate options the last match wins.
            foreach (string s_tmp in Configuration.POSITION_OPTIONS)
            {
                functionPicker.Items.Add(s_tmp);
                i++;
                if (s_tmp == user.Position)
                {
                    functionPicker.SelectedIndex = i;
                }
            }
        }
        if (Configuration.COMPANY_OPTIONS == null)
        {
            businessEntry = new Entry() { Keyboard = Keyboard.Text, Text = user.Company, TextColor = Colors.Black, BackgroundColor = Colors.White };
            businessEntryLayout = AppUtil.GetEntryBaseLayout(businessEntry);
        } else
        {
            businessPicker = new Picker();
            // Same blank-first rule as the position picker, applied to the company value.
            businessPicker.Items.Add("");
            businessPicker.SelectedIndex = 0;
            int i = 0;
            foreach (string s_tmp in Configuration.COMPANY_OPTIONS)
            {
                businessPicker.Items.Add(s_tmp);
                i++;
                if (s_tmp == user.Company)
                {
                    businessPicker.SelectedIndex = i;
                }
            }
        }
        // When SHOW_BIO_EDIT is false the editor is hidden but still exists, and its prefilled
        // text is written back to the user on save.
        mybiographyEditor = new CustomEditor() { Keyboard = Keyboard.Text, HeightRequest = 120, Text = user.Description, HorizontalOptions = LayoutOptions.Fill, TextColor = Colors.Black, BackgroundColor = Colors.White, IsVisible = Configuration.SHOW_BIO_EDIT, IsKeyboardDoneButton = true };

        firstNameEntryLayout = AppUtil.GetEntryBaseLayout(firstNameEntry);
        surNameEntryLayout = AppUtil.GetEntryBaseLayout(surNameEntry);

        // Padding for the biography frame depends on the platform, through PlatformHelper.
        var paddingValue = PlatformHelper.OnPlatform(2, 2, 0);
        mybiographyEntryLayout = new Frame() { Padding = new Thickness(paddingValue, paddingValue), BorderColor = Color.FromRgb(200, 200, 200), Content = mybiographyEditor, IsVisible = Configuration.SHOW_BIO_EDIT };

        Button button = new ZALRARELButton()
        {
            Text = MessageUtil.getValue("label.editprofile.store"),
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            BorderColor = Configuration.PRIMARY_APP_COLOR,
            BorderWidth = 1,
            FontSize = AppUtil.PARTICIPANT_HEADER_SIZE,
            TextColor = Colors.White,
            Margin = new Thickness(AppUtil.LEFT_MARGIN_1)
        };
        // The body runs only when validation passes. The fields are copied into the user object
        // passed to the constructor before the request is sent, so that object keeps the edits
        // even if the request fails.
        button.Command = new DebounceCommand(async () =>
        {
            if (validation())
            {
                String first_name = firstNameEntry.Text;
                user.First_name = first_name;
                String surname = surNameEntry.Text;
                user.Last_name = surname;

                string functionText = user.Position;
                if (functionPicker != null)
                {
                    // Reads the picker by index; index 0 yields the blank item, so an unchosen
                    // position is saved as an empty string.
                    functionText = functionPicker.Items[functionPicker.SelectedIndex];
                }
                else
                {
                    functionText = functionEntry.Text;
                }
                user.Position = functionText;

                string businessText = user.Company;
                if (businessPicker != null)
                {
                    // Same index lookup for the company picker; an unchosen company is saved as an
                    // empty string.
                    businessText = businessPicker.Items[businessPicker.SelectedIndex];
                }
                else
                {
                    businessText = businessEntry.Text;
                }
                user.Company = businessText;

                String description = mybiographyEditor.Text;
                user.Description = description;

                indicator.IsRunning = true;
                indicator.IsVisible = true;

                // Clears earlier captures so ProcessException sees only what this attempt throws.
                CapturedNormalException = null;
                CapturedWebException = null;
                try
                {
                    SessionUser editProfileResult = await s.EditUserAsync(user);
                    // The alert is awaited, so the indicator stays visible and navigation waits
                    // until the user dismisses it.
                    await DisplayAlert("", MessageUtil.getValue("msg.message.upload.profile"), MessageUtil.getValue("label.ok"));
                    ViewUtil.HideIndicator(indicator);
                    // The server's returned user replaces CurrentUser, rather than the locally
                    // edited object.
                    s.CurrentUser = editProfileResult;
                    MarkToBeRefreshed<ProfileScreen>();
                    await App.InitializeUser();
                    await App.PopAsync();
                }
                catch (System.Net.WebException ex)
                {
                    // WebException is caught before the general handler and stored in its own
                    // field, letting ProcessException tell network failures apart from other
                    // errors.
                    indicator.IsRunning = false;
                    indicator.IsVisible = false;
                    CapturedWebException = ExceptionDispatchInfo.Capture(ex);
                }
                catch (Exception ex)
                {
                    indicator.IsRunning = false;
                    indicator.IsVisible = false;
                    CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                }
                // Runs after both the success path and the failure paths.
                await ProcessException(false);
            }
        });

        // Field labels and inputs in a vertical stack; the conditional items pick the entry
        // wrapper or the picker, matching which one the constructor created.
        StackLayout paneBody = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 15),
            Orientation = StackOrientation.Vertical,
            Spacing = 10,
            Children =
            {
                new Label { Text = MessageUtil.getValue("label.editprofile.firstname") + ":", FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT },
                firstNameEntryLayout,
                new Label { Text = MessageUtil.getValue("label.editprofile.surname") + ":", FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT },
                surNameEntryLayout,
                new Label { Text = MessageUtil.getValue("label.editprofile.function") + ":", FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT },
                (Configuration.POSITION_OPTIONS == null) ? (View)functionEntryLayout : functionPicker,
                new Label { Text = MessageUtil.getValue("label.editprofile.business") + ":", FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT },
                (Configuration.COMPANY_OPTIONS == null) ? (View)businessEntryLayout : businessPicker,
                new Label { Text = MessageUtil.getValue("label.editprofile.mybiography") + ":", FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT, IsVisible = Configuration.SHOW_BIO_EDIT },
                mybiographyEntryLayout,
            }
        };

        // The navigation header and the store button lie outside the scroll view, so only the form
        // scrolls between them.
        var paneParent = new ParentStackLayout
        {
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Children = {
                           navigationLayout,
                           new ScrollView
                           {
                               Content = new StackLayout { Children = { indicator, paneBody } },
                               VerticalOptions = LayoutOptions.FillAndExpand
                           },
                           button
                       }
        };
        Content = paneParent;
    }

    /// <summary>
    /// Returns false and shows an input-error alert when the first name or surname is empty. The
    /// first name is checked first, so an empty string gives a single alert. A null Text makes
    /// Equals throw a NullReferenceException, which is caught. Each null field then gets its own
    /// alert, so two can appear. The alerts are not awaited, so the method returns without waiting
    /// for them.
    /// </summary>
    private Boolean validation()
    {
        Boolean result = true;
        try
        {
            if (firstNameEntry.Text.Equals(""))
            {
                DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.require_firstname"), MessageUtil.getValue("label.ok"));
                return false;
            }
            else if (surNameEntry.Text.Equals(""))
            {
                DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.require_lastname"), MessageUtil.getValue("label.ok"));
                return false;
            }
        }
        catch (Exception e)
        {
            // The type is compared exactly, so only a plain NullReferenceException triggers the
            // alerts. Any other exception returns false silently.
            if (e.GetType() == new NullReferenceException().GetType())
            {
                if (firstNameEntry.Text == null)
                {
                    DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.require_firstname"), MessageUtil.getValue("label.ok"));
                }
                if (surNameEntry.Text == null)
                {
                    DisplayAlert(MessageUtil.getValue("label.input-error"), MessageUtil.getValue("message.require_lastname"), MessageUtil.getValue("label.ok"));
                }
            }
            return false;
        }
        return result;
    }
}
