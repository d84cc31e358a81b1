// Stands in for Google Play Services (Android.Gms.*) and Firebase Cloud Messaging: services count as installed and
// the device gets one push token per run.
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new();

        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
    }
}

namespace Android.Gms.Common.Apis
{
    public class ApiException : Exception { }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions { }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    public class Task : Java.Lang.Object
    {
        readonly Java.Lang.Object result;

        internal Task(Java.Lang.Object result) => this.result = result;

        // As on Android, a listener added on the main thread is called there later, not inside this call.
        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            if (System.Threading.SynchronizationContext.Current is { } main)
                main.Post(_ => listener.OnSuccess(result), null);
            else
                listener.OnSuccess(result);
            return this;
        }
    }
}

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object { }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        static readonly string token = "device-" + Guid.NewGuid().ToString("N");

        public static FirebaseMessaging Instance { get; } = new();

        public Android.Gms.Tasks.Task GetToken() => new(token);
    }

    public class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(string from, IDictionary<string, string> data, Notification notification)
        {
            From = from;
            Data = data;
            notif = notification;
        }

        readonly Notification notif;

        public string From { get; }
        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => notif;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }
            public string Body { get; }
        }
    }

    public class FirebaseMessagingService : Service
    {
        public override IBinder OnBind(Intent intent) => null;

        public virtual void OnNewToken(string token) { }

        public virtual void OnMessageReceived(RemoteMessage message) { }
    }
}
