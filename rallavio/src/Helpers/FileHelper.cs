/*
 * Opens and downloads files referenced by URL. OpenUrlFile routes a link by substring: image and
 * video extensions go to FullImageView, Android documents are fetched through
 * DownloadOrFindInDownloadsFile and opened with MediaService, and anything else goes to an
 * internal screen from LinkManager or to the system browser. DownloadOrFindInDownloadsFile turns
 * the callback-based DownloadFile into a task by blocking a worker thread on a ManualResetEvent
 * until either callback fires. The size and MIME helpers create a new AWSServiceS3 for each call.
 */
using rallavio.camera.services;
using rallavio.Services;
using rallavio.Views;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using System.IO;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Color = Microsoft.Maui.Graphics.Color;
using rallavio.Util;

namespace rallavio.Helpers
{
    public class FileHelper
    {
        public static long GetLengthFromFile(string filePath)
        {
           return  new AWSServiceS3()?.GetLengthFromFile(filePath) ?? 0;
        }

        public static string GetMimeFromFile(MediaFile mediaFile)
        {
            // Prefers the resized stream when one exists, so the resized data is what gets
            // inspected.
            var stream = mediaFile.ResizeSource?? mediaFile.Source;
            return new AWSServiceS3()?.GetMimeFromStream(stream);

        }

        public static string GetMimeFromFile(string filePath)
        {
            return new AWSServiceS3()?.GetMimeFromFile(filePath);
        }

        public static string GetFileNameFromUrl(string url)
        {
            var uri = new Uri(url);
            return Path.GetFileName(uri.LocalPath);
        }

        public static string[] video_types = {"mp4", "mov", "mpg", "avi", "mkv", "mpeg"};

        public static async Task OpenUrlFile(string url, Color primary)
        {
            // The lowered, trimmed copy is used only for the extension checks; the untouched url
            // is what gets shown, downloaded or navigated to.
            string path = url?.ToString().ToLower().Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Matching looks for the substring anywhere in the URL, not only at the end, so a path
            // such as /a.png/page also counts as an image.
            bool isImgVideo = path?.ToLower().IndexOf(".mp4") > -1 || 
                path?.ToLower().IndexOf(".avi") > -1 || 
                path?.ToLower().IndexOf(".jpeg") > -1 ||
                path?.ToLower().IndexOf(".gif") > -1 || 
                path?.ToLower().IndexOf(".jpg") > -1 ||
                path?.ToLower().IndexOf(".png") > -1;
            
            if (isImgVideo)
            {
                // Only .mp4 and .avi are treated as video; the other matched types open as photos.
                bool isVideo = path?.IndexOf(".mp4") > -1 ||
                 path?.IndexOf(".avi") > -1;

                FullImageView fullImage = new FullImageView(url, primary, isVideo ? MimeType.Video : MimeType.Photo);
                await App.Navigation.PushAsync(fullImage);
                return;
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Because this is substring matching, .docx and .xlsx links also take this branch.
                if ((path?.ToLower().IndexOf(".pdf") > -1 || 
                    path?.ToLower().IndexOf(".xls") > -1 ||
                    path?.ToLower().IndexOf(".doc") > -1))
                {
                    // Any failure here, including a refused storage permission, is swallowed so
                    // the link still falls through to the internal screen or browser below.
                    try
                    {
                        await AskStoragePermissions();
                        string localFile = await DownloadOrFindInDownloadsFile(url);
                        if (!string.IsNullOrEmpty(localFile) && File.Exists(localFile))
                        {
                            MediaService mediaServices = new MediaService();
                            if (mediaServices != null)
                            {
                                if (mediaServices.OpenFile(localFile))
                                {
                                    return;
                                }

                            }
                        }

                    }
                    catch(Exception)
                    {
                    }
                }
            }

            // Reached when the URL is not an image or video, is not a handled Android document, or
            // could not be opened locally.
            var screen = await LinkManager.Instance.GetInternalScreen(url);
            if (screen != null)
            {
                await App.Navigation.PushAsync(screen);
            }else
            {
                await Browser.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
            }
        }

