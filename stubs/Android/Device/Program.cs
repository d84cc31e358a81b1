// Stands in for the phone: starts the Android head as Android would, shows the top page as text whenever the app has
// settled, and takes the user's input from stdin, one command a line (see README, "Start the program").
using System.Reflection;
using System.Text.Json.Nodes;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views.InputMethods;
using com.sytenor.seltelio;
using EvneZa.Droid;
using Firebase.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Environment = System.Environment;
using Window = Microsoft.Maui.Controls.Window;

const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
var data = Path.GetFullPath(Environment.GetEnvironmentVariable("EVNEZA_DEVICE_DATA") ?? "device-data");
// The app's own storage, as Android gives each app: home, config and data folders inside its data folder.
foreach (var (name, sub) in new[] { ("HOME", "."), ("XDG_CONFIG_HOME", "files/.config"), ("XDG_DATA_HOME", "files/.local/share") })
    Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(data, sub)).FullName);

// The phone reaches this machine only: any other host goes to a closed port (in airplane mode this machine too).
string[] local = [@"^\w+://127\.0\.0\.1(:\d+)?$"];
var net = new System.Net.WebProxy("http://127.0.0.1:9") { BypassList = local };
HttpClient.DefaultProxy = net;

var ui = new UiThread();
DispatcherProvider.SetCurrent(ui);
typeof(MainThread).GetMethod("SetCustomImplementation", Any).Invoke(null, [(Func<bool>)(() => ui.IsMain), (Action<Action>)(a => ui.Dispatch(a))]);
Phone.Install(data);

SELTELIO activity = null;
Window window = null;
var asleep = false;
void Call(string name, params object[] args)
{
    try { typeof(SELTELIO).GetMethod(name, Any).Invoke(activity, args); }
    catch (TargetInvocationException e) { UiThread.Crash(e.InnerException); }
}
// Brings the app to the front (restart, start, resume) if it was in the background; an intent arrives before the resume.
void Front(Action deliver = null)
{
    var woke = asleep;
    asleep = false;
    if (woke)
    {
        ((IWindow)window).Resumed();
        Call("OnStart");
    }
    deliver?.Invoke();
    if (woke)
    {
        Call("OnResume");
        ((IWindow)window).Activated();
    }
}
await ui.Run(() =>
{
    // Android creates the application object itself, while here it is made with a zero handle that
    // it does not own, and OnCreate is called by hand.
    var app = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
    app.OnCreate();
    var maui = (Microsoft.Maui.Controls.Application)app.Application;
    maui.DescendantAdded += (_, e) => Screen.Platform(e.Element);
    activity = new SELTELIO { Intent = new Intent("android.intent.action.MAIN") };
    Call("OnCreate", (Bundle)null);
    window = maui.Windows[0];
    foreach (var e in ((IVisualTreeElement)window).GetVisualTreeDescendants().Prepend(window))
        Screen.Platform((Element)e);
    ((IWindow)window).Created();
    Call("OnStart");
    Call("OnResume");
    ((IWindow)window).Activated();
});

// The screen is shown once the main thread has been idle for 300 ms: after each command, and whenever it changed.
var targets = new List<Target>();
long asked = 0, done = 0, seen = -1;
string last = null;
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(50);
        var want = asked;
        if (!ui.Idle(300) || (done >= want && ui.Work == seen))
            continue;
        seen = ui.Work;
        var ts = new List<Target>();
        string text;
        try { text = await ui.Run(() => Screen.Dump(window, ts), true); }
        catch (Exception e) { text = "[screen error] " + e; }
        if (text != last || done < want)
        {
            Console.WriteLine($"--- screen\n{text}\n---");
            (last, targets) = (text, ts);
        }
        done = want;
    }
});

Target Find(string sel, Func<Target, bool> ok = null) =>
    (int.TryParse(sel, out var n) && n >= 1 && n <= targets.Count ? targets[n - 1] : null)
    ?? targets.FirstOrDefault(t => (ok?.Invoke(t) ?? true) && Screen.Clean(t.Text).Contains(sel, StringComparison.OrdinalIgnoreCase))
    ?? throw new ArgumentException("no element " + sel);
