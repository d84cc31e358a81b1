// Stands in for the AndroidX bindings (AndroidX.Core, AndroidX.AppCompat) that the head uses.
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            string title, text, channel;
            int max, progress;
            Bundle extras;
            PendingIntent contentIntent;

            public Builder(Context context) { }

            public Builder(Context context, string channelId) => channel = channelId;

            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { this.text = text; return this; }
            public Builder SetExtras(Bundle extras) { this.extras = extras; return this; }
            public Builder SetContentIntent(PendingIntent intent) { contentIntent = intent; return this; }
            public Builder SetProgress(int max, int progress, bool indeterminate) { this.max = max; this.progress = progress; return this; }
            /// <summary>
            /// From here to AddAction the arguments are dropped, as is SetProgress's indeterminate
            /// flag, while AndroidX stores each of them in the notification it builds.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSound(Android.Net.Uri sound) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetVibrate(long[] pattern) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder AddAction(int icon, string title, PendingIntent intent) => this;

            public Notification Build() => Notification.Make(channel, extras, title, text, max, progress, contentIntent);
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat { }
}

namespace AndroidX.Core.View.Accessibility
{
    public class AccessibilityNodeInfoCompat : Java.Lang.Object { }
}
