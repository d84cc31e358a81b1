/*
 * Provides the shared screen for writing a question or answer: a text editor with a character
 * counter, buttons that pick, capture or remove photos and videos, a scrolling thumbnail gallery
 * of attachments, and a send button. The constructor builds the whole layout, and subclasses set
 * IsPhotoUpload and IsVideoUpload to decide which media buttons appear. Each picked or captured
 * file becomes a MediaFile in Addpath with a thumbnail tile in the gallery. UploadFiles later
 * sends each file that has no uid and records the new id on the file and in GuidResults. Post and
 * Delete only return a completed task here, and keyboard events resize the editor so it stays
 * above the keyboard.
 */
using System;
using System.Collections.Generic;
using rallavio.camera.services;
using rallavio.Util;
using System.Threading.Tasks;
using System.IO;
using FFImageLoading.Maui;
using rallavio.IClasses;
using Microsoft.Maui.Graphics;
using rallavio.Services;
using System.Linq;
using System.Globalization;
using System.Net;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using SkiaSharp;

namespace rallavio.Views
{
    /// <summary>
    /// Base page for the question and answer editing screens. The delete prompt text depends on
    /// whether the runtime type is exactly AddOrEditQuestionScreen.
    /// </summary>
    public class BaseQuestionScreen : ZALRARELContentPage
    {
        /// <summary>
        /// Supplies the colours, localized strings, event id, photo size limit and download
        /// permissions used throughout the page.
        /// </summary>
        protected Event zalrarelEvent;

        protected Layout _navigationLayout;
        /// <summary>
        /// Spinner shown only while UploadFiles runs.
        /// </summary>
        protected ActivityIndicator _indicator;
        protected Editor _TxtBox;

        /// <summary>
        /// The order of children in this stack matters, because HeightItemsAboveTextBox sums the
        /// children placed before _textBoxLayout.
        /// </summary>
        protected ParentStackLayout _contentStack;
        protected StackLayout _textBoxLayout;

        /// <summary>
        /// Holds one tile per attachment, appended by DrawThumbView in the order files are drawn.
        /// </summary>
        private readonly StackLayout stkimggallery;
        /// <summary>
        /// Wraps the gallery with a grey separator line and a scroll view, and is shown or hidden
        /// together with the gallery.
        /// </summary>
        private readonly StackLayout stl2;
        private readonly Frame _paperClip;
        private readonly Frame _camera;
        private readonly Frame _video;
        /// <summary>
        /// Created hidden, so a subclass must make it visible for the delete action to be
        /// reachable.
        /// </summary>
        protected readonly Frame _questionDelete;

        protected IMediaService mediaService;

        /// <summary>
        /// Last attachment opened in the full view, kept as a fallback match when the full view
        /// reports a deletion by an address that no Path in Addpath matches.
        /// </summary>
        protected MediaFile _currentSelected;
        /// <summary>
        /// Every attachment currently shown, uploaded or not; a null uid marks a file that
        /// UploadFiles has not sent yet.
        /// </summary>
        protected List<MediaFile> Addpath = new List<MediaFile>();
        /// <summary>
        /// Ids of uploaded attachments, added by UploadFiles and removed by
        /// DeleteAttachmentFromGallary.
        /// </summary>
        protected List<string> GuidResults = new List<string>();
        protected bool isDeleting = false;
        private bool capturePhoto;
        private bool captureVideo;
        /// <summary>
        /// Limit used only for the counter text and colour in the editor's TextChanged handler.
        /// </summary>
        private readonly int restrictCount = 2000;
        protected readonly EvnezaService _app;

