/*
 * Shows one photo or video full screen under a custom bar with a back button and an optional
 * delete button, or shows a status card while an upload or conversion runs. The constructor builds
 * the bar and turns the path into an image source. It then calls LoadContent, which rebuilds the
 * body from _status and _mimeType on every call. Upload messages received through MessagingCenter
 * move _status from "uploading" to "upload_error", "converting" or "ready", and LoadContent is
 * called again with the same sources. OnDisappearing drops those subscriptions, and StatusScreen
 * builds the card layout shared by every status.
 */
using FFImageLoading.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.camera.services;
using rallavio.IClasses;
using rallavio.Util;
using System;
using rallavio.Views.Components;

namespace rallavio.Views
{
    public class FullImageView : ZALRARELContentPage
    {
        public EventHandler PanCompleted;
        public CachedImage img;
        public Image deleteimageicon;
        public StackLayout stkimg;
        /// <summary>
        /// Raised with the shown path when the trash icon is tapped, just before the page is
        /// popped.
        /// </summary>
        public event EventHandler<string> imageDeleted;
        private MapControl _mapControl;
        private StackLayout _mapImageStl;
        private Color _primaryColor;
        /// <summary>
        /// Set only when LoadContent builds the uploading card; progress messages are dropped while
        /// it is still null.
        /// </summary>
        private ProgressBar _progressBar;
        private MimeType _mimeType;
        private bool _showDelete;
        /// <summary>
        /// Selects the body in LoadContent: "uploading" and "converting" show a progress card, and
        /// "error" and "upload_error" show error cards. Any other value, such as "ready", shows the
        /// media itself.
        /// </summary>
        private string _status;
        private StackLayout _navigationLayout;

        /// <summary>
        /// status sets the first body shown, and showDelete decides whether the trash button is
        /// visible, whether the path is remote or local.
        /// </summary>
        public FullImageView(string imagePath, Color primaryColor, MimeType mimeType = MimeType.Photo, bool showDelete = false, string status = "", bool showDownload = false)
        {
            this._mimeType = mimeType;
            this._status = status;
            this._showDelete = showDelete;

            _primaryColor = primaryColor;
            // Hides the platform navigation bar, since the page draws its own bar with a back
            // button.
            NavigationPage.SetHasNavigationBar(this, false);

            var backIconImg = new Image
            {
                HeightRequest = EventTab.MainNavigationBarImageSize,
                Source = ImageSource.FromFile("white_arrow.png"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            // The back and trash buttons use the primary color made 0.1 darker in luminosity,
            // clamped at zero: 0.5 becomes 0.4, while 0.05 becomes 0 rather than a negative value.
            var backIconButtonBackgroundColor = _primaryColor.WithLuminosity(Math.Max(0, _primaryColor.GetLuminosity() - 0.1f));
            // Vertical padding of half the gap between the bar height and the icon height centers
            // the icon; a 50 high bar and a 30 high icon would give 10 above and 10 below.
            var backIconContentView = new ContentView()
            {
                BackgroundColor = backIconButtonBackgroundColor,
                HeightRequest = EventTab.MainNavigationBarSize,
                WidthRequest = EventTab.MainNavigationBarSize,
                Padding = new Thickness(0, (EventTab.MainNavigationBarSize - EventTab.MainNavigationBarImageSize) / 2),
                Content = backIconImg,
                StyleId = ButtonUtil.RETURN_BACK
            };

            var backTg = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            backTg.Command = new DebounceCommand(async () => {
                //1st click removes the command, so a second click does not trigger another navigation
                backTg.Command = null;
                await App.PopAsync();
            });
            backIconContentView.GestureRecognizers.Add(backTg);

            // Draws an icon glyph from the FontAwesome font, with auto scaling off so system font
            // size settings do not enlarge it past the bar.
            var trashIconLabel = new Label()
            {
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                FontSize = 22,
                TextColor = Colors.White,
                HeightRequest = EventTab.MainNavigationBarImageSize,
                Text = "\uF1F8",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            var trashIconContentView = new ContentView()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                BackgroundColor = backIconButtonBackgroundColor,
                HeightRequest = EventTab.MainNavigationBarSize,
                WidthRequest = EventTab.MainNavigationBarSize,
                Padding = new Thickness(0, (EventTab.MainNavigationBarSize - EventTab.MainNavigationBarImageSize) / 2),
                Content = trashIconLabel,
                StyleId = ButtonUtil.RETURN_BACK
            };
            // The tap is attached to the glyph label, not to its container, so only the icon area
            // responds.
            trashIconLabel.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // Subscribers run before the pop starts and receive the same path the page
                        // was opened with.
                        imageDeleted?.Invoke(this, imagePath);
                        await App.PopAsync();
                    })
                }
            );

