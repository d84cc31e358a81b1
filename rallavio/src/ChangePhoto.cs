/*
 * Builds a page that shows the session user's current profile picture beside three tappable rows:
 * take a photo with the camera, pick one from the library, or open a LinkedIn login page. The
 * camera and library paths read the chosen file, resize it through the media service and upload
 * the bytes; the isUploaded flag set by that upload decides whether the tap handler marks the
 * profile screen for refresh and pops this page. While a picture action runs, a shared activity
 * indicator sits in the bottom selection layout and is removed by clearing that layout afterwards.
 * Errors are shown in alert dialogs, either inside the picture methods or in the tap handlers.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using rallavio.Converters;
using rallavio.IClasses;
using rallavio.Util;
using System.Net;
using System.Runtime.ExceptionServices;

namespace rallavio
{
    public class ChangePhoto : ZALRARELContentPage
    {
        /// <summary>
        /// Built by NavigationUtil in the constructor and placed first in the parent layout, so it
        /// appears above the photo controls.
        /// </summary>
        private Layout navigationLayout;

        private StackLayout imageControlLayout;

        /// <summary>
        /// Holds only the activity indicator while a picture action runs; the handlers empty it
        /// with Children.Clear once the action ends without an upload.
        /// </summary>
        private StackLayout imageSelectionLayout;

        /// <summary>
        /// Created at the end of the constructor and used only to resize picked or captured images
        /// before upload.
        /// </summary>
        private IMediaService mediaService;

        private String status;

        /// <summary>
        /// The setter clamps zero or negative values to 1, so setting -5 stores 1; the backing
        /// field starts at 5000000.
        /// </summary>
        public int DelayMilliseconds
        {
            get { return delayMilliseconds; }
            set { delayMilliseconds = value > 0 ? value : 1; }
        }
        int delayMilliseconds = 5000000;

        /// <summary>
        /// Seven containers with fixed roles: 0 holds the title button, 1 is a horizontal row
        /// holding 2 (the profile image) and 3, and 3 stacks 4, 5 and 6, one option row each.
        /// </summary>
        private StackLayout[] imageChangeLayout = new StackLayout[7];

        private Image profileImage;

        /// <summary>
        /// Set from the result of UploadImageOnServer and read by the tap handlers right after the
        /// picture method returns.
        /// </summary>
        public bool isUploaded = false;

        public ParentStackLayout parentLayout;

        /// <summary>
        /// The user becomes the BindingContext, so the profile image source and the LinkedIn row's
        /// visibility both follow its Image_url.
        /// </summary>
        public ChangePhoto(SessionUser user)
        {
            // The page shows navigationLayout at its top instead of the platform navigation bar.
            NavigationPage.SetHasNavigationBar(this, false);

            navigationLayout = new NavigationUtil().Navigate();

            BindingContext = user;

            // One indicator is created here and reused by both picture handlers; TranslationY 70
            // shifts it down inside the selection layout.
            Microsoft.Maui.Controls.ActivityIndicator indicator = new Microsoft.Maui.Controls.ActivityIndicator();
            ViewUtil.ShowIndicator(indicator);
            indicator.TranslationY = 70;
            indicator.Color = Configuration.PRIMARY_APP_COLOR;

            parentLayout = new ParentStackLayout()
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0)
            };

            imageControlLayout = new StackLayout() { Spacing = 20 };
            imageSelectionLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 20),
            };

            profileImage = new Image()
            {
                HeightRequest = AppUtil.USER_ICON_SIZE,
                WidthRequest = AppUtil.USER_ICON_SIZE,
                VerticalOptions=LayoutOptions.Center,
                HorizontalOptions=LayoutOptions.Start
            };
            this.profileImage.SetBinding(
                Image.SourceProperty,
                "Image_url"
                );


            imageChangeLayout[0] = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            imageChangeLayout[1] = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 130,
                Orientation= StackOrientation.Horizontal
            };
            imageChangeLayout[2] = new StackLayout()
            {
                HeightRequest = 130,
                Padding = new Thickness(5,0,0,0),
            };
            imageChangeLayout[3] = new StackLayout()
            {
                Spacing = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            imageChangeLayout[4] = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 5,
            };
            imageChangeLayout[5] = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 5,
            };
            imageChangeLayout[6] = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 5,
            };
            // Title bar built by ViewUtil, with a minimum height of 40 and end alignment.
            var but = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.changePhoto.title"), true, false, null, Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);
            but.MinimumHeightRequest = 40;
            but.VerticalOptions = LayoutOptions.End;


            imageChangeLayout[0].Children.Add(but);

            // Two borders frame the option rows: the top one goes above the take-photo row, the
            // bottom one below the LinkedIn row.
            var topBorderLine = LabelUtil.createBorder(Configuration.PRIMARY_APP_COLOR);
            topBorderLine.HeightRequest = AppUtil.borderHeight;
            var bottomBorderLine = LabelUtil.createBorder(Configuration.PRIMARY_APP_COLOR);
            bottomBorderLine.HeightRequest = AppUtil.borderHeight;

            var takePhotoLayout = GetImageControlayout(MessageUtil.getValue("label.take.Photo"), false);

            takePhotoLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The captured exceptions are reset before each attempt, so ProcessException
                    // only sees errors from this tap.
                    imageSelectionLayout.Children.Add(indicator);
                    CapturedNormalException = null;
                    CapturedWebException = null;
                    try
                    {
                        await TakePicture();
                        // On a successful upload the profile screen is marked for refresh and this
                        // page is popped; the return skips ProcessException and the indicator
                        // cleanup.
                        if (isUploaded)
                        {
                            MarkToBeRefreshed<ProfileScreen>();
                            await App.PopAsync();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A WebException is kept apart from other exceptions;
                        // ExceptionDispatchInfo.Capture keeps the original stack trace for a later
                        // rethrow.
                        if (ex is WebException)
                        {
                            CapturedWebException = ExceptionDispatchInfo.Capture(ex);
                        }
                        else
                        {
                            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                        }
                    }
                    // Reached both after a failure and when no upload happened, for example when
                    // the camera was cancelled.
                    await ProcessException();
                    imageSelectionLayout.Children.Clear();
                }),
            });

            var chooseFromLibraryLayout = GetImageControlayout(MessageUtil.getValue("label.choose.Photo"), true);
            chooseFromLibraryLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // Unlike the camera path, errors here are shown directly: a network alert for
                    // WebException and a generic alert for anything else.
                    imageSelectionLayout.Children.Add(indicator);
                    try
                    {
                        await SelectPicture();
                        if (isUploaded)
                        {
                            MarkToBeRefreshed<ProfileScreen>();
                            await App.PopAsync();
                            return;
                        }
                    }
                    catch (System.Net.WebException)
                    {
                        await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.networkerror"), MessageUtil.getValue("label.ok"));
                    }
                    catch (Exception)
                    {
                        await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));
                    }
                    imageSelectionLayout.Children.Clear();
                }),
            });

            // The label is chosen once, at construction time: any LinkedIn value other than true
            // gives the connect text.
            var linkedInLayout = GetImageControlayout(MessageUtil.getValue(user.LinkedIn == true ? "label.linkedin-update" : "label.linkedin-connect"), true);
            linkedInLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // Each tap pushes a fresh LinkedinLoginPage.
                    await Navigation.PushAsync(new LinkedinLoginPage());
                })
            });
            // The row is visible only when Image_url is null, empty or ends with no_avatar.png;
            // for example a URL ending in no_avatar.png shows it, and one ending in me.jpg hides
            // it.
            linkedInLayout.SetBinding(
                IsVisibleProperty,
                "Image_url",
                BindingMode.Default,
                new TypeValueConverter<string, bool>(X =>
                {
                    return string.IsNullOrEmpty(X) || X.EndsWith("no_avatar.png");
                }
                ));
            // Assembly order matters for layout: the option rows go into column 3, which sits to
            // the right of the image container 2 inside row 1.
            imageChangeLayout[4].Children.Add(topBorderLine);
            imageChangeLayout[4].Children.Add(takePhotoLayout);
            imageChangeLayout[5].Children.Add(chooseFromLibraryLayout);
            imageChangeLayout[6].Children.Add(linkedInLayout);
            imageChangeLayout[6].Children.Add(bottomBorderLine);

            imageChangeLayout[2].Children.Add(profileImage);
            imageChangeLayout[3].Children.Add(imageChangeLayout[4]);
            imageChangeLayout[3].Children.Add(imageChangeLayout[5]);
            imageChangeLayout[3].Children.Add(imageChangeLayout[6]);
            imageChangeLayout[1].Children.Add(imageChangeLayout[2]);
            imageChangeLayout[1].Children.Add(imageChangeLayout[3]);

            imageControlLayout.Children.Add(imageChangeLayout[0]);
            imageControlLayout.Children.Add(imageChangeLayout[1]);

            // Top-to-bottom order: navigation, then the title and picture rows, then the indicator
            // area.
            parentLayout.Children.Add(navigationLayout);
            parentLayout.Children.Add(imageControlLayout);
            parentLayout.Children.Add(imageSelectionLayout);
            Content = parentLayout;

            mediaService = new MediaService();
        }

        /// <summary>
        /// Returns a 30-high horizontal row with a bold label that expands to the left and a
        /// 28-by-28 box on the right holding the next.png arrow.
        /// </summary>
        public StackLayout GetImageControlayout(String labelName, Boolean check = false)
        {
            var StackLayout21 = new StackLayout()
            {
                HeightRequest = 30,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            var Label = new Label()
            {
                HeightRequest = 26,
                Text = labelName,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = AppUtil.HEADER_FONT_SIZE,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromRgb(69, 68, 68),
                TranslationX = 5,
                TranslationY = 0
            };
            // Adds 2 to the initial 0, so the text sits 2 units lower.
            Label.TranslationY = Label.TranslationY + 2;

            var StackLayout11 = new StackLayout()
            {
                HeightRequest = 30,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { Label }
            };


            var StackLayout12 = new StackLayout()
            {
                HeightRequest = 28,
                WidthRequest = 28,
                HorizontalOptions = LayoutOptions.End,
                Children =
                {
                    new Image()
                    {
                        // The arrow is 13 wide and 20 high and is shifted 5 down to line up with
                        // the label.
                        HeightRequest = 20,
                        WidthRequest = 13,
                        Source = ImageSource.FromFile("next.png"),
                        TranslationY = 5,
                        TranslationX = 0,
                    },
                }
            };

            StackLayout21.Children.Add(StackLayout11);
            StackLayout21.Children.Add(StackLayout12);

            return StackLayout21;
        }

        /// <summary>
        /// A cancelled pick returns before any upload and leaves isUploaded unchanged. Exceptions
        /// raised inside the try are reported here and not rethrown, so the handler continues to
        /// its isUploaded check.
        /// </summary>
        private async Task SelectPicture()
        {
            try
            {

                var photo = await MediaPicker.PickPhotoAsync();
                if (photo == null)
                {
                    return;
                }
                // The file is resized with IMAGE_RESIZE_MAX passed as both width and height
                // limits, and the returned bytes are wrapped in a MemoryStream for the upload; the
                // file stream is disposed after the upload finishes.
                var fileStream = File.OpenRead(photo.FullPath);
                isUploaded = await UploadImage.UploadImageOnServer(new MemoryStream(mediaService.ResizeImage(fileStream, AppUtil.IMAGE_RESIZE_MAX, AppUtil.IMAGE_RESIZE_MAX)));
                fileStream.Dispose();
            }
            catch (FeatureNotSupportedException)
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), "Storage access not supported on this device", "Ok");
            }
            catch (PermissionException)
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("no.storage.access"), "Ok");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
            // Cleared on every path except the early return for a cancelled pick.
            UserProfile.path = "";
        }

        /// <summary>
        /// isUploaded is reset first, so a cancelled or failed capture leaves it false and the
        /// handler goes on to ProcessException and the indicator cleanup.
        /// </summary>
        private async Task TakePicture()
        {
            isUploaded = false;
            try
            {
                var photo = await MediaPicker.CapturePhotoAsync();
                if (photo == null)
                {
                    return;
                }
                var fileStream = File.OpenRead(photo.FullPath);
                isUploaded = await UploadImage.UploadImageOnServer(new MemoryStream(mediaService.ResizeImage(fileStream, AppUtil.IMAGE_RESIZE_MAX, AppUtil.IMAGE_RESIZE_MAX)));
                fileStream.Dispose();
            }
            catch (FeatureNotSupportedException)
            {
                // Feature and permission problems get specific alerts; any other exception shows
                // its own message in a generic dialog.
                await DisplayAlert(MessageUtil.getValue("label.error"), "Camera not supported on this device", "Ok");
            }
            catch (PermissionException)
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("no.camera.access"), "Ok");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
            return;
        }
    }
}