        public BaseQuestionScreen(Event ev, string title)
        {
            zalrarelEvent = ev;
            mediaService = new MediaService();
            // Video capture availability reuses the single photo capture flag that MediaPicker
            // exposes.
            capturePhoto = MediaPicker.IsCaptureSupported;
            captureVideo = capturePhoto;

            _app = AppSessionUtil.getEvnezaService();

            NavigationPage.SetHasNavigationBar(this, false);
            // The built-in navigation bar is hidden because NavigationUtil supplies the header
            // layout in the event colour.
            _navigationLayout = new NavigationUtil().Navigate(true, ev.PrimaryColor, title);

            _indicator = new ActivityIndicator { IsRunning = false, IsVisible = false, HeightRequest = 30 };
            _TxtBox = new CustomEditor
            {
                Keyboard = Keyboard.Default,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
                StyleId = ButtonUtil.TYPE_QUESTION,
                FontSize = AppUtil.FontSize14
            };

            // Starts hidden and reads "0 / 2000", since the editor is empty when the page is
            // built.
            var charCounter = new Label()
            {
                Text = $"{_TxtBox?.Text?.Length ?? 0} / {restrictCount}",
                FontSize = 14,
                TextColor = Colors.Gray,
                Margin = new Thickness(0, 0, 15, 0),
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.End,
                IsVisible = false
            };

            _TxtBox.TextChanged += (sender, e) =>
            {
                int textLength = _TxtBox.Text.Length;
                string toDisplay = $"{textLength} / {restrictCount}";

                // Actualitzar el comptador de caràcters
                charCounter.Text = toDisplay;
                // The counter appears only above 90% of the limit: 1801 / 2000 = 0.9005 shows it,
                // while 1800 / 2000 = 0.9 keeps it hidden.
                charCounter.IsVisible = ((double)textLength * 1.0 / ((double)restrictCount * 1.0) > 0.9);

                // Canviar el color del text si supera el límit
                if (textLength > restrictCount)
                {
                    // Red appears only past the limit, so 2001 characters turn red while exactly
                    // 2000 keeps the warning colour.
                    charCounter.TextColor = Colors.Red;
                }
                else
                {
                    charCounter.TextColor = Color.FromArgb("#FFA500");
                }
            };

            // The gallery stays hidden until DrawThumbView adds the first tile.
            stkimggallery = new StackLayout
            {
                Spacing = 5,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 160,
                IsVisible = false
            };

            stl2 = new StackLayout
            {
                Spacing = 1,
                Children =
                {
                    new BoxView
                    {
                        Color = Colors.Gray,
                        HeightRequest = 1
                    },
                    new ScrollView
                    {
                        Margin = 15,
                        Content = stkimggallery
                    }
                },
                IsVisible = false
            };

            // The send button is debounced. Whitespace-only text is rejected with an alert;
            // otherwise the editor is unfocused and Post(true) runs.
            var roundSend = CreateButton("\uF1D8", zalrarelEvent.PrimaryColor, Colors.White);
            roundSend.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // check if _TxtBox is empty
                    if (string.IsNullOrWhiteSpace(_TxtBox.Text))
                    {
                        await DisplayAlert(zalrarelEvent.GetLocalizedString("label.input-error"), zalrarelEvent.GetLocalizedString("msg.enter.value"), zalrarelEvent.GetLocalizedString("label.ok"));
                        return;
                    }

                    // Unfocusing before the post lets the keyboard close while Post runs.
                    _TxtBox.Unfocus();
                    await Post(true);
                })
            });

            _questionDelete = CreateButton("\uF014", Colors.White, Colors.Red);
            _questionDelete.IsVisible = false;
            _questionDelete.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The exact type check means a class derived from AddOrEditQuestionScreen
                    // would get the answer wording.
                    string txt = GetType() == typeof(AddOrEditQuestionScreen) ? zalrarelEvent.GetLocalizedString("delete.quest") : zalrarelEvent.GetLocalizedString("delete.answer");
                    // The OK label is passed as the destructive button, and Delete runs only when
                    // that exact label comes back; cancel or dismissal returns something else.
                    string result = await DisplayActionSheet(txt, zalrarelEvent.GetLocalizedString("label.cancel"), zalrarelEvent.GetLocalizedString("label.ok"), Array.Empty<string>());
                    if (result == zalrarelEvent.GetLocalizedString("label.ok"))
                    {
                        await Delete();
                    }
                })
            });

            // Its visibility is managed by the IsPhotoUpload and IsVideoUpload setters.
            _paperClip = CreateButton("\uF0C6", Colors.White, zalrarelEvent.PrimaryColor);

            _paperClip.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // When both flags are true, SelectPictureOrVideo asks the user which kind of
                    // file to pick.
                    await SelectPictureOrVideo(IsPhotoUpload, IsVideoUpload);
                })
            });

            _camera = CreateButton("\uF030", Colors.White, zalrarelEvent.PrimaryColor);
            _camera.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The camera button only captures photos, and the video button below only
                    // records video.
                    await TakePictureOrVideo(IsPhotoUpload, false);
                })
            });

            _video = CreateButton("\uF03D", Colors.White, zalrarelEvent.PrimaryColor);
            _video.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await TakePictureOrVideo(false, IsVideoUpload);
                })
            });

            // The expanding BoxView pushes the delete and send buttons to the far end of the row.
            StackLayout buttonsStackLayout = new StackLayout
            {
                Spacing = 10,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Children =
                    {
                        _paperClip,
                        _camera,
                        _video,
                        new BoxView{HorizontalOptions = LayoutOptions.FillAndExpand},
                        _questionDelete,
                        roundSend
                    }
            };

            // Uses a uniform padding of 15 until the first thumbnail changes the bottom padding to
            // 5.
            _textBoxLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Padding = 15,
                Children = {
                    new Frame {
                        HasShadow = false,
                        Padding = 3,
                        CornerRadius = 10,
                        BackgroundColor = Colors.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = _TxtBox
                    },
                    buttonsStackLayout
                }
            };

            _contentStack = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _navigationLayout, charCounter, _textBoxLayout, _indicator, stl2 }
            };

            // KeyboardShowing later reads this content's height and sets its bottom padding.
            Content = _contentStack;
        }

        /// <summary>
        /// Shows the camera button only when photo uploads are allowed and capture is supported,
        /// and shows the paperclip when either kind of upload is allowed. All three media buttons
        /// start visible until a setter runs.
        /// </summary>
        public bool IsPhotoUpload
        {
            get { return _IsPhotoUpload; }
            protected set
            {
                _IsPhotoUpload = value;
                _camera.IsVisible = _IsPhotoUpload && capturePhoto;
                _paperClip.IsVisible = _IsPhotoUpload || _IsVideoUpload;
            }
        }

        /// <summary>
        /// Mirrors IsPhotoUpload for video; both setters recompute the paperclip from the two
        /// backing fields.
        /// </summary>
        public bool IsVideoUpload
        {
            get { return _IsVideoUpload; }
            protected set
            {
                _IsVideoUpload = value;
                _video.IsVisible = _IsVideoUpload && captureVideo;
                _paperClip.IsVisible = _IsPhotoUpload || _IsVideoUpload;
            }
        }

        private bool _IsPhotoUpload;
        private bool _IsVideoUpload;

        /// <summary>
        /// Builds a 40x40 frame whose corner radius of 20 makes it round, holding a single Font
        /// Awesome glyph at a fixed size of 26 with auto scaling off. Being static, it also builds
        /// the delete buttons under the thumbnails.
        /// </summary>
        public static Frame CreateButton(string icon, Color background, Color iconColor)
        {
            var frame = new Frame()
            {
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = background,
                WidthRequest = 40,
                HeightRequest = 40,
                CornerRadius = 20,
                IsClippedToBounds = true,
                HasShadow = false,
                Padding = 1,
                Content = new Label()
                {
                    TextColor = iconColor,
                    Text = icon,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 26,
                    FontFamily = Fonts.FontAwesome,
                    FontAutoScalingEnabled = false
                }
            };

            return frame;
        }

        /// <summary>
        /// When both flags are true, an action sheet picks the kind of media and a cancel returns
        /// without changes. A video flag then opens the video picker, and any other combination,
        /// including both false, opens the photo picker. Each resulting file joins Addpath without
        /// a uid and gets a tile.
        /// </summary>
        protected async Task SelectPictureOrVideo(bool photo, bool video)
        {
            UserProfile.path = "";
            try
            {
                MediaFile mediaFile = null;
                if (photo && video)
                {
                    TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;
                    string photoLabel = textInfo.ToTitleCase(zalrarelEvent.GetLocalizedString("label.photo-type"));
                    string videoLabel = textInfo.ToTitleCase(zalrarelEvent.GetLocalizedString("label.video-type"));

                    string cancelLabel = zalrarelEvent.GetLocalizedString("label.cancel");
                    var result = await DisplayActionSheet("", cancelLabel, null, new[] { photoLabel, videoLabel });

                    // A null result comes back when the sheet is dismissed without choosing.
                    if (result == null || result == cancelLabel)
                    {
                        // user cancel
                        return;
                    }
                    video = result == videoLabel;
                    photo = result == photoLabel;
                }

                if (video)
                {
                    FileResult fileResult = await MediaPicker.PickVideoAsync();
                    if (fileResult == null) return;
                    mediaFile = await MediaFileFromResult(fileResult, MimeType.Video);
                }
                else
                {
                    FileResult fileResult = await MediaPicker.PickPhotoAsync();
                    if (fileResult == null) return;
                    mediaFile = await MediaFileFromResult(fileResult, MimeType.Photo);
                }
                // A null here means MediaFileFromResult rejected an oversized photo and has
                // already shown its alert.
                if (mediaFile == null) return;

                Addpath.Add(mediaFile);
                DrawThumbView(mediaFile);
            }
            catch (FeatureNotSupportedException)
            {
            }
            catch (PermissionException)
            {
                // Unsupported pickers are ignored silently above, while permission failures show
                // the storage access message.
                await DisplayAlert(
                    MessageUtil.getValue("label.error"),
                    MessageUtil.getValue("no.storage.access"),
                    "Ok");
            }
            catch (Exception e)
            {
                // Any other failure is logged with the page type name and shown to the user with
                // its raw message.
                var properties = new Dictionary<string, string> { { "where", GetType().Name } };
                App.ErrorTracker.LogException(e, true, properties);
                await DisplayAlert(
                    "Error",
                    e.Message,
                    "OK");
            }
        }

        /// <summary>
        /// The photo flag wins when both flags are true; with neither set, this falls back to
        /// picking a photo from the library.
        /// </summary>
        protected async Task TakePictureOrVideo(bool photo, bool video)
        {
            UserProfile.path = "";
            try
            {
                MediaFile mediaFile;
                if (photo)
                {
                    FileResult fileResult = await MediaPicker.CapturePhotoAsync();
                    if (fileResult == null) return;
                    mediaFile = await MediaFileFromResult(fileResult, MimeType.Photo);
                }
                else if (video)
                {
                    FileResult fileResult = await MediaPicker.CaptureVideoAsync();
                    if (fileResult == null) return;
                    mediaFile = await MediaFileFromResult(fileResult, MimeType.Video);
                }
                else
                {
                    FileResult fileResult = await MediaPicker.PickPhotoAsync();
                    if (fileResult == null) return;
                    mediaFile = await MediaFileFromResult(fileResult, MimeType.Photo);
                }
                if (mediaFile == null) return;

                Addpath.Add(mediaFile);
                DrawThumbView(mediaFile);
            }
            catch (FeatureNotSupportedException)
            {
                // Unlike SelectPictureOrVideo, a missing capture feature here is reported to the
                // user, using fixed English text.
                await DisplayAlert(MessageUtil.getValue("label.error"),
                    "Camera not supported on this device",
                    "Ok");
            }
            catch (PermissionException)
            {
                await DisplayAlert(
                    MessageUtil.getValue("label.error"),
                    MessageUtil.getValue("no.camera.access"),
                    "Ok");
            }
            catch (Exception e)
            {
                var properties = new Dictionary<string, string> { { "where", GetType().Name } };
                App.ErrorTracker.LogException(e, true, properties);
                await DisplayAlert(
                    "Error",
                    e.Message,
                    "OK");
            }
        }

        /// <summary>
        /// Does nothing for null. Otherwise it removes the file from both lists and rebuilds the
        /// gallery from the remaining Addpath entries. When the file had already been uploaded
        /// (non-empty uid), it calls Post() with goBack false, and it disposes the file last.
        /// </summary>
        protected void DeleteAttachmentFromGallary(MediaFile addressMediaFile)
        {
            if (addressMediaFile != null)
            {
                this.GuidResults.Remove(addressMediaFile.uid);
                this.Addpath.Remove(addressMediaFile);

                // Tiles carry no index, so the gallery is cleared and every remaining file is
                // redrawn; each DrawThumbView call sets the gallery visible again, and the next
                // lines hide it when the list is empty.
                this.stkimggallery.Children.Clear();

                for (int i = 0; i < this.Addpath.Count; i++)
                {
                    this.DrawThumbView(this.Addpath[i]);
                }

                this.stkimggallery.IsVisible = this.Addpath.Count > 0;
                this.stl2.IsVisible = this.Addpath.Count > 0;

                if (this.stl2.IsVisible)
                {
                    this._textBoxLayout.Padding = new Thickness(15, 15, 15, 5);
                }

                if (!string.IsNullOrEmpty(addressMediaFile.uid))
                {
                    this.Post();
                }

                // Disposal comes after the lists and the gallery have dropped the file, so the
                // rebuilt tiles never reference it.
                addressMediaFile.Dispose();
            }
        }

        /*
         * Uploads every attached media file that has no uid yet
         */
        protected virtual async Task<bool> UploadFiles()
        {
            // Shows the spinner and clears both exception slots, then uploads files without a uid,
            // giving each success a new GUID string as its uid and GuidResults entry. An upload
            // that returns false ends the method with false. Exceptions are captured instead of
            // thrown and passed to ProcessException(false, true). Otherwise the result is true
            // only when nothing was captured.
            _indicator.IsRunning = true;
            _indicator.IsVisible = true;

            // Clearing first keeps exceptions from an earlier call from affecting this call's
            // result.
            this.CapturedNormalException = null;
            this.CapturedWebException = null;

            // setup progress bar
            IProgressNotification progressNotification = Microsoft.Maui.Controls.DependencyService.Get<IProgressNotification>();

            // AWS Uploader
            AWSServiceS3 uploader = new AWSServiceS3();

            if (uploader == null)
            {
                return false;
            }

            try
            {
                int iAux = 0;
                // Files that already have a uid are skipped, so with three files where the second
                // upload fails, the first keeps its uid and a later call uploads only the second
                // and third.
                foreach (var mediaFile in Addpath.Where(a => a.uid == null))
                {
                    if (mediaFile == null)
                        continue;

                    iAux++;
                    var gid = Guid.NewGuid();
                    string uidAux = gid.ToString();
                    // OnFileError is handed to the uploader as its error callback.
                    if (await uploader.UploadObject(zalrarelEvent.id, mediaFile, uidAux, null, OnFileError))
                    {
                        GuidResults.Add(uidAux);
                        mediaFile.uid = uidAux;
                        // Reports a fixed progress value under the new id.
                        progressNotification?.Progress?.Update(uidAux, 0.02f);
                    }
                    else
                    {
                        // on false, stop uploading
                        return false;
                    }
                }
            }
            catch (WebException ex)
            {
                // Captured instead of rethrown, so the spinner still stops and ProcessException
                // decides what the user sees.
                CapturedWebException = ExceptionDispatchInfo.Capture(ex);
            }
            catch (Exception ex) //catch others
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }

            _indicator.IsRunning = false;
            _indicator.IsVisible = false;

            await ProcessException(false, true);

            return this.CapturedNormalException == null && this.CapturedWebException == null;
        }

        /// <summary>
        /// Wraps the FileResult in a MediaFile given a factory that opens the file at FullPath.
        /// Photos are resized to at most IMAGE_RESIZE_MAX in each dimension, and the resized bytes
        /// are kept in a MemoryStream. Videos return without resizing or a size check.
        /// </summary>
        protected async Task<MediaFile> MediaFileFromResult(FileResult fileResult, MimeType type)
        {
            // here we resize the image
            // using media service to resize images
            MediaFile mediaFile = new MediaFile(fileResult.FileName, () => { return File.OpenRead(fileResult.FullPath); });

            mediaFile.MimeType = type;
            if (type == MimeType.Photo)
            {
                byte[] bytes = mediaService.ResizeImage(mediaFile.Source, AppUtil.IMAGE_RESIZE_MAX, AppUtil.IMAGE_RESIZE_MAX);
                mediaFile.ResizeSource = new MemoryStream(bytes);

                // Size is measured in millions of bytes against the event's video_file_limit:
                // 2,500,000 bytes gives 2.5, so with a limit of 2 the alert shows and null is
                // returned.
                if (mediaFile.ResizeSource.Length / 1000000f > zalrarelEvent.video_file_limit)
                {
                    await DisplayAlert(
                        zalrarelEvent.GetLocalizedString("videoupload.bigfile.title"),
                        string.Format(zalrarelEvent.GetLocalizedString("videoupload.bigfile.msg"), zalrarelEvent.video_file_limit),
                        "OK");
                    return null;
                }
            }

            return mediaFile;
        }

        /// <summary>
        /// Builds one gallery tile: the image fills an AbsoluteLayout, a status overlay is added on
        /// top, and a delete button sits below. Tapping the image opens FullImageView. The tile is
        /// appended to the gallery, which is made visible.
        /// </summary>
        protected void DrawThumbView(MediaFile mediaFile)
        {
            ImageSource imageSource;
            // A local video that is not uploaded and has no resized source has no preview, so the
            // placeholder image stands in.
            if (mediaFile.MimeType == MimeType.Video && mediaFile.uid == null && mediaFile.ResizeSource == null)
            {
                imageSource = ImageSource.FromFile("placeholder.png");
            }
            else
            {
                imageSource = mediaFile.ImageSource;
            }

            // Images are cached for 30 days and retried once after 5000 ms, with the placeholder
            // shown while loading and on error.
            CachedImage cachedImage = new CachedImage
            {
                Source = imageSource,
                HeightRequest = 120,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "placeholder.png"
            };

            var deleteTapped = CreateButton("\uF014", Colors.White, Colors.Red);
            deleteTapped.HorizontalOptions = LayoutOptions.Center;
            deleteTapped.Margin = new Thickness(0, 8, 0, 0);
            // The command parameter ties this button to its own file, so one shared handler
            // removes the right attachment.
            deleteTapped.GestureRecognizers.Add(new TapGestureRecognizer
            {
                CommandParameter = mediaFile,
                Command = new Command(mf => this.DeleteAttachmentFromGallary(mf as MediaFile))
            });

            AbsoluteLayout absoluteLayout = new AbsoluteLayout()
            {
                HeightRequest = 120
            };

            StackLayout layout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Children =
                    {
                        absoluteLayout
                    }
            };

            // With all flags proportional, Rect(0, 0, 1, 1) makes the image fill the whole tile.
            absoluteLayout.Add(cachedImage, new Rect(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // While converting or uploading, the image is dimmed to 0.7 and a centred spinner
            // covers 60% of the tile.
            if (mediaFile.status == "converting" || mediaFile.status == "uploading")
            {
                var activityIndicator = new ActivityIndicator { IsRunning = true, IsVisible = true };

                cachedImage.Opacity = 0.7;
                absoluteLayout.Add(activityIndicator, new Rect(0.5, 0.5, 0.60, 0.60), AbsoluteLayoutFlags.All);
            }
            else if (mediaFile.status == "error" || mediaFile.status == "upload_error")
            {
                var errorLabel = new Label
                {
                    FontFamily = Fonts.FontAwesome,
                    FontSize = 40,
                    FontAutoScalingEnabled = false,
                    TextColor = Colors.Red,
                    Text = "\uF071"
                };

                var errorLabelBG = new Label
                {
                    FontFamily = Fonts.FontAwesome,
                    FontSize = 44,
                    TextColor = Colors.Black,
                    FontAutoScalingEnabled = false,
                    Text = "\uF071"
                };

                // The error overlay is layered as a small white square, then a larger black glyph,
                // then the red glyph on top. PositionProportional centres the position while sizes
                // stay in device units, and 0.54 sets the square slightly below centre.
                absoluteLayout.Add(
                    new BoxView() { Color = Colors.White },
                    new Rect(0.5, 0.54, 20, 20),
                    AbsoluteLayoutFlags.PositionProportional);

                absoluteLayout.Add(
                    errorLabelBG,
                    new Rect(0.5, 0.5, 44, 42),
                    AbsoluteLayoutFlags.PositionProportional);

                absoluteLayout.Add(
                    errorLabel,
                    new Rect(0.5, 0.5, 40, 38),
                    AbsoluteLayoutFlags.PositionProportional);
            }
            else if (mediaFile.MimeType == MimeType.Video)
            {
                Label playLabel = new Label
                {
                    FontFamily = Fonts.FontAwesome,
                    FontSize = 40,
                    FontAutoScalingEnabled = false,
                    TextColor = Colors.Black,
                    Text = "\uF144"
                };

                // The white square under the play glyph gives it a solid background over the
                // picture.
                absoluteLayout.Add(
                    new BoxView() { Color = Colors.White },
                    new Rect(0.5, 0.5, 23, 23),
                    AbsoluteLayoutFlags.PositionProportional);

                absoluteLayout.Add(
                    playLabel,
                    new Rect(0.5, 0.5, 35, 38),
                    AbsoluteLayoutFlags.PositionProportional);
            }

            // The delete button goes below the image, outside the tappable AbsoluteLayout.
            layout.Children.Add(deleteTapped);

            // static thumb that will open the real view only when tapping
            absoluteLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The full view shows MediaUrl when it is known and the local Path otherwise.
                    // Because && binds tighter than ||, downloading is allowed for a photo when
                    // photo download is enabled, or for a video when video download is enabled.
                    FullImageView page = new FullImageView(
                        mediaFile.MediaUrl != null ? mediaFile.MediaUrl : mediaFile.Path,
                        zalrarelEvent.PrimaryColor,
                        mediaFile.MimeType,
                        true,
                        mediaFile.status,
                        mediaFile.MimeType == MimeType.Photo && zalrarelEvent.questions_enable_photo_download || mediaFile.MimeType == MimeType.Video && zalrarelEvent.questions_enable_video_download);

                    // Stored before navigating so the deletion callback can fall back to the file
                    // that was opened.
                    _currentSelected = mediaFile;
                    page.imageDeleted += (object source, string address) =>
                    {
                        // The file is matched by Path first; failing that, _currentSelected is
                        // used when the address equals its Path or MediaUrl. A still-null file
                        // makes DeleteAttachmentFromGallary do nothing.
                        var file = Addpath.FirstOrDefault((a) => a.Path == address);
                        if (file == null)
                        {
                            if (_currentSelected.Path == address || _currentSelected.MediaUrl == address)
                                file = _currentSelected;
                        }
                        DeleteAttachmentFromGallary(file);

                    };

                    await Navigation.PushAsync(page);
                })
            });

            // Every draw shows the gallery and reduces the text area's bottom padding to 5.
            this.stkimggallery.IsVisible = true;
            this.stl2.IsVisible = true;
            this._textBoxLayout.Padding = new Thickness(15, 15, 15, 5);

            this.stkimggallery.Children.Add(layout);
        }

        /// <summary>
        /// The alert is posted to the main thread so it can be shown whichever thread the uploader
        /// calls back on.
        /// </summary>
        protected virtual void OnFileError(Exception ex, string key)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert("Error", ex.Message, "OK");
            });
        }

        /// <summary>
        /// Subscribes KeyboardShowing only when a keyboard service is registered, then focuses the
        /// editor.
        /// </summary>
        public override Task<bool> AfterAppearing()
        {
            IKeyboardNotificationService keyboardNotification = DependencyService.Get<IKeyboardNotificationService>();
            if (keyboardNotification != null)
            {
                keyboardNotification.KeyboardShowing += KeyboardShowing;
            }

            _TxtBox.Focus();

            return base.AfterAppearing();
        }

        /// <summary>
        /// Disposes every attachment except those whose status is "uploading", so uploads still
        /// running keep their files.
        /// </summary>
        public override Task<bool> AfterPop()
        {
            if (this.Addpath != null)
            {
                foreach (var mf in this.Addpath)
                {
                    if (mf.status != "uploading")
                        mf.Dispose();
                }
            }
            return base.AfterPop();
        }

        /// <summary>
        /// The send button calls this with goBack true, and attachment removal calls it with the
        /// default false.
        /// </summary>
        public virtual Task Post(bool goBack = false)
        {
            // need to override
            return Task.Delay(0);
        }

        public virtual Task Delete()
        {
            // need to override
            return Task.Delay(0);
        }

        /// <summary>
        /// Sums the rendered heights of the children placed before _textBoxLayout, skipping
        /// non-positive values. With a 60-unit header and a 20-unit counter, the result is 80. If
        /// _textBoxLayout is not found, IndexOf returns -1 and the result is 0.
        /// </summary>
        protected virtual double HeightItemsAboveTextBox
        {
            get
            {
                int aux = _contentStack.Children.IndexOf(_textBoxLayout);
                double res = 0;
                for (int i = 0; i < aux; i++)
                {
                    var child = _contentStack.Children[i];
                    var hAux = child.Frame.Height;

                    if (hAux != double.NaN && hAux > 0)
                    {
                        res += hAux;
                    }
                }
                return res;
            }
        }

        void KeyboardShowing(object sender, KeyboardHeightEventArgs e)
        {
            if (_TxtBox == null) return;

            // The page content supplies the total height available to the text area.
            var c = Content as StackLayout;

            if (e.Showing)
            {
                // Set the text box height to the space left after the items above it and the keyboard.
                double hAux = HeightItemsAboveTextBox;
                // With a content height of 800, 80 above, a 300 keyboard and a platform extra of
                // 30, the layout height is 800 − 410 = 390 and the editor gets 390 − 100 = 290.
                _textBoxLayout.HeightRequest = c.Height - (hAux + e.Height + PlatformHelper.OnPlatform(e.Extra, e.Extra + 40, 30));
                ((StackLayout)Content).Padding = new Thickness(0, 0, 0, e.Height);
                _textBoxLayout.VerticalOptions = LayoutOptions.Start;
                _TxtBox.HeightRequest = _textBoxLayout.HeightRequest - 50 - 50;
            }
            else
            {

                // A value of −1 drops the fixed heights so the layout and editor size themselves
                // again, and the padding reset below removes the keyboard gap.
                _textBoxLayout.HeightRequest = -1;
                _TxtBox.HeightRequest = -1;
                _textBoxLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                ((StackLayout)Content).Padding = new Thickness(0, 0, 0, 0);
            }

        }
    }
}
