// Stands in for the base Android API of .NET for Android: Android, Android.OS, Android.Net, Android.Util, Android.Runtime,
// Android.Text.Format, Android.Provider and Android.Database.
using System.Globalization;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }
}

namespace Android.OS
{
    public interface IBinder { }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new();

        public ICollection<string> KeySet() => Map.Keys;

        public string GetString(string key) => GetString(key, null);

        public string GetString(string key, string defaultValue) => Map.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public int GetInt(string key, int defaultValue) => Map.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    }

    public enum BuildVersionCodes { M = 23, O = 26, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API level 34 in this stub, unlike Android, which reports the device's own
            /// level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            // This stub creates the folder under the local application data folder, while Android
            // only returns the path, which may not exist yet.
            var dir = Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "sdcard", type));
            return new Java.IO.File(dir.FullName);
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string value;

        Uri(string value) => this.value = value;

        public static Uri Parse(string uriString) => new(uriString);

        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);

        public string Path => System.Uri.UnescapeDataString(new System.Uri(value).AbsolutePath);

        public override string ToString() => value;

        public override bool Equals(object obj) => obj is Uri u && u.value == value;

        public override int GetHashCode() => value.GetHashCode();
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Returns 0 in this stub and writes to the console, where Android's Log.d returns the
        /// number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg)
        {
            Console.WriteLine($"D/{tag}: {msg}");
            return 0;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 2340;
        public float Density { get; set; } = 2.625f;
    }
}

namespace Android.Text.Format
{
    public class DateFormat
    {
        public static bool Is24HourFormat(Android.Content.Context context) => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        string GetString(int columnIndex);
        int GetColumnIndexOrThrow(string columnName);
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");

                public static class InterfaceConsts
                {
                    public const string Id = "_id";
                    public const string Data = "_data";
                }
            }
        }
    }
}