        /// <summary>
        /// Returns a path in the download folder and reuses an existing file with the same name
        /// without contacting the server. Otherwise it waits until the download finishes, fails or
        /// reaches the 20-minute limit. It returns the path in every case, so callers must check
        /// that the file exists.
        /// </summary>
        public static async Task<string> DownloadOrFindInDownloadsFile(string url)
        {
            MediaService mediaServices = new MediaService();
            if (mediaServices == null)
            {
                return null;
            }
            string dest = mediaServices.DownloadPath(GetFileNameFromUrl(url));
            ManualResetEvent waitForFinish = new ManualResetEvent(false);
            if (File.Exists(dest))
            {
                return dest;
            }
            // Both callbacks only release the wait, and the outcome is judged later by whether the
            // file exists. If starting the download throws, DownloadFile calls the error callback
            // as well, so the wait is still released.
            DownloadFile(url?.ToString(), dest, (string path, WebHeaderCollection headers) =>
            {
                waitForFinish.Set();
            },
            (Exception exception) =>
            {
                waitForFinish.Set();
            });

            // The blocking wait runs on a pool thread so the caller's thread is not held; 1200000
            // ms is 20 minutes.
            await Task.Run(() =>
            {
                waitForFinish.WaitOne(1200000);
            });

            return dest;
        }

        /// <summary>
        /// Requests storage write access only when it is not already granted, and throws when it is
        /// still refused, which sends OpenUrlFile back to its fallback path.
        /// </summary>
        public static async Task AskStoragePermissions()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted)
            {
                Permissions.ShouldShowRationale<Permissions.StorageWrite>();
                status = await Permissions.RequestAsync<Permissions.StorageWrite>();
            }
            if (status != PermissionStatus.Granted)
            {
                throw new Exception("Permission denied!");
            }
        }

        /// <summary>
        /// Starts an asynchronous download to path behind a cancellable progress dialog and returns
        /// at once. onCompleted receives the path and the response headers, and onError receives
        /// the completion error, which may be null on cancellation.
        /// </summary>
        public static void DownloadFile(string url, string path, Action<string, WebHeaderCollection> onCompleted, Action<Exception> onError = null)
        {
            IProgressDialog dlg = null;
            try
            {
                using (var wc = new WebClient())
                {
                    // The dialog's cancel action calls CancelAsync, which ends in the completed
                    // handler with Cancelled set.
                    dlg = UserDialogs.Instance.Progress("Downloading...", wc.CancelAsync);
                    wc.DownloadFileCompleted += (sender, e) =>
                    {
                        dlg.Hide();
                        if (!e.Cancelled && e.Error == null)
                        {
                            onCompleted?.Invoke(path, wc.ResponseHeaders);
                        }
                        else
                        {
                            var msg = e.Cancelled
                                ? "Download was cancelled!"
                                : "Download failed!\n" + e.Error.Message;
                            UserDialogs.Instance.Toast(msg);
                            // A failed or cancelled download deletes the partial file so that
                            // DownloadOrFindInDownloadsFile does not later take it for a finished
                            // one.
                            File.Delete(path);
                            onError?.Invoke(e.Error);
                        }
                    };
                    wc.DownloadProgressChanged += (sender, e) =>
                    {
                        // When the server sends no length, progress is scaled against a fixed
                        // 400,000,000 bytes; for example, 100,000,000 bytes received shows 25
                        // percent.
                        if (e.TotalBytesToReceive == -1)
                            dlg.PercentComplete = (int)(((double)e.BytesReceived / 400000000) * 100);
                        else
                            dlg.PercentComplete = e.ProgressPercentage;
                    };
                    dlg.Show();
                    wc.DownloadFileAsync(new Uri(url), path);
                }
            }catch(Exception ex)
            {
                // Exceptions raised while starting the download are logged, the dialog is hidden
                // and the error callback is invoked.
                Console.WriteLine("ERROR:" + ex.Message);
                dlg?.Hide();
                onError?.Invoke(ex);
            }
        }
    }
}
