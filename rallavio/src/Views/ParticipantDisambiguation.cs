/*
 * Lets the user pick which existing participant of a newly added event they are, or skip. The
 * constructor builds a prompt, one tappable row per candidate, the spinner and a footer skip
 * button. Each tap and the skip button call Choose, which optionally registers the pick as an
 * alias, loads the event, opens its home and removes this page from the stack. If any step fails,
 * the page stays, and the error is reported once the spinner is hidden.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using FFImageLoading.Maui;
using rallavio.Util;

namespace rallavio;

/// <summary>
/// After adding an event whose participant list already holds people matching the user, the user
/// picks which of them they are (the exact match first) or skips. The pick becomes an alias of the
/// user; then the event opens in place of this page.
/// </summary>
public class ParticipantDisambiguation : ZALRARELContentPage
{
    readonly EventAddedResponse response;
    readonly ActivityIndicator indicator = new ActivityIndicator { IsVisible = false };

    public ParticipantDisambiguation(EventAddedResponse response)
    {
        this.response = response;
        NavigationPage.SetHasNavigationBar(this, false);
        // Event may be null; then the app colour is used and the navigation bar gets a null title.
        var color = response.Event?.PrimaryColor ?? Configuration.PRIMARY_APP_COLOR;

        var candidates = new VerticalStackLayout
        {
            Spacing = 1,
            Children =
            {
                new Label
                {
                    Text = MessageUtil.getValue("label.is-this-you"),
                    FontSize = AppUtil.FontSize14,
                    TextColor = AppUtil.COLOR_TEXT,
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1)
                }
            }
        };
        var matches = new List<User>();
        // Exact match is optional; the fuzzy matches follow in the order received.
        if (response.participant.exact_match != null)
            matches.Add(response.participant.exact_match);
        // fuzzy_matches must not be null, since AddRange throws on a null collection.
        matches.AddRange(response.participant.fuzzy_matches);
        foreach (var user in matches)
        {
            candidates.Children.Add(CreateCandidate(user));
        }
        // The spinner sits under the last candidate.
        candidates.Children.Add(indicator);

        var skipButton = new ZALRARELButton
        {
            Text = MessageUtil.getValue("label.skip"),
            BackgroundColor = color,
            BorderColor = color,
            TextColor = Colors.White,
            CornerRadius = 5,
            Command = new DebounceCommand(async () => await Choose(null))
        };

        Content = new ParentStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 10),
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Children =
            {
                new NavigationUtil().Navigate(true, color, response.Event?.name),
                new ScrollView { Content = candidates, VerticalOptions = LayoutOptions.FillAndExpand },
                new FooterView { Content = skipButton }
            }
        };
    }

    View CreateCandidate(User user)
    {
        var row = new Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 8, AppUtil.RIGHT_MARGIN_1, 8),
            ColumnSpacing = 10,
            BackgroundColor = Colors.White,
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star } }
        };
        row.Add(new CachedImage
        {
            Source = user.Image_url,
            HeightRequest = AppUtil.USER_ICON_SIZE,
            WidthRequest = AppUtil.USER_ICON_SIZE,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            Transformations = { new FFImageLoading.Transformations.CircleTransformation() }
        }, 0, 0);
        row.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = user.Fullname, FontSize = AppUtil.FontSizeName, FontAttributes = FontAttributes.Bold, TextColor = AppUtil.COLOR_TEXT },
                new Label
                {
                    Text = string.Join(", ", new[] { user.Position, user.Company }.Where(s => !string.IsNullOrEmpty(s))),
                    FontSize = AppUtil.FontSizeDetails,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT
                }
            }
        }, 1, 0);
        // The whole row is the tap target for this candidate.
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new DebounceCommand(async () => await Choose(user)) });
        return row;
    }

    async Task Choose(User user)
    {
        // Cleared so an earlier failure is not reported again.
        CapturedNormalException = CapturedWebException = null;
        ViewUtil.ShowIndicator(indicator);
        try
        {
            var service = AppSessionUtil.getEvnezaService();
            // An alias is added only when a candidate was picked.
            if (user != null)
                await service.AddParticipantAliases(response.Event_id, user.Id);
            // The event is fetched only after the alias call, so it is loaded after the alias is
            // stored.
            var zalrarelEvent = await service.GetUserEventAsync(response.Event_id);
            await EventHome.GoToEventHome(zalrarelEvent);
            // Removed after the event home has opened, so going back from there skips this page.
            Navigation.RemovePage(this);
        }
        catch (WebException webException)
        {
            CapturedWebException = ExceptionDispatchInfo.Capture(webException);
        }
        catch (Exception normalException)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(normalException);
        }
        // Hidden on success and on failure, before any error alert.
        ViewUtil.HideIndicator(indicator);
        await ProcessException();
    }
}
