/*
 * Renders one AskedQuestion as a list cell. It shows the asker's round avatar with an answer-count
 * badge, the question text, attachment thumbnails, asker details and a line with the update time
 * and answer count. The constructor builds the layout and the bindings that do not depend on the
 * question. OnBindingContextChanged rewrites the parts that do, such as the anonymous avatar, the
 * asker text, the thumbnails and the detail line, each time the cell gets a new question. The
 * static ShowAttachmentStatus chooses how each thumbnail is decorated and appends it to the
 * thumbnail row.
 */
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using Microsoft.Maui.Devices;
using System;
using rallavio.Util;
using Microsoft.Maui.Graphics;
using rallavio.Converters;
using rallavio.Views;

namespace rallavio
{
	public class QuestionViewCell : ZALRARELCell
	{
		readonly CachedImage _profilePic;
		readonly Label _userDetail;
		readonly RoundLabel _roundlabel;
		readonly Label _questionDetail;
		/// <summary>
		/// The thumbnail row is emptied and refilled on every binding change, and is hidden when
		/// the question has no attachments.
		/// </summary>
		StackLayout imagelayout;
		/// <summary>
		/// The event is kept for localized strings in OnBindingContextChanged.
		/// </summary>
		public readonly Event zalrarelEvent;

		public QuestionViewCell (Event _event, int selected_category = 0)
		{
			zalrarelEvent = _event;

			_profilePic = new CachedImage
			{
				HeightRequest = AppUtil.USER_ICON_SIZE,
				WidthRequest = AppUtil.USER_ICON_SIZE,
				CacheDuration = TimeSpan.FromDays(30),
				RetryCount = 1,
				RetryDelay = 3000,
				LoadingPlaceholder = "placeholder.png",
				ErrorPlaceholder = "no_avatar.png",
				Transformations = {
							new CircleTransformation()
				}
			};

			var nameLabel = new Label
			{
				FontSize = AppUtil.FontSizeName
			};

			_profilePic.SetBinding(CachedImage.SourceProperty, "asker.Image_url");

			var roundlabelText = "";
			_roundlabel = new RoundLabel(roundlabelText, Configuration.BUBBLE_COLOR)
			{
				IsVisible = false,
			};
			// The listener is attached before the binding is set, so the first bound value already
			// decides visibility. For example, a count of 3 shows "3", while 0 or an empty text
			// hides the badge.
			_roundlabel.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == Label.TextProperty.PropertyName)
				{
					_roundlabel.IsVisible = !String.IsNullOrEmpty(_roundlabel.Text) && _roundlabel.Text != "0";

				}

			};
			_roundlabel.SetBinding(RoundLabel.TextProperty, "answers.count");
			_roundlabel.VerticalOptions = LayoutOptions.CenterAndExpand;
			_roundlabel.HorizontalOptions = LayoutOptions.CenterAndExpand;

			nameLabel.SetBinding(Label.TextProperty, "content");
			// Text longer than 200 characters is cut to 197 characters plus "...". For example,
			// 250 characters become exactly 200.
			nameLabel.SetBinding(Label.TextProperty, "content", converter: new TypeValueConverter<string, string>(x => x.Length > 200 ? x.Substring(0, 197) + "..." : x));
			nameLabel.VerticalOptions = LayoutOptions.EndAndExpand;
			nameLabel.TextColor = AppUtil.COLOR_TEXT;

			_userDetail = new Label
			{
				FontSize = AppUtil.FontSizeDetails,
				TextColor = AppUtil.COLOR_EXTRA_TEXT
			};

			_questionDetail = new Label
			{
				FontSize = AppUtil.FontSizeDetails,
				TextColor = AppUtil.COLOR_EXTRA_TEXT
			};

