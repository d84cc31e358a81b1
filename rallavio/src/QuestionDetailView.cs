/*
 * Shows one asked question in a MAUI ContentView. It displays the asker's round avatar, the
 * formatted question text, a horizontal strip of attachment thumbnails, asker and
 * time/answer-count lines, a category badge and a row of action buttons. The constructor builds
 * the fixed layout once and sets bindings for the avatar, answer badge, text and category.
 * OnBindingContextChanged then rebuilds the thumbnails, detail texts and button row for each new
 * AskedQuestion, using CreateLikeButton for the favorite and likes buttons. Taps push the profile,
 * full-screen media, share, edit, chat or likers screens through App navigation.
 */
using System.Net;
using FFImageLoading.Transformations;

using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using rallavio.camera.services;
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;
public class QuestionDetailView : ContentView
{
    /// <summary>
    /// Circular avatar of the asker, cached for 30 days. Tapping it opens the asker's profile
    /// unless the question is anonymous.
    /// </summary>
    private readonly FFImageLoading.Maui.CachedImage _profilePic;
    private readonly Label _userDetail;
    private readonly RoundLabel _roundlabel;

    private readonly Label _questionDetail;
    /// <summary>
    /// Reassigned for every attachment in OnBindingContextChanged, so it only ever refers to the
    /// last thumbnail created.
    /// </summary>
    private FFImageLoading.Maui.CachedImage pics;

    /// <summary>
    /// Horizontal row of attachment thumbnails. It is cleared and refilled on each binding change
    /// and hidden when there are none.
    /// </summary>
    private StackLayout imagelayout;
    /// <summary>
    /// The same grid as the divider built in the constructor. Its columns and buttons are cleared
    /// and rebuilt on every binding change.
    /// </summary>
    private readonly Grid questionOptionsLayout;
    private readonly Color _primaryColor;
    /// <summary>
    /// Source of colors, localized strings and feature settings for every part of this view.
    /// </summary>
    public readonly Event zalrarelEvent;

    public QuestionDetailView(Event _event)
    {
        zalrarelEvent = _event;
        _primaryColor = _event.PrimaryColor;

        _profilePic = new FFImageLoading.Maui.CachedImage
        {
            HeightRequest = AppUtil.USER_ICON_SIZE,
            WidthRequest = AppUtil.USER_ICON_SIZE,
            CacheDuration = TimeSpan.FromDays(30),
            RetryCount = 1,
            RetryDelay = 3000,
            LoadingPlaceholder = "placeholder.png",
            ErrorPlaceholder = "no_avatar.png",
            Transformations = { new CircleTransformation() }
        };
        TapGestureRecognizer userPictureTapped = new();
        // The command reads BindingContext at tap time, so it always acts on the question
        // currently shown, not the one bound at construction.
        userPictureTapped.Command = new DebounceCommand(async () => {
            AskedQuestion askedQuestion = (AskedQuestion)this.BindingContext;
            // Anonymous questions and questions without an asker make the tap do nothing.
            if (!askedQuestion.anonymous && askedQuestion.asker != null)
            {
                // The profile screen receives only the asker data carried by the question, flagged
                // with partialData.
                EventParticipant askerParticipant = new EventParticipant(askedQuestion.asker);
                //Go to profile screen of the user
                await App.Navigation.PushAsync(new ProfileScreen(askerParticipant, zalrarelEvent, partialData: true));
            }

        });
        _profilePic.GestureRecognizers.Add(userPictureTapped);

        Label question = new Label
        {
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            TextColor = AppUtil.COLOR_TEXT,
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = AppUtil.FontSizeName
        };

        //create the binding
        _profilePic.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "asker.Image_url");
        // The badge starts empty and hidden; its real text arrives through the answers.count
        // binding below.
        string text = "";
        
        _roundlabel = new RoundLabel(text, Configuration.BUBBLE_COLOR) { IsVisible = false };

        // Shows the badge only for a non-empty count other than "0". For example, a bound "3"
        // shows it, while "0" or "" hides it.
        _roundlabel.PropertyChanged += (sender, e) => {
            if (e.PropertyName == Label.TextProperty.PropertyName)
            {
                _roundlabel.IsVisible = !string.IsNullOrEmpty(_roundlabel.Text) && _roundlabel.Text!="0";
            }
        };
        // The handler is attached before the binding, so the first value the binding applies
        // already updates visibility.
        _roundlabel.SetBinding(Label.TextProperty, "answers.count");

