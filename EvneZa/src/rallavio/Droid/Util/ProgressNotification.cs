/*
 * Shows an ongoing upload notification under id 1000 with a Cancel action. The constructor picks a
 * builder by API level and links Progress.OnProgressUpdate to UpdateNotification, so every
 * progress report may re-post the notification. The Cancel action broadcasts to
 * CancelUploadReceiver, which calls Cancel on the shared DependencyService instance, raising
 * OnCancel and removing the notification.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using rallavio.Droid.Util;
using rallavio.IClasses;
using rallavio.Util;
using Resource = _Microsoft.Android.Resource.Designer.Resource;

namespace rallavio.Droid.Util
{
    using Notification = Android.App.Notification;
    public class ProgressNotification : IProgressNotification
    {
        /// <summary>
        /// Only one builder is created, by API level; UpdateNotification repeats the same check, so
        /// it always uses the non-null one.
        /// </summary>
        NotificationCompat.Builder _builder;
        Notification.Builder _builderO;
        /// <summary>
        /// The -1 sentinel makes the first update always post.
        /// </summary>
        float oldProgress = -1.0f;

        public ProgressNotification()
        {
            Progress = new ProgressDictonary()
            {
                OnProgressUpdate = UpdateNotification
            };

            // The builders and pending intent use whichever activity is current at construction.
            Activity activityContext = Platform.CurrentActivity;

            Title = "Uploading";
            Text = "Files";
            Intent cancelIntent = new Intent(activityContext, typeof(CancelUploadReceiver));
            // Request code 0 with an explicit receiver; recent Android requires a mutability flag,
            // here Immutable.
            var pending = PendingIntent.GetBroadcast(activityContext, 0, cancelIntent, PendingIntentFlags.Immutable);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                Notification.Action action = new Notification.Action.Builder(Resource.Drawable.ic_cancel, new Java.Lang.String ("Cancel"), pending).Build();

                // This channel id must match the silent channel that
                // SELTELIO.CreateNotificationChannel creates.
                _builderO = new Notification.Builder(activityContext, "local_notification")
                    .SetContentTitle(Title)
                    .SetOngoing(true)
                    .SetSound(null, null)
                    .SetVibrate(new long[] { 0L })
                    .SetContentText(Text)
                    .SetSmallIcon(Resource.Drawable.Icon)
                    .AddAction(action);
            }
            else
            {

                _builder = new NotificationCompat.Builder(activityContext)
                    .SetContentTitle(Title)
                    .SetContentText(Text)
                    .SetSound(null)
                    .SetOngoing(true)
                    .SetVibrate(new long[] { 0L })
                    .SetSmallIcon(Resource.Drawable.Icon)
                    .AddAction(Resource.Drawable.ic_cancel, "Cancel", pending);
            }
        }

        public ProgressDictonary Progress { get; set; }

        public string Title { get; set; }
        public string Text { get; set; }

        public event EventHandler OnCancel;

        /// <summary>
        /// Subscribers are told first, then notification 1000 is removed.
        /// </summary>
        public void Cancel()
        {
            OnCancel?.Invoke(this, EventArgs.Empty);
            NotificationManager notificationManager = (NotificationManager)NotificationManager.FromContext(Platform.CurrentActivity);
            notificationManager.Cancel(1000);
        }

        /// <summary>
        /// Reposts only when progress moved at least 0.05 since the last post, e.g. 0.10 posted,
        /// 0.13 skipped, 0.16 posted; 0.42 shows as 42 of 100. From 0.99 the texts switch to
        /// finished.
        /// </summary>
        public void UpdateNotification()
        {
            NotificationManager notificationManager = (NotificationManager)NotificationManager.FromContext(Platform.CurrentActivity);

            if (oldProgress == -1.0f || Math.Abs(Progress.TotalProgress - oldProgress) >= 0.05f)
            {
                oldProgress = Progress.TotalProgress;

                if (Progress.TotalProgress < 0.99)
                {
                    Title = "Uploading";
                    Text = "Uploading File";
                }
                else
                {
                    Title = "Upload finished!";
                    Text = "Done";
                }

                Notification notification;
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                {
                    _builderO.SetContentTitle(Title);
                    _builderO.SetContentText(Text);
                    _builderO.SetSmallIcon(Resource.Drawable.Icon);
                    _builderO.SetProgress(100, (int)Math.Round(100 * Progress.TotalProgress), false);
                    notification = _builderO.Build();
                }
                else
                {
                    _builder.SetContentTitle(Title);
                    _builder.SetContentText(Text);
                    _builder.SetSmallIcon(Resource.Drawable.Icon);
                    _builder.SetProgress(100, (int)Math.Round(100 * Progress.TotalProgress), false);
                    notification = _builder.Build();
                }

                notificationManager.Notify(1000, notification);
            }

            // Removes the notification once progress is within 0.015 of 1, so at 0.99 the finished
            // notification is posted and removed in the same call.
            if (1.0 - Math.Abs(Progress.TotalProgress) < 0.015f)
            {
                notificationManager.Cancel(1000);
            }
        }
    }

    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class CancelUploadReceiver : BroadcastReceiver
    {
        /// <summary>
        /// DependencyService.Get returns the shared instance, so its OnCancel subscribers are
        /// notified; nothing happens when no instance is registered.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            DependencyService.Get<IProgressNotification>()?.Cancel();
        }
    }
}