            ImageSource imageSource = null;
            string videoSource = null;
            // Paths starting with http in any letter case load from the network as a URI, and
            // everything else loads as a local file. The raw path is kept as the video source in
            // both cases.
            if (imagePath.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
            {
                imageSource = ImageSource.FromUri(new Uri(imagePath));
                videoSource = imagePath;
                trashIconContentView.IsVisible = showDelete;
            }
            else
            {
                imageSource = ImageSource.FromFile(imagePath);
                videoSource = imagePath;
                trashIconContentView.IsVisible = showDelete;
            }

            // The back button sits at the left, and EndAndExpand pushes the trash button to the
            // right edge.
            _navigationLayout = new StackLayout()
            {
                Padding = 0,
                Orientation = StackOrientation.Horizontal,
                HeightRequest = EventTab.MainNavigationBarSize,
                MinimumHeightRequest = EventTab.MainNavigationBarSize,
                BackgroundColor = _primaryColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    backIconContentView,
                    trashIconContentView
                }
            };

            // Holds the body of the page; LoadContent replaces its children on every call.
            _mapImageStl = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Must run after _mapImageStl is created, since LoadContent clears and fills it.
            LoadContent(imageSource, videoSource);

            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                Children =
                {
                    _navigationLayout,
                    _mapImageStl,
                }
            };
            // Progress messages carry the value as text in Item2. Text that does not parse as a
            // float is ignored, and a parsed value animates the bar over 250 ms.
            MessagingCenter.Subscribe<Tuple<string, string>>(this, "FileUploadStatus", (m) =>
            {
                // Messages may arrive off the UI thread, so each handler moves its work to the
                // main thread before touching views.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (m != null && _progressBar != null)
                    {
                        if (float.TryParse(m.Item2, out float progress))
                            await _progressBar?.ProgressTo(progress, 250, Easing.Linear);
                    }
                });
            }, null);
            // A failure only counts while the page shows an upload in progress; in any other
            // status the message is ignored.
            MessagingCenter.Subscribe<string>(this, "FileUploadFailed", (m) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_status != "uploading")
                        return;
                    _status = "upload_error";
                    // The handler captures the constructor's sources, so the rebuilt body uses the
                    // same image and video.
                    LoadContent(imageSource, videoSource);
                });
            }, null);
            MessagingCenter.Subscribe<string>(this, "FileUploadSuccess", (m) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_status != "uploading")
                        return;
                    // Videos move on to the converting card, while photos become ready and
                    // LoadContent then shows the image.
                    if (_mimeType == MimeType.Video)
                    {
                        _status = "converting";
                    }
                    else
                        _status = "ready";
                    LoadContent(imageSource, videoSource);
                });
            }, null);
        }

        protected override void OnDisappearing()
        {
            // The type arguments match those used in Subscribe, which Unsubscribe needs in order
            // to find each subscription.
            MessagingCenter.Unsubscribe<string>(this, "FileUploadSuccess");
            MessagingCenter.Unsubscribe<string>(this, "FileUploadFailed");
            MessagingCenter.Unsubscribe<Tuple<string, string>>(this, "FileUploadStatus");
            base.OnDisappearing();
        }

        /// <summary>
        /// Rebuilds the body for the current _status: a status card for the upload states, a
        /// MediaElement for ready videos, or a MapControl for photos.
        /// </summary>
        protected void LoadContent(ImageSource imageSource, string videoSource)
        {
            // Clearing first lets repeated calls swap the body instead of stacking screens on top
            // of each other.
            _mapImageStl.Children.Clear();
            // Uploading and converting share one card, and only uploading adds the progress bar
            // and the cancel button.
            if (this._status == "uploading" || this._status == "converting")
            {
                var screen = StatusScreen(MessageUtil.getValue("videoupload.upload.title"), MessageUtil.getValue("videoupload.upload.msg"), "video_status.jpg");
                if (this._status == "uploading")
                {
                    // A fresh bar starting at 0 replaces any earlier one in _progressBar, so later
                    // progress messages drive the bar that is now on screen.
                    _progressBar = new ProgressBar() { BackgroundColor = Colors.LightGray, Progress = 0 };
                    // Index 0 puts the bar above the title inside the card's stack, while the
                    // cancel button is appended below the description.
                    screen.Item2.Children.Insert(0, _progressBar);
                    var cancelButton = new Button() { Text = "Cancel Upload", Margin = 5 };
                    cancelButton.Clicked += async (object sender, EventArgs e) =>
                        {
                            // Cancel is skipped when no IProgressNotification is registered, but
                            // the question screen is still marked for refresh and popped back to.
                            DependencyService.Get<IProgressNotification>()?.Cancel();
                            MarkToBeRefreshed<EventQuestionScreen>();
                            await App.PopTo<EventQuestionScreen>();
                        };
                    screen.Item2.Children.Add(cancelButton);
                }
                this._mapImageStl.Children.Add(screen.Item1);
            }
            else if (this._status == "error")
            {
                var screen = StatusScreen(MessageUtil.getValue("videoupload.error.title"), MessageUtil.getValue("videoupload.error.msg"), "video_status.jpg");
                _mapImageStl.Children.Add(screen.Item1);
            }
            else if (this._status == "upload_error")
            {
                var screen = StatusScreen(MessageUtil.getValue("videoupload.failed.title"), MessageUtil.getValue("videoupload.failed.msg"), "video_status.jpg");
                _mapImageStl.Children.Add(screen.Item1);
            }
            else
            {
                if (this._mimeType == MimeType.Video)
                {
                    var mediaElement = new CommunityToolkit.Maui.Views.MediaElement()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Source = videoSource,
                        ShouldAutoPlay = true,
                        ShouldShowPlaybackControls = true
                    };
                    _mapImageStl.Children.Add(mediaElement);
                    // Returning here means no MapControl is created for videos.
                    return;
                }
                // Photos are shown in a MapControl with point, selected and star marker images,
                // and _mapControl keeps a reference to the last one built.
                _mapControl = new MapControl()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    ImagePointSource = "map_filter.png",
                    ImageSelectedSource = "map_point.png",
                    ImageStarSource = "map_star.png"
                };
                _mapControl.ImageSource = imageSource;
                _mapImageStl.Children.Add(_mapControl);
            }
        }

        /// <summary>
        /// Returns the full-height root to place on the page, together with the card's inner stack,
        /// which callers use to add views above or below the text.
        /// </summary>
        protected Tuple<AbsoluteLayout, StackLayout> StatusScreen(string title, string description, string img)
        {
            var titleLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = _primaryColor,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = title,
                FontAttributes = FontAttributes.Bold,
                FontSize = 16
            };
            var descriptionLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = description,
            };
            var frameRegistration = new Frame
            {
                BackgroundColor = Colors.White,
                HasShadow = false,
                CornerRadius = 10,
                Padding = 30,
                Margin = new Thickness(20, 0, 20, 0),
                Content = new StackLayout
                {
                    Spacing = 25,
                    Children =
                    {
                        titleLabel,
                        new BoxView {
                            HorizontalOptions = LayoutOptions.Center,
                            WidthRequest = 30,
                            HeightRequest = 3,
                            Color = _primaryColor },
                        descriptionLabel,
                    }
                }
            };

            // Proportional position 0.5,0.5 with auto size centers the card both horizontally and
            // vertically.
            AbsoluteLayout.SetLayoutFlags(frameRegistration, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(frameRegistration, new Rect(.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            var image = new Image
            {
                Source = img,
                Aspect = Aspect.Fill
            };
            // The image spans the full width from the top-left corner at its natural height,
            // stretched by Aspect.Fill.
            AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            AbsoluteLayout.SetLayoutBounds(image, new Rect(0, 0, 1, AbsoluteLayout.AutoSize));

            // The image is added before the card, so the card draws over it. Clipping and a height
            // of the screen minus 30 keep the image inside the body.
            var content = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    image,
                    frameRegistration
                },
                IsClippedToBounds = true,
                HeightRequest = App.ScreenHeight - 30
            };
            // The cast cannot fail, since the card's Content was created above as a StackLayout.
            return Tuple.Create(content, (frameRegistration.Content as StackLayout));
        }
    }
}