        _roundlabel.VerticalOptions = LayoutOptions.CenterAndExpand;
        _roundlabel.HorizontalOptions = LayoutOptions.CenterAndExpand;

        question.VerticalOptions = LayoutOptions.Start;

        //add the binding for the parent
        question.SetBinding(Label.FormattedTextProperty, "content", converter: new TypeValueConverter<string, FormattedString>(s => ViewUtil.FormattedStringFromUserInput(s, zalrarelEvent)));

        imagelayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(0, 0, 0, 0),
            Spacing = 10
        };

        // Stays hidden until OnBindingContextChanged finds at least one attachment.
        imagelayout.IsVisible = false;

        ScrollView scroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Content = imagelayout,
        };
        _userDetail = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };
        _questionDetail = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };


        // Holds the avatar at a fixed icon size. The 10-unit left padding is matched by the extra
        // 10 in the grid's first column width.
        AbsoluteLayout imageAbslt = new AbsoluteLayout
        {
            WidthRequest = AppUtil.USER_ICON_SIZE,
            HeightRequest = AppUtil.USER_ICON_SIZE,

            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(10, 0, 0, 0),

            //For android user image is not showing at perfect center
            TranslationY=2
        };

        imageAbslt.Add(_profilePic, new Rect(0, 0, AppUtil.USER_ICON_SIZE, AppUtil.USER_ICON_SIZE));

        StackLayout detailCol = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(0, 0, 10, 5),
            Spacing = 3,
        };
        detailCol.Children.Add(question);
        detailCol.Children.Add(scroll);
        detailCol.Children.Add(_userDetail);
        detailCol.Children.Add(_questionDetail);

        //category
        Label categoryLabel = new Label
        {
            TextColor = Colors.White,
            FontSize = AppUtil.FontSizeName,
            FontAttributes = FontAttributes.Bold,
        };
        categoryLabel.SetBinding(Label.TextProperty, "category");
        ContentView category = new ContentView
        {
            Padding = new Thickness(8, 1),
            BackgroundColor = _event.SecondaryColor,
            Content = categoryLabel,
            HorizontalOptions = LayoutOptions.End,
        };
        // The badge is visible only for a category_id above zero; zero or negative ids hide it.
        category.SetBinding(IsVisibleProperty, "category_id", converter: new TypeValueConverter<int, bool>(a => a > 0));
        detailCol.Children.Add(category);

        // Picks a platform-specific value used as both top and bottom padding of the card.
        int vertical_spacing = PlatformHelper.OnPlatform(10, 10,15);
        Grid mainCol = new Grid
        {
            Padding = new Thickness(0, vertical_spacing, 0, vertical_spacing),
            ColumnSpacing = 10
        };
        // First column width is the icon size plus 10 for the padding, for example 40 + 10 = 50
        // with a 40-unit icon.
        mainCol.ColumnDefinitions.Add(new ColumnDefinition { Width = 10 + imageAbslt.WidthRequest });
        mainCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mainCol.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
        mainCol.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
        // The third row is a fixed 5 units high and holds the bottom separator box.
        mainCol.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(5, GridUnitType.Absolute) });

        // Row 0 holds the avatar on the left and the question details on the right.
        mainCol.Add(imageAbslt, 0, 0);
        mainCol.Add(detailCol, 1, 0);


        // Starts with no columns; each action button later gets its own star column. With
        // ColumnSpacing 1, the lightened primary background shows as thin lines between the
        // buttons.
        Grid divider = new Grid()
        {
            BackgroundColor = _primaryColor.Light(),
            ColumnSpacing = 1,
            HorizontalOptions = LayoutOptions.Fill,
            ColumnDefinitions=new ColumnDefinitionCollection() { },
            RowDefinitions=new RowDefinitionCollection() { new RowDefinition(){Height=GridLength.Auto }}
        };//color of highlighted button option
        questionOptionsLayout = divider;


        BoxView boxView = new BoxView { HorizontalOptions = LayoutOptions.Fill, HeightRequest = 5, Color = Configuration.PAGE_BACKGROUND_COLOR };//bottom white separator

        // The button row and the separator sit below the content and span both columns.
        mainCol.Add(questionOptionsLayout, 0, 1);
        mainCol.Add(boxView, 0, 2);

        Grid.SetColumnSpan(questionOptionsLayout, 2);
        Grid.SetColumnSpan(boxView, 2);

        mainCol.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

        Content = mainCol;
    }

    /// <summary>
    /// Runs each time a new question is bound, rebuilding everything that depends on per-question
    /// data beyond simple bindings.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        AskedQuestion question = (AskedQuestion)BindingContext;
        // A null context returns early and leaves whatever the previous question put in place.
        if (question == null)
            return;

        // Clears the old thumbnails first, because this view can be rebound to another question.
        imagelayout.Children.Clear();
        if (question != null && question.attachments != null && question.attachments.Count > 0)
        {
            for (int i = 0; i < question.attachments.Count; i++)
            {
                Attachment att = question.attachments[i];

                pics = new FFImageLoading.Maui.CachedImage
                {
                    HeightRequest = 85,
                    WidthRequest = 70,
                    Aspect = Aspect.AspectFit,
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 2,
                    RetryDelay = 300,
                    LoadingPlaceholder = "placeholder.png",
                    DownsampleToViewSize = true
                };
                // The thumbnail's position in the attachments list is stored as a string so the
                // tap handler can find the attachment again.
                pics.StyleId = Convert.ToString(i);
                pics.Source = att.URL220;
                // The returned view is what receives taps. It may be the image itself or an
                // AbsoluteLayout wrapping it, which is why the handler accepts both.
                View containerView = QuestionViewCell.ShowAttachmentStatus(att, pics, imagelayout);
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += async (s, e) =>
                {
                    // When the sender is a wrapping AbsoluteLayout, the first CachedImage child
                    // found supplies the index.
                    FFImageLoading.Maui.CachedImage img = s as FFImageLoading.Maui.CachedImage;
                    if (img == null)
                    {
                        AbsoluteLayout layout = s as AbsoluteLayout;
                        if (layout != null)
                        {
                            foreach (IView view in layout.Children)
                            {
                                if (view as FFImageLoading.Maui.CachedImage != null)
                                {
                                    img = view as FFImageLoading.Maui.CachedImage;
                                    break;
                                }
                            }
                        }
                    }
                    // A tap that resolves to no image opens nothing.
                    if (img == null)
                        return;
                    // The parsed index refers to the attachments of the question captured when
                    // this handler was created, not to the current BindingContext.
                    int pos = (int)Int64.Parse(img.StyleId);
                    Attachment attachment = question.attachments[pos];
                    MimeType mimeType = MimeType.Unknown;
                    // Classification is a substring check on the mimetype. A null mimetype, or one
                    // containing neither "video" nor "image", stays Unknown.
                    if (attachment.mimetype?.Contains("video") ?? false)
                    {
                        mimeType = MimeType.Video;
                    }
                    else if (attachment.mimetype?.Contains("image") ?? false)
                    {
                        mimeType = MimeType.Photo;
                    }

                    // media_url is preferred and full_url is the fallback. Download is allowed for
                    // photos only when the event enables photo download, and for video only when
                    // it enables video download.
                    await App.PushAsync(new FullImageView(attachment.media_url ?? attachment.full_url, zalrarelEvent.PrimaryColor, mimeType, false, attachment.status, showDownload:(mimeType==MimeType.Photo && zalrarelEvent.questions_enable_photo_download) ||
                        (mimeType == MimeType.Video && zalrarelEvent.questions_enable_video_download)));
                };
                containerView.GestureRecognizers.Add(tapGestureRecognizer);
            }
            imagelayout.IsVisible = true;
        }
        else
        {
            imagelayout.IsVisible = false;
        }

        // When the asker is null, the avatar and the user detail line keep their earlier values.
        User user = question.asker;
        if (user != null)
        {
            if (question.anonymous)
            {
                // Anonymous questions get the fixed placeholder avatar and a localized label
                // instead of the asker's name.
                _profilePic.Source = "no_avatar.png";
                _userDetail.Text = zalrarelEvent.GetLocalizedString("label.Anonymous");
            }
            else
            {
                // Re-applies the avatar binding so that a reused view whose Source was set
                // directly for an anonymous question shows the asker's image again.
                _profilePic.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "asker.Image_url");

                // Appends only non-blank parts. For example, a name "A B" with an empty position
                // and a company "C" gives "A B, C".
                _userDetail.Text = user.Fullname;
                if (!string.IsNullOrWhiteSpace(user.Position))
                {
                    _userDetail.Text += ", " + user.Position;
                }
                if (!string.IsNullOrWhiteSpace(user.Company))
                {
                    _userDetail.Text += ", " + user.Company;
                }
            }
        }

        int answerCount = question.answers.count;
        string questionTime = AppUtil.getTimeValue(question.date_created);
        // Chooses the singular label only for exactly one answer. For example, 1 gives "<time>, 1
        // " + label.answer, and 0 or 4 use label.answers.
        _questionDetail.Text = questionTime + ", " + answerCount.ToString() + " " + zalrarelEvent.GetLocalizedString(answerCount == 1 ? "label.answer" : "label.answers");

        // All action buttons are created anew on every binding change and placed in the button row
        // further down.
        ZALRARELButton twitterBtn = new ZALRARELButton()
        {
            Text = string.Format(zalrarelEvent.GetLocalizedString("label.share.via.twitter"), "X"),
            BorderColor = _primaryColor,
            BackgroundColor = _primaryColor,
            TextColor = Colors.White,
            CornerRadius = 0,
            FontSize = AppUtil.FontSize14,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = AppUtil.ZALRARELButtonHeight,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false

        };
        twitterBtn.Clicked += async (sender, e) =>
        {
            try
            {
                // Share and edit read BindingContext when clicked, so they act on the question
                // shown at that moment.
                await App.PushAsync(new TwitterShareScreen(zalrarelEvent, (AskedQuestion)this.BindingContext));
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, true, new Dictionary<string, string> { { "where", GetType().Name } });
            }
        };
        // Hidden when the event settings disable Twitter sharing.
        twitterBtn.IsVisible = !zalrarelEvent.settings.disable_twitter;

        ZALRARELButton btnEdit = new ZALRARELButton()
        {
            Text = "\uf040",//fa - pencil
            BorderColor = _primaryColor,
            BackgroundColor = _primaryColor,
            TextColor = Colors.White,
            CornerRadius = 0,
            FontSize = 20,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = AppUtil.ZALRARELButtonHeight,
            FontAutoScalingEnabled=false,
            FontFamily=Fonts.FontAwesome
        };
        btnEdit.Clicked += async (sender, e) =>
        {
            try
            {
                await App.PushAsync(new AddOrEditQuestionScreen(zalrarelEvent, 0, (AskedQuestion)this.BindingContext));
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, true, new Dictionary<string, string> { { "where", GetType().Name } });
            }
        };


        ZALRARELButton btnChat = new ZALRARELButton()
        {
            Text = zalrarelEvent.GetLocalizedString("label.chat"),
            BorderColor = _primaryColor,
            BackgroundColor = _primaryColor,
            TextColor = Colors.White,
            CornerRadius = 0,
            FontSize = AppUtil.FontSize14,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = AppUtil.ZALRARELButtonHeight
        };
        btnChat.Clicked += async (sender, e) =>
        {
            // Opens a chat with the asker using asker_id.Value. This button is only placed for
            // non-anonymous questions of other users.
            await App.PushAsync(new ChatDetail(new EventParticipant(((AskedQuestion)this.BindingContext).asker) { user_id = ((AskedQuestion)this.BindingContext).asker_id.Value }, zalrarelEvent, false));

        };

        // Removes the previous question's buttons and columns before the new set is added.
        questionOptionsLayout.Children.Clear();
        questionOptionsLayout.ColumnDefinitions.Clear();
        // Counts the columns already filled, so it is also the column index for the next button.
        int num = 0;
        if (Configuration.ENABLE_LIKE_QUESTION)
        {
            // Item1 is the favorite button, which is null for the current user's own question;
            // Item2 is the likes button.
            Tuple<ZALRARELButton, ZALRARELButton> buttons = CreateLikeButton((AskedQuestion)BindingContext);
            if (buttons.Item1 != null)
            {
                questionOptionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                questionOptionsLayout.Add(buttons.Item1, 0, 0);
                num++;
            }
            if (buttons.Item2 != null)
            {
                questionOptionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                questionOptionsLayout.Add(buttons.Item2, num, 0);
                num++;
            }
        }

        // For the asker's own question, share and edit take the next two columns. For example,
        // with likes enabled: likes at column 0, share at 1, edit at 2.
        if (((AskedQuestion)BindingContext).asker_id == RootModel.Root.CurrentUser.Id)
        {
            questionOptionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            questionOptionsLayout.Add(twitterBtn, num, 0);
            questionOptionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            questionOptionsLayout.Add(btnEdit, num+1, 0);
        }
        else
        {
            // Other users' questions get a chat button only when the current user has answers
            // there (mine > 0) and the question isn't anonymous. For example: favorite at 0, likes
            // at 1, chat at 2.
            if (((AskedQuestion)BindingContext).answers.mine > 0 && !((AskedQuestion)BindingContext).anonymous)
            {
                questionOptionsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                questionOptionsLayout.Add(btnChat, num, 0);

            }

        }
    }

    /// <summary>
    /// Builds the favorite toggle, only for questions asked by someone else, and the likes button
    /// that opens the list of users who liked the question.
    /// </summary>
    private Tuple<ZALRARELButton, ZALRARELButton> CreateLikeButton(AskedQuestion askedQuestion)
    {
        ZALRARELButton btnFavorite = null;

        if (askedQuestion.asker_id != RootModel.Root.CurrentUser.Id)
        {

            btnFavorite = new ZALRARELButton
            {
                BorderColor = _primaryColor,
                BackgroundColor = _primaryColor,
                TextColor = Colors.White,
                CornerRadius = 0,
                FontSize = AppUtil.FontSize14,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = AppUtil.ZALRARELButtonHeight,

            };
            // Switches the button icon between the two favorite images according to is_favorite.
            btnFavorite.SetBinding(Button.ImageSourceProperty, "is_favorite", converter: new BoolToValueConverter<ImageSource>(ImageSource.FromFile("favorite.png"), ImageSource.FromFile("favorite_active.png")));
            btnFavorite.Clicked += async (sender, e) =>
            {
                // Ownership is checked again at click time, so the current user can never favorite
                // their own question.
                if (askedQuestion.asker_id == RootModel.Root.CurrentUser.Id)
                    return;
                EvnezaService service = AppSessionUtil.getEvnezaService();
                try
                {
                    // Chooses between removing and adding the favorite based on the question's
                    // current is_favorite value.
                    if (askedQuestion.is_favorite)
                    {
                        await service.DeleteFavoriteAsync(askedQuestion);
                    }
                    else
                    {
                        await service.FavoriteQuestionAsync(askedQuestion);
                    }
                }
                catch (WebException )
                {

                }
                catch (Exception ex)
                {
                    App.ErrorTracker.LogException(ex, true, new Dictionary<string, string> { { "where", GetType().Name } });
                }
            };
        }

        ZALRARELButton btnLikes = new ZALRARELButton
        {
            Text = zalrarelEvent.GetLocalizedString("button.like"),
            BorderColor = _primaryColor,
            BackgroundColor = _primaryColor,
            TextColor = Colors.White,
            CornerRadius = 0,
            FontSize = AppUtil.FontSize14,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = AppUtil.ZALRARELButtonHeight,
        };
        // Shows the count with the singular label only for exactly 1. For example, 1 gives "1 " +
        // button.like, and 0 or 7 use button.likes.
        btnLikes.SetBinding(Button.TextProperty, "favorite_count", converter: new TypeValueConverter<int, string>(x => (x == 1) ? x.ToString() + " " + zalrarelEvent.GetLocalizedString("button.like") : x.ToString() + " " + zalrarelEvent.GetLocalizedString("button.likes")));
        btnLikes.Clicked += async (sender, e) =>
        {
            try {
                // Opens nothing when no favorite users are listed, or when the viewer is neither
                // the asker nor a user who favorited it. A question favorited only by the viewer
                // also opens nothing, since the list count is then zero.
                if (!(askedQuestion?.favorite_users?.Count > 0) || (askedQuestion.asker_id != RootModel.Root.CurrentUser.Id && !askedQuestion.is_favorite))
                    return;
                // Works on a copy, so adding the current user does not change the question's own
                // list. For example, [7, 9] plus a favoriting user 3 gives [7, 9, 3].
                List<int> users = new List<int>(askedQuestion.favorite_users);
                if(askedQuestion.is_favorite)
                    users.Add(RootModel.Root.CurrentUser.Id);

                await App.PushAsync(new FavoriteParticipantsScreen(zalrarelEvent, users));
            } catch (Exception ex){
                App.ErrorTracker.LogException(ex, true, new Dictionary<string, string>{ { "where" , GetType().Name} });
            }
            
        };

        // Returns the pair in favorite-then-likes order, which OnBindingContextChanged relies on
        // when assigning columns.
        return Tuple.Create(btnFavorite, btnLikes);
    }
}
