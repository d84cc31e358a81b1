/*
 * Shows the current session user's profile picture, name and email during the startup steps, with
 * pencil icons that open the profile and email editors. The constructor takes the service's
 * CurrentUser as BindingContext and wraps everything in a scroll view. It adds a header, a
 * highlighted step row, the details block from CreatePersonalHeaderLayout, and two further step
 * rows. The picture is data-bound to Image_url. The name and email labels are instead filled by
 * hand in OnAppearing, so they are refreshed each time the page comes back into view, for example
 * after an editor page is closed. Continue passes a new RegistrationComplete page to
 * App.ReplaceAsync.
 */
using rallavio.Util;
using System.Runtime.ExceptionServices;
using FFImageLoading.Transformations;
using rallavio.Views;
using rallavio;


namespace rallavio.Views;
public class ConfirmLinkedinDetailsScreen : ZALRARELContentPage
{
    /// <summary>
    /// Scrolling root that becomes the page content.
    /// </summary>
    ScrollView wrapper;
    /// <summary>
    /// Assigned in CreatePersonalHeaderLayout, which the constructor calls, so it is set before
    /// OnAppearing reads it.
    /// </summary>
    Label name;
    Label email;
    public ConfirmLinkedinDetailsScreen()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        EvnezaService netService = AppSessionUtil.getEvnezaService();
        // Every binding and cast to SessionUser on this page depends on this context.
        BindingContext = netService.CurrentUser;

        wrapper = new ScrollView()
        {
            BackgroundColor = Configuration.DARK_BACKGROUND_COLOR,
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        BackgroundColor = Configuration.DARK_BACKGROUND_COLOR;

        // A fixed 44x44 box that centres a 30x30 step image at the left of the highlighted row.
        var Backarrow = new ContentView()
        {
            WidthRequest = 44,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Start,
        };
        Backarrow.Content = new Image()
        {
            Source = "step2_circle_active.png",
            HeightRequest = 30,
            WidthRequest = 30,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        ContentView back = Backarrow;

        var header = ViewUtil.StartupHeader();
        wrapper.Content = new StackLayout()
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = {
                header,
                new StackLayout()
                {
                    Children =
                    {
                    back,
                    new Label{VerticalOptions = LayoutOptions.Center, Text = MessageUtil.getValue("label.new.account"),  TextColor = Colors.White ,HorizontalOptions = LayoutOptions.StartAndExpand}
                    },
                    Padding = new Thickness(0,5),
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    BackgroundColor = Configuration.PRIMARY_APP_COLOR
                },
                CreatePersonalHeaderLayout(),
                ViewUtil.StartupStep("step3_circle.png",MessageUtil.getValue("label.add.event"), 0.7),
                ViewUtil.StartupStep("step4_circle.png", MessageUtil.getValue("label.start-networking"),0.7),
                new ContentView()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                }
            }
        };
        Content = wrapper;
    }
    /// <summary>
    /// Builds the details block: a title label, a one-column grid with the picture, name and email,
    /// and the Continue button.
    /// </summary>
    StackLayout CreatePersonalHeaderLayout()
    {
        // 70x70 circular avatar. It is cached for 30 days and retried once after 5000 ms. A
        // loading image shows while it downloads and a fallback avatar shows if it fails.
        var profileImage = new FFImageLoading.Maui.CachedImage
        {

            HeightRequest = 70,
            WidthRequest = 70,
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 5000,
            HorizontalOptions = LayoutOptions.Center,
            DownsampleToViewSize = true,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            Transformations =
                {
                    new FFImageLoading.Transformations.CircleTransformation(),
                },

        };
        profileImage.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "Image_url");


        name = new Label
        {
            FontSize = AppUtil.FontSize14,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.CenterAndExpand
        };

        email = new Label
        {
            FontSize = AppUtil.FontSize14,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.CenterAndExpand
        };

        // The fixed 32x32 size gives the pencil icon a larger touch target than its glyph. The
        // character is an icon from the FontAwesome font, and auto-scaling is off so its size
        // stays fixed.
        var nameEditButton = new Label
        {
            WidthRequest = 32,   //clickable area
            HeightRequest = 32,  //clickable area
            FontSize = 20,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            Text = "\uf040",
            Margin = new Thickness(20, 0)
        };
        var nameEditButtonTap = new TapGestureRecognizer();
        // BindingContext is cast when the icon is tapped, so the editor receives the user set on
        // the page at that moment.
        nameEditButtonTap.Command = new DebounceCommand(async () => await App.PushAsync(new EditProfile(((SessionUser)this.BindingContext)), true));
        nameEditButton.GestureRecognizers.Add(nameEditButtonTap);

        var emailEditButton = new Label
        {
            WidthRequest = 32,   //clickable area
            HeightRequest = 32,  //clickable area
            FontSize = 20,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            Text = "\uf040",
            Margin = new Thickness(20, 0)
        };
        var emailEditButtonTap = new TapGestureRecognizer();
        emailEditButtonTap.Command = new DebounceCommand(async () => await App.PushAsync(new changeEmail(((SessionUser)this.BindingContext)), true));
        emailEditButton.GestureRecognizers.Add(emailEditButtonTap);

        // One star-width column and three auto-height rows, for the picture, the name and the
        // email.
        Grid textGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,

        };
        textGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        textGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        textGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        textGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });


        textGrid.Add(profileImage, 0, 0);
        textGrid.Add(name, 0, 1);
        // The edit icon shares the name's cell. The label is centred while the icon is
        // end-aligned, so the pencil sits at the right edge over the same row.
        textGrid.Add(nameEditButton, 0, 1);
        textGrid.Add(email, 0, 2);
        textGrid.Add(emailEditButton, 0, 2);

        var continueButton = new ZALRARELButton
        {
            Text = MessageUtil.getValue("label.continue"),
            StyleId = ButtonUtil.CONTINUE,
            BackgroundColor = Configuration.TERTIAR_APP_COLOR,
            BorderColor = Configuration.TERTIAR_APP_COLOR,
            Margin = new Thickness(25, 20),
            TextColor = Colors.White,
        };
        // Continue is the only control here that moves the flow forward from this page.
        continueButton.Command = new DebounceCommand(async () => await App.ReplaceAsync(new RegistrationComplete()));

        return new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Configuration.PRIMARY_APP_COLOR,
            Padding = new Thickness(0),
            Spacing = 10,
            Children =
                    {
                        new Label
                        {
                            Text = MessageUtil.getValue("label.linkedin-details"),
                            TextColor = Colors.White,
                            FontSize = AppUtil.FontSizeDefault,
                            Margin = new Thickness(40,0),
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.StartAndExpand
                        },
                        textGrid,
                        continueButton,
                    },
        };
    }
    /// <summary>
    /// Repeats on every appearance, so changes made to the bound user on the edit pages show up
    /// when this page returns.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The nullable cast and ?. give null text instead of throwing when BindingContext is null.
        name.Text = ((SessionUser?)this.BindingContext)?.Fullname;
        email.Text = ((SessionUser?)this.BindingContext)?.Email;
    }
}
