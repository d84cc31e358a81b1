/*
 * Runs file uploads in an Android service that AWSServiceS3.UploadObject starts. OnStartCommand
 * reads the file path, upload URL, content type, key and delete flag from the intent. It then runs
 * the transfer on a background task through AWSServiceS3.UploadFile, with OnFileProgress and
 * OnFileError as callbacks. Progress is mirrored into the shared progress notification, whose
 * cancel event cancels the transfer. Results are broadcast through MessagingCenter and recorded as
 * file and attachment statuses on the server.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using System.IO;
using System.Threading;
using rallavio.IClasses;
using System.Net.NetworkInformation;
using rallavio.Util;
using rallavio.Services;
using rallavio.data.service;
using Microsoft.Maui.Controls;
namespace EvneZa.Droid
{
    [Service(Enabled = true)]
    public class BackgroundIntentService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            // Returning null means you don't allow binding to this service.
            return null;
        }

        /// <summary>
        /// Returns NotSticky right away, before the upload finishes, so Android does not restart
        /// the service with this intent if the process is killed. A missing file ends the command
        /// with no callback and no status update.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var fileToUpload = intent.GetStringExtra("file_to_upload");

            Log.Debug("BackgroundIntentService", $"Start file upload: {fileToUpload}.");



            if (!File.Exists(fileToUpload))
                return StartCommandResult.NotSticky;

            var url = intent.GetStringExtra("url");
            var contentType = intent.GetStringExtra("contentType");
            var key = intent.GetStringExtra("key");
            var delete = intent.GetBooleanExtra("delete", false);

            Task.Run(async () =>
            {
                var tokenSource = new CancellationTokenSource();

                IProgressNotification pn = DependencyService.Get<IProgressNotification>();
                if (pn != null)
                {
                    pn.Title = "Uploading";
                    pn.Text = "Uploading File";
                    // The notification's cancel event fires this handler, and UploadFile checks
                    // the token before each chunk.
                    pn.OnCancel += (sender, e) => tokenSource?.Cancel();
                }
                Log.Debug("BackgroundIntentService", $"File to upload: {fileToUpload}.");

                try
                {
                    // The whole file is read into a MemoryStream, which gives UploadFile the
                    // Length and Position it needs for the content length and the progress values.
                    var res = await AWSServiceS3.UploadFile(new MemoryStream(File.ReadAllBytes(fileToUpload)),
                    url, contentType, key, tokenSource.Token, OnFileProgress, OnFileError);

                    if (res)
                    {
                        MessagingCenter.Send<string>(key, "FileUploadSuccess");
                        // The server-side status update is queued rather than awaited, so this
                        // task does not wait for it.
                        RestQueueService.Instance.AddTask2Queue(async () =>
                        {
                            var service = AppSessionUtil.getEvnezaService();
                            await service.UpdateStatusEventFile(key, "ready");
                        });

                        Task.Run(async () =>
                        {
                            // Attachments whose content type contains "video" are marked
                            // "converting" and all others "ready"; a null content type counts as
                            // not video.
                            await EventQuestionService.Instance.UpdateAttachmentStatus(key, contentType?.Contains("video") ?? false ? "converting" : "ready");
                        });
                    }

                }
                finally
                {
                    // Runs after success, after failure and after an exception from reading the
                    // file, so a file passed with delete set is removed in every case.
                    if (delete)
                    {
                        File.Delete(fileToUpload);
                    }
                }

                // Closes this key's entry in the notification whether or not the upload succeeded.
                if (pn != null)
                {
                    pn.Progress?.Update(key, 1);
                    pn.Progress?.Remove(key);
                }

                Log.Debug("BackgroundIntentService", $"Finished file upload: {fileToUpload}.");
            });

            return StartCommandResult.NotSticky;
        }
        /// <summary>
        /// Called after each chunk from UploadFile; the progress is sent as a string inside a (key,
        /// progress) tuple on the "FileUploadStatus" message.
        /// </summary>
        protected void OnFileProgress(float progress, string key)
        {
            IProgressNotification notification = DependencyService.Get<IProgressNotification>();
            if (notification != null)
            {
                notification.Progress?.Update(key, progress);
            }
            var str = progress.ToString();
            MessagingCenter.Send<Tuple<string, string>>(Tuple.Create<string, string>(key, str), "FileUploadStatus");

        }

        /// <summary>
        /// A cancellation quietly fills the entry to 1. Any other error changes the notification
        /// text and sets the entry to 0, and "FileUploadFailed" is sent only when a notification
        /// service is registered. In both cases the file and the attachment are marked
        /// "upload_error".
        /// </summary>
        protected void OnFileError(Exception ex, string key)
        {

            string status = "upload_error";


            IProgressNotification notification = DependencyService.Get<IProgressNotification>();
            if (ex is OperationCanceledException)
            {
                if (notification != null) notification.Progress?.Update(key, 1);
            }
            else
            {
                if (notification != null)
                {
                    notification.Title = "Uploading error";
                    notification.Text = "Something went wrong!";
                    notification.Progress?.Update(key, 0);
                    Log.Debug("BackgroundIntentService", $"Uploading error");
                    MessagingCenter.Send<string>(key, "FileUploadFailed");
                }
            }
            notification?.Progress?.Remove(key);

            RestQueueService.Instance.AddTask2Queue(async () =>
            {
                var service = AppSessionUtil.getEvnezaService();
                await service.UpdateStatusEventFile(key, status);
            });

            Task.Run(async () =>
            {
                await EventQuestionService.Instance.UpdateAttachmentStatus(key, status);
            });
        }
    }


}
