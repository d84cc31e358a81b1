// Stands in for Android.Content, Android.Content.PM and Android.Content.Res of .NET for Android: contexts, intents,
// receivers, permissions, package info, display metrics and assets.
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public abstract class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string NotificationService = "notification";
        public const string InputMethodService = "input_method";

        static readonly HashSet<string> granted = new();
        static readonly Dictionary<Type, Android.App.Service> services = new();

        /// <summary>
        /// This stub takes the name from the namespace of the application object's type, while
        /// Android gives the package name from the manifest.
        /// </summary>
        public string PackageName => Application.Context?.GetType().Namespace;
        public PackageManager PackageManager { get; } = new();
        public AssetManager Assets { get; } = new();
        public Resources Resources => Resources.System;
        public ContentResolver ContentResolver { get; } = new();

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            AlarmService => AlarmManager.Instance,
            NotificationService => NotificationManager.Instance,
            InputMethodService => Android.Views.InputMethods.InputMethodManager.Instance,
            _ => null,
        };

        public Permission CheckSelfPermission(string permission) => granted.Contains(permission) ? Permission.Granted : Permission.Denied;

        internal static void Grant(string[] permissions) => granted.UnionWith(permissions);

        // A running activity of the intent's class gets it through OnNewIntent (single task); anything else is shown.
        public void StartActivity(Intent intent)
        {
            if (Activity.Current != null && Activity.Current.GetType() == intent.Component)
                Activity.Current.OnNewIntent(intent);
            else
                Console.WriteLine($"[startActivity] {intent}");
        }

        public void StartService(Intent intent)
        {
            // Android calls OnCreate on a new service and then OnStartCommand on the main thread,
            // while this stub skips OnCreate and runs OnStartCommand on a thread-pool task with
            // start id 1.
            if (!services.TryGetValue(intent.Component, out var service))
                services[intent.Component] = service = (Android.App.Service)Activator.CreateInstance(intent.Component);
            Task.Run(() => service.OnStartCommand(intent, 0, 1));
        }
    }

    public class ContextWrapper : Context
    {
        public Context BaseContext => Application.Context;
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Always null in this stub, while Android returns a cursor over the provider's matching
        /// rows.
        /// </summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => null;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent() { }

        public Intent(string action) => Action = action;

        public Intent(Context packageContext, Type type) => Component = type;

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public Type Component { get; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);

        Intent Put(string name, object value)
        {
            (Extras ??= new Bundle()).Map[name] = value;
            return this;
        }

        public bool HasExtra(string name) => Extras?.Map.ContainsKey(name) == true;
        public void RemoveExtra(string name) => Extras?.Map.Remove(name);
        public string GetStringExtra(string name) => Extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => Extras?.GetInt(name, defaultValue) ?? defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras != null && Extras.Map.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;

        // Intents match as Android's filterEquals does: action, data, type and class, not extras.
        internal bool FilterEquals(Intent other) => Action == other.Action && Equals(Data, other.Data) && Type == other.Type && Component == other.Component;

        public override string ToString() => $"{Action} {Data} {Type} {Component?.Name} " +
            string.Join(", ", Extras?.Map.Select(e => $"{e.Key}={e.Value}") ?? []);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// This stub ignores the package name and flags and takes the version from the
        /// application's assembly, not from the installed package.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) =>
            new() { VersionName = Application.Context.GetType().Assembly.GetName().Version?.ToString(3) };
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
    }

    // The head's assets are files in an Assets folder beside the program.
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}