bool Input(Target t) => t.E is InputView;
InputMethodManager Keyboard() => (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
T Make<T>(params object[] args) => (T)Activator.CreateInstance(typeof(T), Any, null, args, null);
var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

async Task Shown()
{
    var mine = ++asked;
    while (done < mine)
        await Task.Delay(20);
}

await Shown();
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    if (Phone.Asking is { } ask)
    {
        Phone.Asking = null;
        ask.SetResult(line);
    }
    else
    {
        var cmd = line.Trim().Split(' ', 2);
        var rest = cmd.Length > 1 ? cmd[1].Trim() : "";
        var two = rest.Split(' ', 2);
        var (sel, value) = (two[0], two.Length > 1 ? two[1] : "");
        try
        {
            if (cmd[0] is "tap" or "type" or "enter" or "pick" or "back" && Alerts.Pending.Count > 0)
                throw new ArgumentException("an alert is open; answer it first with: alert <button>");
            switch (cmd[0])
            {
                case "tap": Print(await ui.Run(() => Screen.Tap(Find(rest)))); break;
                case "type": await ui.Run(() => { Screen.Type(Find(sel, Input), value); Keyboard().ShowSoftInput(null, ShowFlags.Implicit); }); break;
                case "enter": await ui.Run(() => { Keyboard().HideSoftInputFromWindow(null, HideSoftInputFlags.None); Screen.Enter(Find(rest, Input)); }); break;
                case "pick": await ui.Run(() => Screen.Pick(Find(sel, t => t.E is Picker or DatePicker or TimePicker), value)); break;
                case "alert": Print(await ui.Run(() => Screen.Answer(rest))); break;
                case "back": await ui.Run(() => activity.OnBackPressed()); break;
                case "link":
                    await ui.Run(() => Front(() => Call("OnNewIntent", new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse(rest)))));
                    break;
                case "push":
                    var j = JsonNode.Parse(rest);
                    var note = Make<RemoteMessage.Notification>(j?["title"]?.ToString() ?? "EvneZa", j?["body"]?.ToString() ?? j?["message"]?.ToString() ?? "");
                    var message = Make<RemoteMessage>("fcm", new Dictionary<string, string> { [SELTELIO.NOTIFICATION_DATA_KEY] = rest }, note);
                    await Task.Run(() => new MyFirebaseMessagingService().OnMessageReceived(message));
                    break;
                case "alarm":
                    var alarms = ((AlarmManager)activity.GetSystemService(Context.AlarmService)).Alarms;
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    List<(long TriggerAtMillis, PendingIntent Operation)> due;
                    lock (alarms)
                    {
                        // Alarms fire only when this command asks: the due ones, or every one with
                        // "all". Android fires each alarm at its trigger time by itself.
                        due = alarms.Where(a => rest == "all" || a.TriggerAtMillis <= now).ToList();
                        alarms.RemoveAll(due.Contains);
                    }
                    Console.WriteLine($"[alarm] {due.Count} due, {alarms.Count} later");
                    foreach (var a in due)
                        await ui.Run(() => a.Operation.Send());
                    break;
                case "tapnotification":
                    var nm = NotificationManager.FromContext(activity);
                    var posted = nm.GetActiveNotifications().FirstOrDefault(s => s.Id == int.Parse(rest))?.Notification.ContentIntent
                        ?? throw new ArgumentException("no notification " + rest + " to tap");
                    // The notification is cancelled on every tap here, while Android removes it on
                    // a tap only when it was built with auto-cancel.
                    nm.Cancel(int.Parse(rest));
                    await ui.Run(() => Front(posted.Send));
                    break;
                case "web":
                    var wv = (IWebView)Find(sel, t => t.E is WebView).E;
                    for (int hops = 0; value != "" && hops < 10; hops++)
                    {
                        var url = value;
                        value = "";
                        if (await ui.Run(() => wv.Navigating(WebNavigationEvent.NewPage, url)))
                            break;
                        await ui.Run(() =>
                        {
                            ((WebView)wv).Source = url;
                            wv.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
                        });
                        // Only pages on this machine are fetched, and only to follow redirects;
                        // unlike a real WebView, nothing fetched is rendered.
                        if (new Uri(url).Host == "127.0.0.1")
                        {
                            using var r = await http.GetAsync(url);
                            if ((int)r.StatusCode / 100 == 3)
                                value = new Uri(new Uri(url), r.Headers.Location).ToString();
                        }
                    }
                    break;
                case "sleep":
                    await ui.Run(() =>
                    {
                        if (asleep) return;
                        asleep = true;
                        Call("OnPause");
                        ((IWindow)window).Deactivated();
                        ((IWindow)window).Stopped();
                    });
                    break;
                case "resume": await ui.Run(() => Front()); break;
                case "offline" or "online": net.BypassList = cmd[0] == "online" ? local : []; break;
                case "show": break;
                case "touch": var xy = value.Split(' '); await ui.Run(() => Screen.Touch(Find(sel), float.Parse(xy[0]), float.Parse(xy[1]))); break;
                case "wait": await Task.Delay(int.Parse(rest)); break;
                case "quit": return;
                default:
                    Console.WriteLine("[?] tap, type, enter, pick, alert, back, link, push, alarm, tapnotification, web, touch, sleep, resume, offline, online, show, wait, quit");
                    break;
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidCastException or HttpRequestException or UriFormatException)
        {
            Console.WriteLine("[error] " + e.Message);
        }
    }
    await Shown();
}

static void Print(string s)
{
    if (s != null) Console.WriteLine(s);
}
