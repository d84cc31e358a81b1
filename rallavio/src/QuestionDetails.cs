/*
 * Builds the list that shows a question's answers: each row is an AnswerViewCell, and a
 * QuestionDetailView header is bound to the list's own context. Each cell builds its whole layout
 * once in the constructor. The constructor decides from the event's settings and join state which
 * action buttons exist in the row. OnBindingContextChanged then fills the row from the bound
 * AnswerData. It rebuilds the attachment thumbnails and shows or hides the buttons by comparing
 * the current user with the question's asker and the answer's answerer.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using rallavio.Util;
using rallavio.Converters;
using FFImageLoading.Maui;
using rallavio.Views;
using rallavio.camera.services;

namespace rallavio
{
	/// <summary>
	/// Row for one AnswerData; Question must be set before binding, because OnBindingContextChanged
	/// reads Question.asker_id.
	/// </summary>
	public class AnswerViewCell : ZALRARELCell {

		CachedImage _answererProfilePic;
		Label _answererDetail;
		Label _answerDetail;
		StackLayout _navigationButtonLayout;
		Button _appointmentButton;
		Button _chatButton;
		Button _editButton;

        public AskedQuestion Question { get; set; }
		private readonly Event zalrarelEvent;
        
        /// <summary>
        /// Horizontal strip of attachment thumbnails, filled on each binding change and hidden when
        /// the answer has none.
        /// </summary>
        StackLayout imagelayout;

		public AnswerViewCell(Color primaryColor, Event ev) {
			zalrarelEvent = ev;
			_answererProfilePic = new CachedImage {
				HeightRequest = AppUtil.USER_ICON_SIZE,
				WidthRequest = AppUtil.USER_ICON_SIZE,
				CacheDuration = TimeSpan.FromDays(30),
				RetryCount = 1,
				RetryDelay = 3000,
				LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
			};

            _answererProfilePic.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation());

			Label lname = new Label { BackgroundColor= Configuration.CONTENT_BACKGROUND_COLOR, TextColor = AppUtil.COLOR_TEXT,FontSize= AppUtil.FontSizeName};
            // Binds to the bound answer's "content" value and converts it through
            // ViewUtil.FormattedStringFromUserInput, so the event is passed along for the
            // formatting.
            lname.SetBinding(Label.FormattedTextProperty, "content", converter: new TypeValueConverter<string, FormattedString>(s =>
            {
                return ViewUtil.FormattedStringFromUserInput(s, zalrarelEvent);
            }));

            var tapGestureRecognizer = new TapGestureRecognizer();
            // Tapping the avatar opens the answerer's profile only for non-anonymous answers with
            // an answerer; otherwise the tap does nothing.
            tapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                var answerData = (AnswerData)BindingContext;
                if (answerData.anonymous == false && answerData.answerer != null)
                {
                    EventParticipant participant = new EventParticipant(answerData.answerer);
                    // The profile screen gets a participant built from the answerer alone, so
                    // partialData is passed as true.
                    await App.Navigation.PushAsync(new ProfileScreen(participant, zalrarelEvent, partialData: true));
                }
            });
            _answererProfilePic.GestureRecognizers.Add(tapGestureRecognizer);
            imagelayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 10
            };
            imagelayout.IsVisible = false;
            // The thumbnail strip sits inside a horizontal ScrollView so that many attachments
            // scroll sideways instead of widening the row.
            var scroller = new ScrollView{Orientation = ScrollOrientation.Horizontal};
            scroller.Content = new StackLayout
                {
                    Orientation= StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start, 
                    Children = {imagelayout}
                };
            _answererDetail = new Label{ FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT};
            _answerDetail = new Label { FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT };

            // Left padding and button spacing take per-platform values through PlatformHelper.
            int paddingLeft = PlatformHelper.OnPlatform(0, 0, -12);
            int buttonSpacing = PlatformHelper.OnPlatform(8, 8, 5);

            _navigationButtonLayout = new StackLayout { HorizontalOptions = LayoutOptions.StartAndExpand, Orientation = StackOrientation.Horizontal, Spacing = buttonSpacing, Padding = new Thickness(paddingLeft, 5, 0, 0) };

            _appointmentButton = new ZALRARELButton
            {
                Text = zalrarelEvent.GetLocalizedString("label.appointment"),
                BorderColor = primaryColor,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = AppUtil.WideZALRARELButtonWidth, HeightRequest= AppUtil.ZALRARELButtonHeight
            };
            
            // Uses the answerer for the invite; OnBindingContextChanged shows this button only
            // when the answer has an answerer.
            _appointmentButton.Clicked += async (sender, e) =>
            {
                var answerData = (AnswerData)BindingContext;
                await App.Navigation.PushAsync(new CreateInviteScreen(new EventParticipant(answerData.answerer), zalrarelEvent, Question));
            };

            // The meeting button is added only when meetings are enabled and the user has joined;
            // if it is never added, its later IsVisible setting has no visible effect.
            if(zalrarelEvent.settings.disable_meetings == false && zalrarelEvent.joined == true)
            {
                _navigationButtonLayout.Children.Add(_appointmentButton);
            }

            _chatButton = new ZALRARELButton
            {
                Text = zalrarelEvent.GetLocalizedString("label.chat"),
                BorderColor = primaryColor,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = AppUtil.WideZALRARELButtonWidth, HeightRequest = AppUtil.ZALRARELButtonHeight,
                StyleId = ButtonUtil.CHAT_BUTTON
            };

            // The chat handler is attached, and the button added, only for joined users, so for
            // others the chat action is absent from the row.
            if(zalrarelEvent.joined)
            {
                _chatButton.Clicked += async (sender, e) =>
                {
                    var answerData = (AnswerData)BindingContext;
                    // The chat target's user_id comes from answerer_id.Value, so this path
                    // requires answer data with an answerer_id.
                    var currentUser = new EventParticipant(answerData.answerer) { user_id = answerData.answerer_id.Value };
                    await App.Navigation.PushAsync(new ChatDetail(currentUser, zalrarelEvent, false));
                };

                _navigationButtonLayout.Children.Add(_chatButton);
            }

            _editButton = new ZALRARELButton
            {
                Text = zalrarelEvent.GetLocalizedString("label.edit"),
                BorderColor = primaryColor,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = AppUtil.WideZALRARELButtonWidth, HeightRequest = AppUtil.ZALRARELButtonHeight
            };
            _editButton.Clicked += async (sender, e) =>
            {
                await App.Navigation.PushAsync(new AddOrEditAnswerScreen(zalrarelEvent, Question, (AnswerData)this.BindingContext));
            };
            // The edit button is always added; whether it shows depends only on isAnswerCreator at
            // bind time.
            _navigationButtonLayout.Children.Add(_editButton);

            var imageLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 0
            };

            imageLayout.Children.Add(_answererProfilePic);


            var _nameLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 0, 0, 2),
                Spacing = 0
            };
            _nameLayout.Children.Add(lname);
            _nameLayout.Children.Add(scroller);
            _nameLayout.Children.Add(_answererDetail);
            _nameLayout.Children.Add(_answerDetail);
            _nameLayout.Children.Add(_navigationButtonLayout);

            int rightMargin = AppUtil.RIGHT_MARGIN_1;
            var grid = new Grid { HorizontalOptions = LayoutOptions.Fill, ColumnSpacing = 10, Padding = new Thickness(10, 10, rightMargin, 10) };
            // The avatar column is fixed to the avatar's requested width, and the text column
            // takes the remaining space.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_answererProfilePic.WidthRequest) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Add(imageLayout, 0, 0);
            grid.Add(_nameLayout, 1, 0);
			grid.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

			View = grid;
		}

		/// <summary>
		/// Runs each time the cell gets a new AnswerData; a null context leaves the row as it was.
		/// </summary>
		protected override void OnBindingContextChanged () {
			base.OnBindingContextChanged ();

			var answer = (AnswerData)this.BindingContext;

            if (answer == null)
            {
                return;
            }

            if (answer != null && answer.attachments != null && answer.attachments.Count > 0)
            {
                // Removes the previous thumbnails before adding new ones, so rebinding does not
                // stack up duplicates.
                imagelayout.Clear();
                for (int i = 0; i < answer.attachments.Count; i++)
                {
                    var attachmentImage = new CachedImage
                    {
                        HeightRequest = 85,
                        WidthRequest = 70,
                        HorizontalOptions = LayoutOptions.Start,
                        Aspect = Aspect.AspectFit,
                        CacheDuration = System.TimeSpan.FromDays(30),
                        RetryCount = 2,
                        RetryDelay = 300,
                        DownsampleToViewSize = true,
                        LoadingPlaceholder = "placeholder.png",
                        ErrorPlaceholder = "no_avatar.png",
                        StyleId = Convert.ToString(i)
                    };

                    var attachment = answer.attachments[i];

                    attachmentImage.Source = attachment.URL64;
                    
                    // The view returned by ShowAttachmentStatus, not attachmentImage itself,
                    // receives the tap recognizer.
                    var thumbnailView = QuestionViewCell.ShowAttachmentStatus(attachment, attachmentImage, imagelayout);
                    
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    
                    tapGestureRecognizer.Tapped += async (s, e) =>
                    {
                        // The tap sender can be the CachedImage itself or an AbsoluteLayout; for a
                        // layout, the first CachedImage child is used, and the tap is ignored when
                        // neither gives an image.
                        CachedImage attachmentImage = s as CachedImage;
                        if (attachmentImage == null)
                        {
                            var stackLayout = s as AbsoluteLayout;
                            if (stackLayout != null)
                            {
                                foreach (var child in stackLayout.Children)
                                {
                                    var thumbnail = child as CachedImage;
                                    if (thumbnail != null)
                                    {
                                        attachmentImage = thumbnail;
                                        break;
                                    }
                                }
                            }
                        }
                        
                        if (attachmentImage == null)
                        {
                            return;
                        }
                        
                        // Reads back the index written into StyleId; for example, the third
                        // thumbnail holds "2" and opens attachments[2].
                        var index = (int)(long.Parse(attachmentImage.StyleId));
                        
                        var attachment = answer.attachments[index];

                        var mimeType = MimeType.Unknown;
                        
                        // Substring match on the MIME type: "video/mp4" gives Video, "image/png"
                        // gives Photo, and a null or other type stays Unknown.
                        if (attachment.mimetype?.Contains("video") == true){
                            mimeType = MimeType.Video;
                        } else if (attachment.mimetype?.Contains("image") == true){
                            mimeType = MimeType.Photo;
                        }
                        
                        // media_url is preferred and full_url is the fallback. Download is allowed
                        // only when a photo meets the photo-download setting or a video meets the
                        // video-download setting, so Unknown media is never downloadable.
                        await App.PushAsync(new FullImageView(attachment.media_url ?? attachment.full_url, zalrarelEvent.PrimaryColor, mimeType, false, attachment.status, ((mimeType == MimeType.Photo && zalrarelEvent.questions_enable_photo_download) || (mimeType == MimeType.Video && zalrarelEvent.questions_enable_video_download))), true);
                    };

                    thumbnailView.GestureRecognizers.Add(tapGestureRecognizer);
                }
                
                imagelayout.IsVisible = true;
            }
            else
            {
                // With no attachments the strip is only hidden, so any thumbnails from an earlier
                // binding stay in it but are not shown.
                imagelayout.IsVisible = false;
            }

            // Anonymous answers, or answers without an answerer, get the generic avatar instead of
            // the user's image.
            if (answer.anonymous == false && answer.answerer != null)
            {
                _answererProfilePic.Source = answer.answerer.Image_url;
            }
            else
            {
                _answererProfilePic.Source = "no_avatar.png";
            }

            var userInfo = answer.answerer;
            if (answer.anonymous == false && userInfo != null)
            {
                // Builds "name, position, company" and skips empty parts; an empty position with a
                // filled company gives "name, company".
                _answererDetail.Text = userInfo.Fullname;
                if (userInfo.Position.Length > 0)
                {
                    _answererDetail.Text += ", " + userInfo.Position;
                }
                if (userInfo.Company.Length > 0)
                {
                    _answererDetail.Text += ", " + userInfo.Company;
                }
            }
            else
            {
                _answererDetail.Text = zalrarelEvent.GetLocalizedString("label.Anonymous");
            }

            _answerDetail.Text = AppUtil.getTimeValue(answer.date_created);

            var currentUserId = AppSessionUtil.getEvnezaService().CurrentUser.Id;

            // True only when the current user asked the question and did not write this answer;
            // when the asker answers their own question, only the edit button can show.
            var isQuestionCreator = Question.asker_id == AppSessionUtil.getEvnezaService().CurrentUser.Id &&
                                    answer.answerer_id != currentUserId;

            var isAnswerCreator = answer.answerer_id == currentUserId;

            // Chat and meeting need the answerer, so both are hidden for an answer without one; chat
            // is also hidden for anonymous answers, while the meeting button does not check anonymity.
            _chatButton.IsVisible = isQuestionCreator && answer.anonymous == false && answer.answerer != null;
            _appointmentButton.IsVisible = isQuestionCreator && answer.answerer != null;
            _editButton.IsVisible = isAnswerCreator;
            // The whole button row is hidden when the current user is neither the asker nor the
            // answerer.
            _navigationButtonLayout.IsVisible = isQuestionCreator || isAnswerCreator;
		}
	}


    /// <summary>
    /// ListView of answers with variable row heights and the question shown as its header.
    /// </summary>
    public class QuestionAnswerList : ListView
    {
        public Color PrimaryColor { get; set; }

        public QuestionAnswerList()
        {
            // PrimaryColor starts as the separator color, not the event's color; the cells take
            // their color from the event instead.
            SeparatorColor = PrimaryColor = AppUtil.COLOR_LIST_SEPARATOR;
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        }

        /// <summary>
        /// Configures this list in place and returns it, so the call can be used directly where a
        /// view is expected.
        /// </summary>
        public QuestionAnswerList GetAllQuestionAnswerListView(List<BindableBase> answerListData, AskedQuestion askedQuestion, Event zalrarelEvent)
        {
            ItemsSource = answerListData;
            HasUnevenRows = true;
            // Every generated cell gets the same askedQuestion, which its binding logic needs for
            // the asker check.
            ItemTemplate = new DataTemplate(() => new AnswerViewCell(zalrarelEvent.PrimaryColor, zalrarelEvent) { Question = askedQuestion });
            HeaderTemplate = new DataTemplate(() => new QuestionDetailView(zalrarelEvent));
            // Binding the header to "." hands the list's own BindingContext to the
            // QuestionDetailView header.
            SetBinding(ListView.HeaderProperty, new Binding("."));

            return this;
        }
    }
}