			// The container is 10 units wider and 9 taller than the avatar, which leaves room for
			// the badge to overhang the avatar's lower-right corner.
			var ll = new AbsoluteLayout
			{
				WidthRequest = AppUtil.USER_ICON_SIZE + 10,
				HeightRequest = AppUtil.USER_ICON_SIZE + 9,
				VerticalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 0, 0, 0),
				TranslationY = 2,
			};

			ll.Add(_profilePic, new Rect(0, 0, AppUtil.USER_ICON_SIZE, AppUtil.USER_ICON_SIZE));

			AbsoluteLayout.SetLayoutFlags(_roundlabel, AbsoluteLayoutFlags.None);
			// The flags are None, so the rectangle is in absolute units. The badge starts 8 units
			// inside the avatar's right and bottom edges and takes the sizes that RoundLabel
			// requests.
			ll.Add(_roundlabel, new Rect(_profilePic.WidthRequest - 8, _profilePic.HeightRequest - 8, _roundlabel.WidthRequest, _roundlabel.HeightRequest));

			imagelayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 10,
			};
			imagelayout.IsVisible = false;

			var rightLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 3,
				Children = {
					nameLabel,
					imagelayout,
					_userDetail,
					_questionDetail
				}
			};

			// The same platform-chosen value, taken from 10, 10 and 15, pads both the top and the
			// bottom.
			int extraPadding = PlatformHelper.OnPlatform(10, 10, 15);
			var grid = new Grid
			{
				ColumnSpacing = 5,
				Padding = new Thickness(10, extraPadding, AppUtil.RIGHT_MARGIN_1, extraPadding),
			};

			// Column 0 matches the avatar container's width, column 2 is a fixed 20 units for the
			// arrow, and the text column takes the rest.
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(ll.WidthRequest, GridUnitType.Absolute) });
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20, GridUnitType.Absolute) });

			grid.Add(ll, 0, 0);
			grid.Add(rightLayout, 1, 0);

			var arrowImage = new Image
			{
				Opacity = 0.5,
				Source = "next.png",
				HeightRequest = AppUtil.RightImageHeight,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				StyleId = ButtonUtil.NEXT_ICON
			};
			grid.Add(arrowImage, 2, 0);

			// Only in this mode does each row show its category badge and change its background by
			// category.
			if (selected_category == 0)
			{
				var catLabel = new Label
				{
					TextColor = Colors.White,
					FontSize = AppUtil.FontSizeName,
					FontAttributes = FontAttributes.Bold
				};

				catLabel.SetBinding(Label.TextProperty, "category");

				var catContent = new ContentView
				{
					Padding = new Thickness(8, 1),
					BackgroundColor = _event.SecondaryColor,
					HorizontalOptions = LayoutOptions.End,
					Content = catLabel
				};

				catContent.SetBinding(VisualElement.IsVisibleProperty, "category_id", converter: new TypeValueConverter<int,bool>(a => a > 0));

				rightLayout.Add(catContent);

				// A positive category_id gives the redesign background color, and any other value
				// gives the normal content color.
				grid.SetBinding(Grid.BackgroundColorProperty, "category_id", converter: new TypeValueConverter<int, Color> (a => a>0 ? Configuration.REDESIGN_CONTENT_BACKGROUND_COLOR : Configuration.CONTENT_BACKGROUND_COLOR));
			}
			else
			{
				grid.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
			}
			View = grid;
		}

		/// <summary>
		/// A null context returns early, so the labels and thumbnails keep whatever they showed
		/// before. When asker is null, the avatar and the user line are also left unchanged.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			var question = (AskedQuestion)BindingContext;

			if (question == null)
				return;

			var user = question.asker;

			if (user != null)
			{
				if (question.anonymous)
				{
					// Assigning Source directly replaces its binding. That is why the
					// non-anonymous branch binds asker.Image_url again, so a recycled cell does
					// not keep the anonymous avatar.
					_profilePic.Source = "no_avatar.png";
					_userDetail.Text = zalrarelEvent.GetLocalizedString("label.Anonymous");
				}
				else
				{
					_profilePic.SetBinding(CachedImage.SourceProperty, "asker.Image_url");
					_userDetail.Text = user.Fullname;

					// Blank parts are skipped. For example, name "A", position "B" and an empty
					// company give "A, B".
					if (!string.IsNullOrWhiteSpace(user.Position))
						_userDetail.Text += ", " + user.Position;
					if (!string.IsNullOrWhiteSpace(user.Company))
						_userDetail.Text += ", " + user.Company;
				}
			}

			int answerCount = question.answers.count;

			imagelayout.Children.Clear();
			if (question.attachments != null && question.attachments.Count > 0)
			{

				// Thumbnails are appended to imagelayout, which is cleared first, so a recycled cell
				// shows only the current question's images.
				for (int i = 0; i < question.attachments.Count; ++i)
				{
					// Each attachment gets its own 50×50 image, downsampled to that size.
					var pics = new CachedImage
					{
						HeightRequest = 50,
						WidthRequest = 50,
						HorizontalOptions = LayoutOptions.Start,
						Aspect = Aspect.AspectFit,
						CacheDuration = TimeSpan.FromDays(30),
						RetryCount = 5,
						RetryDelay = 300,
						LoadingPlaceholder = "placeholder.png",
						DownsampleToViewSize = true,
					};
					var att = question.attachments[i];
					pics.Source = att.URL64;
					// The image goes into the row only through ShowAttachmentStatus, which may
					// wrap it in an overlay first.
					ShowAttachmentStatus(att, pics, imagelayout);
				}
				imagelayout.IsVisible = true;
			}
            else
			{
				imagelayout.IsVisible = false;
			}

			var lastUpdate = AppUtil.getTimeValue(question.lastUpdate);

			// An answer count of exactly 1 uses the label.answer string, and every other count, 0
			// included, uses label.answers.
			_questionDetail.Text = lastUpdate + ", " + answerCount.ToString() + " " +
				zalrarelEvent.GetLocalizedString((answerCount == 1 ? "label.answer" : "label.answers"));
		}

		/// <summary>
		/// Status is checked before mime type, so a video that is still uploading or has failed
		/// gets the spinner or the error mark, not the play mark. The view that is added, wrapper
		/// or bare image, is also returned.
		/// </summary>
		public static View ShowAttachmentStatus(Attachment att, CachedImage pics, StackLayout imagelayout)
		{
			// upload ongoing or processing
			if (att.status == "converting" || att.status == "uploading")
			{
				var spinner = new ActivityIndicator { IsRunning = true, IsVisible = true };
				var al = new AbsoluteLayout { HeightRequest = 50, WidthRequest = 50 };

				// The image is dimmed to 0.7 opacity so the spinner drawn over it stands out. The
				// spinner covers the middle 60% of the 50×50 area.
				pics.Opacity = 0.7;
				al.Add(pics, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);
				al.Add(spinner, new Rect(0.5, 0.5, 0.6, 0.6), AbsoluteLayoutFlags.All);
				// On iOS a plain BoxView is added last, so it lies over both the image and the
				// spinner.
				if (DeviceInfo.Platform == DevicePlatform.iOS)
					al.Add(new BoxView(), new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);
				imagelayout.Children.Add(al);
				return al;
			}
			// upload error
			if (att.status == "error" || att.status == "upload_error")
			{
				// The same glyph is drawn twice. The black copy at 24 is added before the red copy
				// at 20, so the red one sits on top and is ringed in black. The white 10×10 box
				// sits slightly below center, behind both.
				var exclamation1 = new Label
				{
					FontFamily = Fonts.FontAwesome,
					FontAutoScalingEnabled = false,
					FontSize = 20,
					TextColor = Colors.Red,
					Text = "\uF071",
				};

				var exclamation2 = new Label
				{
					FontFamily = Fonts.FontAwesome,
					FontAutoScalingEnabled = false,
					FontSize = 24,
					TextColor = Colors.Black,
					Text = "\uF071",
				};

				var al = new AbsoluteLayout { HeightRequest = 50, WidthRequest = 50 };

				al.Add(pics, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);
				al.Add(new BoxView { Color = Colors.White }, new Rect(0.5, 0.53, 10, 10), AbsoluteLayoutFlags.PositionProportional);
				al.Add(exclamation2, new Rect(0.5, 0.5, 24, 24), AbsoluteLayoutFlags.PositionProportional);
				al.Add(exclamation1, new Rect(0.5, 0.5, 20, 20), AbsoluteLayoutFlags.PositionProportional);

				imagelayout.Children.Add(al);
				return al;
			}
			// is it a video
			if (att.mimetype.Contains("video"))
			{
				// A white 11×11 box is added behind the 19-unit play glyph, centered on the
				// thumbnail.
				var playButton = new Label
				{
					FontFamily = Fonts.FontAwesome,
					FontAutoScalingEnabled = false,
					FontSize = 20,
					TextColor = Colors.Black,
					Text = "\uF144",
				};

				var al = new AbsoluteLayout { HeightRequest = 50, WidthRequest = 50 };

				al.Add(pics, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);
				al.Add(new BoxView { Color = Colors.White }, new Rect(0.5, 0.5, 11, 11), AbsoluteLayoutFlags.PositionProportional);
				al.Add(playButton, new Rect(0.5, 0.5, 19, 19), AbsoluteLayoutFlags.PositionProportional);

				imagelayout.Children.Add(al);
				return al;
			}
			// show image
			imagelayout.Children.Add(pics);
			return pics;
		}
	}
}
