/*
 * Shows the combined upload progress of all keys in one ongoing notification with id 1000.
 * Progress changes flow from a ProgressDictonary into UpdateNotification, which redraws the
 * notification with the builder chosen for the API level. The notification's Cancel action
 * broadcasts to CancelUploadReceiver, which calls Cancel on the registered instance and so raises
 * OnCancel for its subscribers.
 */
using System;
using Android.App;
using Java.IO;
using rallavio.IClasses;
using Xamarin.Forms;
using AndroidX.Core.App;
using Android.Content;

namespace EvneZa.Droid
{
    public class ProgressNotification_Droid : IProgressNotification
    {
        readonly NotificationCompat.Builder _builder;
        readonly Notification.Builder _builderO;

        /// <summary>
        /// Connects UpdateNotification to Progress so that progress changes redraw the
        /// notification. Both builders carry a Cancel action whose broadcast goes to
        /// CancelUploadReceiver. From API 26 the native builder uses the "local_notification"
        /// channel; older versions use the compat builder without a channel. Only one builder field
        /// is set, and UpdateNotification repeats the same API check to choose it.
        /// </summary>
        public ProgressNotification_Droid()
        {
            Progress = new ProgressDictonary() { OnProgressUpdate = UpdateNotification };
            Title = "Uploading";
            Text = "Files";

            var intent = new Intent(Forms.Context, typeof(CancelUploadReceiver));
            var pendingIntent = PendingIntent.GetBroadcast(Forms.Context, 0, intent, PendingIntentFlags.Immutable);

            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
            {


                var action = new Notification.Action.Builder(Resource.Drawable.cancel, "Cancel", pendingIntent).Build();


                _builderO = new Notification.Builder(Forms.Context, "local_notification")
                    .SetContentTitle(Title)
                    .SetOngoing(true)
                    .SetSound(null, null)
                    .SetVibrate(new long[] { 0L })
                    .SetContentText(Text)
                    .SetSmallIcon(Resource.Drawable.t_Icon)
                    .AddAction(action);


            }
            else
            {
                _builder = new NotificationCompat.Builder(Forms.Context)
                    .SetContentTitle(Title)
                    .SetContentText(Text)
                    .SetSound(null)
                    .SetOngoing(true)
                    .SetVibrate(new long[] { 0L })
                    .SetSmallIcon(Resource.Drawable.t_Icon)
                    .AddAction(Resource.Drawable.cancel, "Cancel", pendingIntent);
            }

        }


        #region IProgressNotification implementation
        public event EventHandler OnCancel;

        public ProgressDictonary Progress { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Raises OnCancel before removing the notification, so subscribers can stop their
        /// transfers.
        /// </summary>
        public void Cancel()
        {
            OnCancel?.Invoke(this, EventArgs.Empty);
            var manager = NotificationManager.FromContext(Forms.Context);
            manager.Cancel(1000);
        }
        private float oldProgress = -1;

        /// <summary>
        /// Redraws only on the first call or when total progress has moved by at least 0.05, so a
        /// move from 0.30 to 0.33 redraws nothing. Below 0.99 the uploading text is shown,
        /// otherwise the finished text, and the bar shows the rounded percentage, so 0.437 appears
        /// as 44. Title and Text are overwritten on every redraw.
        /// </summary>
        public void UpdateNotification()
        {
            NotificationManager notificationManager =
                  NotificationManager.FromContext(Forms.Context);

            if (oldProgress == -1 || Math.Abs(Progress.TotalProgress - oldProgress) >= 0.05)
            {
                oldProgress = Progress.TotalProgress;

                if ((Progress.TotalProgress) < 0.99)
                {
                    Title = "Uploading";
                    Text = "Uploading File";
                }
                else
                {
                    Title = "Upload finished!";
                    Text = "Done";
                }

                Notification notification = null;

                if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
                {
                    _builderO.SetContentTitle(Title);
                    _builderO.SetContentText(Text);
                    _builderO.SetSmallIcon(Resource.Drawable.t_Icon);
                    _builderO.SetProgress(100, (int)Math.Round(100f * Progress.TotalProgress), false);
                    notification = _builderO.Build();
                }
                else
                {
                    _builder.SetContentTitle(Title);
                    _builder.SetContentText(Text);
                    _builder.SetSmallIcon(Resource.Drawable.t_Icon);
                    _builder.SetProgress(100, (int)Math.Round(100f * Progress.TotalProgress), false);
                    notification = _builder.Build();
                }

                notificationManager.Notify(1000, notification);
            }

            // Removes the notification once total progress is within 0.015 of 1, a check that runs
            // even when the redraw above was skipped.
            if ((1 - Math.Abs(Progress.TotalProgress)) < 0.015)
            {
                notificationManager.Cancel(1000);
            }
        }
        #endregion
    }

    [BroadcastReceiver(Enabled = true, Exported = true)]
    public class CancelUploadReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Receives the upload notification's Cancel action and forwards it to the registered
        /// progress notification, if there is one.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            IProgressNotification notification = DependencyService.Get<IProgressNotification>();
            notification?.Cancel();
        }
    }
}
