// Stands in for Android.App of .NET for Android: application, activity, service, pending intents, alarms and
// notifications (posted notifications are printed; alarms are kept for the device to fire).
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public bool AutoVerify { get; set; }
        public string[] DataHosts { get; set; }
        public string DataScheme { get; set; }
        public string DataPathPrefix { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() => Context = this;

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

        public static Context Context { get; private set; }

        public virtual void OnCreate() { }
    }

    public class AlertDialog : Java.Lang.Object { }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Activity : ContextWrapper
    {
        internal static Activity Current;
        View content;

        public Intent Intent { get; set; }
        public Window Window { get; } = new();
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        /// <summary>
        /// Always null in this stub; Android returns the view that has focus.
        /// </summary>
        public View CurrentFocus => null;

        protected internal virtual void OnCreate(Bundle savedInstanceState) => Current = this;
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual void OnBackPressed() { }

        /// <summary>
        /// Only the content id finds a view in this stub, and always the same one; every other id
        /// gives null, unlike Android, which searches the layout.
        /// </summary>
        public View FindViewById(int id) => id == Android.Resource.Id.Content ? content ??= new View() : null;

        public Android.Database.ICursor ManagedQuery(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            ContentResolver.Query(uri, projection, selection, selectionArgs, sortOrder);

        // The user is asked on the console's behalf: each permission is granted and the answer delivered.
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Console.WriteLine("[permission granted] " + string.Join(", ", permissions));
            Grant(permissions);
            OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray());
        }
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : ContextWrapper
    {
        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000, CancelCurrent = 0x10000000, OneShot = 0x40000000 }

    public class PendingIntent : Java.Lang.Object
    {
        readonly Context context;
        readonly int requestCode;
        readonly bool broadcast;

        PendingIntent(Context context, int requestCode, Intent intent, bool broadcast)
        {
            this.context = context;
            this.requestCode = requestCode;
            Intent = intent;
            this.broadcast = broadcast;
        }

        internal Intent Intent { get; }

        /// <summary>
        /// The flags are ignored in this stub, so UpdateCurrent, CancelCurrent, OneShot and
        /// Immutable have no effect as they would on Android.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, requestCode, intent, false);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, requestCode, intent, true);

        // What Android does when the alarm goes off or the notification is tapped.
        public void Send()
        {
            if (broadcast)
                ((BroadcastReceiver)Activator.CreateInstance(Intent.Component)).OnReceive(context, Intent);
            else
                context.StartActivity(Intent);
        }

        public override bool Equals(object obj) => obj is PendingIntent p && p.broadcast == broadcast && p.requestCode == requestCode && p.Intent.FilterEquals(Intent);

        public override int GetHashCode() => HashCode.Combine(broadcast, requestCode, Intent.Action);
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1 }

    public class AlarmManager : Java.Lang.Object
    {
        internal static AlarmManager Instance { get; } = new();

        // The pending alarms, by the time they go off (milliseconds since 1970, UTC).
        public List<(long TriggerAtMillis, PendingIntent Operation)> Alarms { get; } = new();

        /// <summary>
        /// The alarm type is ignored.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            lock (Alarms)
            {
                Alarms.RemoveAll(a => a.Operation.Equals(operation));
                Alarms.Add((triggerAtMillis, operation));
            }
        }

        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);

        public void Cancel(PendingIntent operation)
        {
            lock (Alarms)
                Alarms.RemoveAll(a => a.Operation.Equals(operation));
        }
    }

    public enum NotificationImportance { Default = 3 }

    [Flags]
    public enum NotificationDefaults { All = -1 }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The name and importance are dropped here, while Android keeps them on the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) => Id = id;

        public string Id { get; }
        public string Description { get; set; }

        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public class Notification : Java.Lang.Object
    {
        public Bundle Extras { get; internal set; } = new();
        public PendingIntent ContentIntent { get; internal set; }
        public string ChannelId { get; internal set; }

        internal static Notification Make(string channel, Bundle extras, string title, string text, int max, int progress, PendingIntent contentIntent)
        {
            var n = new Notification { ContentIntent = contentIntent, ChannelId = channel };
            foreach (var e in extras?.Map ?? new())
                n.Extras.Map[e.Key] = e.Value;
            n.Extras.Map["android.title"] = title;
            n.Extras.Map["android.text"] = text;
            // Stored as a percentage of max in this stub; Android keeps the raw progress under
            // this key and the maximum under a separate one.
            if (max > 0)
                n.Extras.Map["android.progress"] = progress * 100 / max;
            return n;
        }

        public class Action : Java.Lang.Object
        {
            public class Builder : Java.Lang.Object
            {
                public Builder(int icon, Java.Lang.ICharSequence title, PendingIntent intent) { }

                public Action Build() => new();
            }
        }

        public class Builder : Java.Lang.Object
        {
            string title, text, channel;
            int max, progress;

            public Builder(Context context, string channelId) => channel = channelId;

            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { this.text = text; return this; }
            /// <summary>
            /// These setters change nothing in this stub, so ongoing, sound, vibration, icon and
            /// actions never reach the notification.
            /// </summary>
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) => this;
            public Builder SetVibrate(long[] pattern) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder AddAction(Action action) => this;
            public Builder SetProgress(int max, int progress, bool indeterminate) { this.max = max; this.progress = progress; return this; }

            public Notification Build() => Make(channel, null, title, text, max, progress, null);
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static NotificationManager Instance { get; } = new();

        readonly Dictionary<int, Notification> active = new();
        readonly HashSet<string> channels = new();

        public static NotificationManager FromContext(Context context) => Instance;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
                channels.Add(channel.Id);
        }

        // As from Android 8: a notification for a channel the app has not created is not posted.
        public void Notify(int id, Notification notification)
        {
            lock (channels)
                if (notification.ChannelId != null && !channels.Contains(notification.ChannelId))
                {
                    Console.WriteLine($"[notification {id} not posted] no channel {notification.ChannelId}");
                    return;
                }
            lock (active)
                active[id] = notification;
            var e = notification.Extras;
            var progress = e.GetInt("android.progress", -1);
            Console.WriteLine($"[notification {id}] {e.GetString("android.title")}: {e.GetString("android.text")}" + (progress < 0 ? "" : $" ({progress}%)"));
        }

        public void Cancel(int id)
        {
            lock (active)
                active.Remove(id);
        }

        public Android.Service.Notification.StatusBarNotification[] GetActiveNotifications()
        {
            lock (active)
                return active.Select(a => new Android.Service.Notification.StatusBarNotification(a.Key, a.Value)).ToArray();
        }
    }
}

namespace Android.Service.Notification
{
    public class StatusBarNotification : Java.Lang.Object
    {
        internal StatusBarNotification(int id, global::Android.App.Notification notification)
        {
            Id = id;
            Notification = notification;
            PackageName = global::Android.App.Application.Context?.PackageName;
        }

        public int Id { get; }
        public string PackageName { get; }
        public global::Android.App.Notification Notification { get; }
    }
}
