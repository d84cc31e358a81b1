// Stands in for the phone's platform services that MAUI Essentials reach on Android: storage, app and device facts,
// and the launcher, browser, share sheet, e-mail and media picker, which print what they are asked for.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

public class Phone : DispatchProxy
{
    static string dir, prefsFile;
    static Dictionary<string, string> prefs;
    static readonly Version version = typeof(com.sytenor.seltelio.MainApplication).Assembly.GetName().Version;

    // The next input line answers a picker instead of being a command.
    public static TaskCompletionSource<string> Asking;

    public static void Install(string dataDir)
    {
        dir = dataDir;
        prefsFile = Path.Combine(dir, "shared_prefs.json");
        prefs = File.Exists(prefsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(prefsFile)) : new();
        foreach (var (type, iface) in new[] { (typeof(Preferences), typeof(IPreferences)), (typeof(FileSystem), typeof(IFileSystem)),
            (typeof(Launcher), typeof(ILauncher)), (typeof(Browser), typeof(IBrowser)), (typeof(Share), typeof(IShare)), (typeof(Email), typeof(IEmail)),
            (typeof(MediaPicker), typeof(IMediaPicker)), (typeof(AppInfo), typeof(IAppInfo)), (typeof(DeviceInfo), typeof(IDeviceInfo)),
            (typeof(DeviceDisplay), typeof(IDeviceDisplay)) })
            (type.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static) ?? type.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static))
                .Invoke(null, [Create(iface, typeof(Phone))]);
    }

    protected override object Invoke(MethodInfo m, object[] a)
    {
        var key = a.Length > 0 && a[0] is string k ? (a.Length == 3 && a[2] != null ? a[2] + "/" : "") + k : null;
        switch (m.DeclaringType.Name[1..] + "." + m.Name)
        {
            // This stub keeps values as JSON in one file, with a shared name as a key prefix,
            // while Essentials on Android uses SharedPreferences files.
            case "Preferences.Get": return prefs.TryGetValue(key, out var v) ? JsonSerializer.Deserialize(v, m.ReturnType) : a[1];
            case "Preferences.Set": prefs[key] = JsonSerializer.Serialize(a[1], m.GetParameters()[1].ParameterType); Save(); return null;
            case "Preferences.ContainsKey": return prefs.ContainsKey(key);
            case "Preferences.Remove": prefs.Remove(key); Save(); return null;
            case "Preferences.Clear": prefs.Clear(); Save(); return null;
            case "FileSystem.get_AppDataDirectory": return Directory.CreateDirectory(Path.Combine(dir, "files")).FullName;
            case "FileSystem.get_CacheDirectory": return Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
            // Every URI counts as openable here, while Essentials on Android checks whether an
            // installed app can handle it.
            case "Launcher.CanOpenAsync": return Task.FromResult(true);
            case "Launcher.OpenAsync" or "Launcher.TryOpenAsync" or "Browser.OpenAsync":
                // Nothing is launched in this stub: the request is printed and reported as opened.
                Console.WriteLine("[open] " + (a[0] is OpenFileRequest f ? f.File.FullPath : a[0]));
                return Task.FromResult(true);
            case "Share.RequestAsync":
                Console.WriteLine("[share] " + (a[0] switch { ShareTextRequest t => $"{t.Text} {t.Uri}".Trim(), ShareFileRequest r => r.File.FullPath, _ => a[0] }));
                return Task.CompletedTask;
            case "Email.ComposeAsync":
                var mail = (EmailMessage)a[0];
                Console.WriteLine($"[email] {string.Join(", ", mail.To ?? [])}/{mail.Subject}");
                return Task.CompletedTask;
            case "Email.get_IsComposeSupported" or "MediaPicker.get_IsCaptureSupported": return true;
            case "MediaPicker.PickPhotoAsync" or "MediaPicker.CapturePhotoAsync": return Pick("photo");
            case "MediaPicker.PickVideoAsync" or "MediaPicker.CaptureVideoAsync": return Pick("video");
            case "AppInfo.get_PackageName": return "com.sytenor.seltelio";
            case "AppInfo.get_Name": return "EvneZa";
            case "AppInfo.get_VersionString": return version.ToString(3);
            case "AppInfo.get_Version": return version;
            case "AppInfo.get_BuildString": return version.Build.ToString();
            // These are fixed values in this stub, while Essentials reads the device's model,
            // maker, name and OS version.
            case "DeviceInfo.get_Model": return "Pixel 8";
            case "DeviceInfo.get_Manufacturer": return "Google";
            case "DeviceInfo.get_Name": return "device";
            case "DeviceInfo.get_VersionString": return "14";
            case "DeviceInfo.get_Version": return new Version(14, 0);
            case "DeviceInfo.get_Platform": return DevicePlatform.Android;
            case "DeviceInfo.get_Idiom": return DeviceIdiom.Phone;
            case "DeviceInfo.get_DeviceType": return DeviceType.Physical;
            case "DeviceDisplay.get_MainDisplayInfo": return new DisplayInfo(1080, 2340, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        }
        return m.ReturnType == typeof(Task) ? Task.CompletedTask : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }

    static void Save() => File.WriteAllText(prefsFile, JsonSerializer.Serialize(prefs));

    static async Task<FileResult> Pick(string what)
    {
        Asking = new();
        Console.WriteLine($"[pick {what}] type a file path");
        var path = (await Asking.Task).Trim();
        return path == "" ? null : new FileResult(Path.GetFullPath(path));
    }
}
