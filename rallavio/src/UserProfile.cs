/*
 * Builds a profile settings page. It shows a header, the user's photo and name, and a column of
 * rows that each push another page when tapped. Below them are buttons for event enrichments,
 * grouped by event data type. The constructor builds the whole view tree once and calls
 * getUserInfoLayout, which stores the photo and name views in fields. OnAppearing reads the
 * session service's current user and passes it to UpdateUser, which rebinds the name label. All
 * tap handlers are wrapped in DebounceCommand.
 */
using System;
using System.Linq;
using rallavio.Util;
using rallavio.Services;
using System.Windows.Input;
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls.Shapes;

namespace rallavio;

/// <summary>
/// The page keeps references to the views it rebinds later and to the user it was opened with. The
/// tap handlers pass that user to child pages.
/// </summary>
public class UserProfile : ZALRARELContentPage
{
    /// <summary>
    /// Set once in the constructor. Every child page opened from the fixed rows receives this
    /// object, not the service's CurrentUser.
    /// </summary>
    private SessionUser user;
    /// <summary>
    /// Custom navigation bar from NavigationUtil. It sits at the top of mainStackLayout, outside
    /// the scroll area, so it stays fixed while the content scrolls.
    /// </summary>
    private Layout navigationLayout;
    /// <summary>
    /// Assigned only inside getUserInfoLayout. It is bound to the user passed at construction and
    /// is not rebound by UpdateUser.
    /// </summary>
    private CachedImage userProfileImage;
    /// <summary>
    /// Assigned only inside getUserInfoLayout. UpdateUser dereferences it, so getUserInfoLayout
    /// must have run first; the constructor guarantees this.
    /// </summary>
    private Label userName;
    /// <summary>
    /// Static, so it is shared by every UserProfile instance. The logout handler sets it to an
    /// empty string after the service logout completes.
    /// </summary>
    public static string path { get; set; }
    public UserProfile(SessionUser user)
    {
        // Hides the platform navigation bar; navigationLayout supplies the page's own navigation
        // row instead.
        NavigationPage.SetHasNavigationBar(this, false);

        navigationLayout = new NavigationUtil().Navigate(true, null, null, null, null, null, null);

        this.user = user;

        var headerButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.my.profile-title"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);
        // Must run before anything calls UpdateUser, because this call is what fills the userName
        // and userProfileImage fields.
        var userInfoLayout = this.getUserInfoLayout(user);

        var frontPageSubsection = new StackLayout
        {
            Padding = new Thickness(0, 0, 0, 0)
        };

        var profileButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.edit.profile"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);
        // Tags the row with ButtonUtil.EDIT_PROFILE so other code can find it by StyleId. The
        // logout row is tagged the same way further down.
        profileButtonLayout.StyleId = ButtonUtil.EDIT_PROFILE;
        profileButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new EditProfile(this.user));
            })
        });

        // This row's tap handler pushes ConfirmOldPassword for the user.
        var spokenLanguagesAndInterestsButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.word.change"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        var emailButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.change.email"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        // GetValueOrDefault treats a null LinkedIn flag as false. For example, null or false shows
        // the connect label, and true shows the update label.
        var LinkedinButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(user.LinkedIn.GetValueOrDefault() ? rallavio.Util.MessageUtil.getValue("label.linkedin-update") : rallavio.Util.MessageUtil.getValue("label.linkedin-connect"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        var ChangeLanguageButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.select.language"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        var privacyPreferenceLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.pivacy.settings"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);
        // Only this row has its horizontal options changed after creation; the other rows keep
        // whatever getOneImageButtonLayout sets.
        privacyPreferenceLayout.HorizontalOptions = LayoutOptions.FillAndExpand;



        emailButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new changeEmail(this.user));
            })
        });

        // The email row is always added to the stack. This flag only controls whether it is
        // visible.
        emailButtonLayout.IsVisible = Configuration.ENABLE_CHANGE_EMAIL;

        spokenLanguagesAndInterestsButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new Views.ConfirmOldPassword(user));
            })
        });


        ChangeLanguageButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new ChangeLanguage());
            })
        });

        // The language picker is shown only when no forced language is configured. Any non-null
        // FORCE_LANGUAGE hides the row.
        ChangeLanguageButtonLayout.IsVisible = (Configuration.FORCE_LANGUAGE == null);

        LinkedinButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new LinkedinLoginPage());
            })
        });

        // Hides the row when LinkedIn is disabled. The row is also added to the stack only when
        // the flag is set, so a disabled row never enters the layout at all.
        LinkedinButtonLayout.IsVisible = Configuration.ENABLE_LINKEDIN;

        privacyPreferenceLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await Navigation.PushAsync(new PrivacySetting(user));
            })
        });
        var LogoutButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.logout"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        LogoutButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {

                // OnLogout from the request queue can veto logout. When it returns false, the
                // handler returns before the service logout runs and leaves path untouched.
                if (!await RestQueueService.Instance.OnLogout()) 
                {
                    return;
                }
                // The service logout runs first, and path is cleared only after it completes. If
                // Logout throws, path keeps its old value.
                await AppSessionUtil.getEvnezaService().Logout();
                UserProfile.path = "";
            })
        });

        LogoutButtonLayout.StyleId = ButtonUtil.LOGOUT;

        var DeleteProfileButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.delete.data"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

        DeleteProfileButtonLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
           {
               await Navigation.PushAsync(new Views.DeleteProfileScreen(this.user));
           })
        });

        // Collects one subheader and one button stack per event group. It starts empty and stays
        // empty when no event passes the filter below.
        var userProfileButtonLayout = new StackLayout { Spacing = 10, Padding = new Thickness(0,20, 0, 20) };

        // The order of these children is the order on screen, from the user info row down to the
        // email row.
        var addintButtonStack = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, 0, 0),
            Spacing = 7,
            Children =
            {
                userInfoLayout,
                frontPageSubsection,
                profileButtonLayout,
                spokenLanguagesAndInterestsButtonLayout,
                ChangeLanguageButtonLayout,
                emailButtonLayout
            }
        };
        if (Configuration.ENABLE_LINKEDIN) 
        {
            addintButtonStack.Children.Add(LinkedinButtonLayout);
        }
        // These three rows are appended after the optional LinkedIn row, so privacy, delete and
        // logout always end the list, in that order.
        addintButtonStack.Children.Add(privacyPreferenceLayout);
        addintButtonStack.Children.Add(DeleteProfileButtonLayout);
        addintButtonStack.Children.Add(LogoutButtonLayout);

        // The cutoff in tomorrow is 30 days before the current local time. An event is kept only
        // if its end is later than that.
        DateTime tomorrow = DateTime.Now.AddDays(-30);
        // An event is kept only if it has enrichments, has a PROFILE or CUSTOM category key, and
        // ends after the cutoff. The results are sorted by data_type descending, then by end
        // ascending, and grouped by data_type. GroupBy keeps first-appearance order, so if the
        // kept events have data types 1, 3 and 3, the group for 3 comes first and its events are
        // ordered by end.
        IEnumerable<IGrouping<int, Event>> eventEnrichmentGroups = RootModel.Root.Events.Where(e =>
        {
            if (e.hasEnrichments)
            {
                if
                (
                    e.Enrichment_Categories.ContainsKey(EnrichmentCategory.PROFILE) ||
                    e.Enrichment_Categories.ContainsKey(EnrichmentCategory.CUSTOM)
                ) 
                {
                    return ((e.end) > tomorrow);
                }
            }
            return false;
        })
        .OrderByDescending(e => e.data_type)
        .ThenBy(e => e.end)
        .GroupBy(e => e.data_type);

        // Each LINQ group is wrapped in Grouping so the loop can read Count and Key from one
        // object.
        foreach (Grouping<int, Event> grp in eventEnrichmentGroups.Select(grp => new Grouping<int, Event>(grp.Key, grp)))
        {
            if (grp.Count > 0)
            {
                // A group whose key equals Event.COMMUNITY_TYPE gets the community settings
                // subheader; every other key gets the event settings subheader.
                var eventSettingSubheader = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue(((grp.Key == Event.COMMUNITY_TYPE) ? "label.community-settings" : "label.event-settings")), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);

                var eventEnrichmentButtons = new StackLayout
                {
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, 0, 7),
                    Spacing = 7
                };

                // One event can produce two buttons: a PROFILE button first, then a CUSTOM button.
                // The filter above guarantees at least one of them.
                foreach (Event ev in grp)
                {

                    if (ev.Enrichment_Categories.ContainsKey(EnrichmentCategory.PROFILE))
                    {
                        // The sublabel comes from the event's label for the PROFILE category, and
                        // the left border uses the event's PrimaryColor.
                        Layout profileEvButton = this.Create_DoubleLabelButton(ev.name, ev.EnrichmentCategoryLabel(EnrichmentCategory.PROFILE), ev.PrimaryColor);
                        profileEvButton.BindingContext = ev;
                        TapGestureRecognizer profileEvButtonTGR = new TapGestureRecognizer();
                        // The lambda captures ev. Since C# 5 each foreach iteration gets its own
                        // variable, so each button opens its own event.
                        profileEvButtonTGR.Command = new DebounceCommand(async () =>
                        {
                            // Opens the enrichment screen for this event with the PROFILE
                            // category. It goes through App.PushAsync rather than the page's
                            // Navigation.
                            await App.PushAsync(new EnrichmentScreen(ev,EnrichmentCategory.PROFILE, true), true);
                        });
                        profileEvButton.GestureRecognizers.Add(profileEvButtonTGR);
                        eventEnrichmentButtons.Children.Add(profileEvButton);
                    }
                    if (ev.Enrichment_Categories.ContainsKey(EnrichmentCategory.CUSTOM))
                    {
                        // Same as the PROFILE button, but uses the CUSTOM category's label and
                        // screen.
                        Layout customEvButton = this.Create_DoubleLabelButton(ev.name, ev.EnrichmentCategoryLabel(EnrichmentCategory.CUSTOM), ev.PrimaryColor);
                        customEvButton.BindingContext = ev;
                        TapGestureRecognizer customEvButtonTGR = new TapGestureRecognizer();
                        customEvButtonTGR.Command = new DebounceCommand(async () =>
                        {
                            await App.PushAsync(new EnrichmentScreen(ev, EnrichmentCategory.CUSTOM, true), true);
                        });
                        customEvButton.GestureRecognizers.Add(customEvButtonTGR);
                        eventEnrichmentButtons.Children.Add(customEvButton);
                    }
                }
                // The subheader and its buttons are added only for groups that passed the count
                // check, so no header appears without buttons.
                userProfileButtonLayout.Children.Add(eventSettingSubheader);
                userProfileButtonLayout.Children.Add(eventEnrichmentButtons);
            }
        }
        // The root layout applies AppUtil's top padding once and starts with the navigation row.
        // The spacer and scroll view are appended after it.
        ParentStackLayout mainStackLayout = new ParentStackLayout
        {
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            VerticalOptions = LayoutOptions.Fill,
            Spacing = 0,
            Children = { navigationLayout }
        };


        // A spacer half of AppUtil.SPACE_UNIT tall separates the navigation row from the
        // scrollable content.
        mainStackLayout.Children.Add(
            new BoxView { HeightRequest = AppUtil.SPACE_UNIT / 2 }
        );
        // Only the header, the fixed rows and the event groups scroll; the navigation row above
        // stays put.
        mainStackLayout.Children.Add(new ScrollView
        {
            VerticalOptions = LayoutOptions.StartAndExpand,
            Content = new StackLayout
            {
                Children =
                {
                    headerButtonLayout,
                    addintButtonStack,
                    userProfileButtonLayout
                }
            }
        }
        );

        // Set contens
        this.Content = mainStackLayout;
    }

    /// <summary>
    /// Builds a horizontal row with a colored left border marker, a bold event name over a smaller
    /// sublabel, and a trailing arrow image. Callers attach the tap recognizer and the binding
    /// context themselves.
    /// </summary>
    private Layout Create_DoubleLabelButton(string ev_name, string sublabel, Color color)
    {
        // From, To and Background colors are all the wide-button background, so the row is a flat
        // fill with only the left border in the event color.
        StackLayoutUtil stackLayout = new StackLayoutUtil
        {
            BorderLeftColor = color,
            BorderLeftSize = AppUtil.buttonMarkerWidth,
            BorderTopSize = 0,
            FromColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
            ToColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
            BackgroundColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 2, AppUtil.RIGHT_MARGIN_1, 2),
            Children =
            {
                new StackLayout {
                    // The inner stack fills and expands horizontally, which pushes the arrow image
                    // to the row's end.
                    Spacing = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        new Label
                        {
                            Text = ev_name,
                            TextColor = Configuration.WIDE_BUTTON_TEXT_COLOR,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = AppUtil.FontSize14
                        },
                        new Label
                        {
                            Text = sublabel,
                            TextColor = Configuration.WIDE_BUTTON_TEXT_COLOR,
                            FontSize = AppUtil.FontSizeName
                        }
                    }
                },
                new Microsoft.Maui.Controls.Image
                {
                    Source = "next.png",
                    HeightRequest = AppUtil.RightImageHeight,
                    HorizontalOptions = LayoutOptions.End

                }
            }
        };

        return stackLayout;
    }

    /// <summary>
    /// Only the name label is rebound. The photo keeps the binding context set in
    /// getUserInfoLayout, so a new user object does not change the image here.
    /// </summary>
    public void UpdateUser(SessionUser user)
    {
        this.userName.BindingContext = user;
    }
    /// <summary>
    /// Has a side effect besides returning the layout: it assigns userProfileImage and userName.
    /// Calling it again would repoint those fields to the new views.
    /// </summary>
    public StackLayout getUserInfoLayout(SessionUser user)
    {

        // The image is cropped to a circle and cached for 30 days. A failed load is retried once
        // after 5000 ms before the error placeholder is shown.
        this.userProfileImage = new CachedImage
        {
            WidthRequest = EventSlider.IconSize,
            HeightRequest = EventSlider.IconSize,
            HorizontalOptions = LayoutOptions.Center,
            BindingContext = user,
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            DownsampleToViewSize = true,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            Transformations = { new CircleTransformation() }
        };

        // The image source follows the bound user's Image_url property.
        userProfileImage.SetBinding(CachedImage.SourceProperty, "Image_url");

        // This tap recognizer is attached to the photo row, not the edit-profile row.
        TapGestureRecognizer profileButtonLayout = new TapGestureRecognizer();


        // The label starts with Fullname as plain text. The binding set two lines below then
        // replaces it, so it tracks whatever user is in BindingContext.
        this.userName = LabelUtil.createLabel(user.Fullname, Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, Microsoft.Maui.FontWeight.Bold), Color.FromRgb(69, 68, 68), Colors.Transparent);
        userName.BindingContext = user;
        userName.SetBinding(Label.TextProperty, "Fullname");
        // A fixed height of 20 keeps the name label to one line's worth of space at this font
        // size.
        userName.HeightRequest = 20;

        var changeUserNameButtonLayout = rallavio.Util.ViewUtil.getOneImageButtonLayout(rallavio.Util.MessageUtil.getValue("label.photo"), true, false, "next.png", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR, 0, true);
        changeUserNameButtonLayout.VerticalOptions = LayoutOptions.End;

        // Tapping the photo row pushes ChangePhoto with the user passed into this method.
        profileButtonLayout.Command = new DebounceCommand(async () =>
        {
            await Navigation.PushAsync(new ChangePhoto(user));
        });
        changeUserNameButtonLayout.GestureRecognizers.Add(profileButtonLayout);

        var userTextStackLayout = new StackLayout
        { 
            Spacing = 5,
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                userName,
                changeUserNameButtonLayout
            }
        };

        // The circular image sits on the left, and the name and photo row stack fills the
        // remaining width.
        var userInfoLayout = new StackLayout
        {
            Spacing = 10,
            Padding = new Thickness(0, 10, 0, 0),
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                userProfileImage,
                userTextStackLayout,
            }
        };



        return userInfoLayout;
    }
    /// <summary>
    /// Runs each time the page is shown, including when returning from a child page. The name label
    /// then follows the service's current user rather than the constructor's user.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The service's CurrentUser is passed straight to UpdateUser, which sets it as the label's
        // binding context.
        EvnezaService netAppServive = rallavio.Util.AppSessionUtil.getEvnezaService();

        this.UpdateUser(netAppServive.CurrentUser);
    }

}
