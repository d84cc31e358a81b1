/*
 * Runs the app's single-task launcher activity. OnCreate registers platform services, creates
 * notification channels, sets up crash-report context, attaches a layout listener for keyboard
 * height, and stores screen metrics. Launch intents arrive through OnStart and relaunch intents
 * through OnNewIntent. Both feed checkMessage, which turns notification extras or the newest
 * active status bar notification into App push handling, and https view links into App.HandleUri.
 * The static context field holds the latest instance, which other classes use as the Firebase
 * token listener. The crashData tags are added to each report sent through LogException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text.Format;
using Android.Util;
using Android.Views;
using Android.Widget;
using Firebase;
using Java.Interop;
using Microsoft.Maui;
using rallavio;
using rallavio.Droid;
using rallavio.IClasses;
using Plugin.CurrentActivity;
using FFImageLoading;
using FFImageLoading.Helpers;
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using static Android.Text.Format.DateFormat;
using AlertDialog = Android.App.AlertDialog;
using Application = Android.App.Application;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using Math = Java.Lang.Math;
using Microsoft.Maui.Devices;
using System.Drawing;
using System.IO;
using System.Linq;
using Acr.UserDialogs;
using Calendar = System.Globalization.Calendar;
using Rect = Android.Graphics.Rect;
using System.Globalization;
using Android.Gms.Tasks;
using Firebase.Messaging;
using rallavio.Services;
using EvneZa.Droid;
using Sentry;
using Microsoft.Maui.Controls;
using Resource = Android.Resource;
using rallavio.IClasses;
using rallavio.Droid.Util;
using AndroidX.Core.App;
using rallavio.Util;
using com.sytenor.seltelio;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using AndroidApplication = Android.App.Application;

namespace com.sytenor.seltelio
{
    class PushWooshData
    {
        public string u { get; set; }
        public string title { get; set; }
        public bool onStart { get; set; }
    }

    /// <summary>
    /// Implements IMiniLogger by writing to standard output; the two-argument Error appends the
    /// exception's full ToString, message and stack trace, on a new line.
    /// </summary>
    public class CustomLogger : IMiniLogger
    {
        public void Debug(string message)
        {
            Console.WriteLine(message);
        }

        public void Error(string errorMessage)
        {
            Console.WriteLine(errorMessage);
        }

        public void Error(string errorMessage, Exception ex)
        {
            Error(errorMessage + System.Environment.NewLine + ex.ToString());
        }
    }

    /// <summary>
    /// SingleTask makes a relaunch reuse the running instance and deliver the intent to
    /// OnNewIntent; listing Orientation and ScreenSize keeps rotation from recreating the activity.
    /// The second filter claims verified https links on the listed hosts for any path.
    /// </summary>
    [Activity(Label = "@string/app_name",
        MainLauncher = true,
        Theme ="@style/Maui.SplashTheme",
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        LaunchMode = LaunchMode.SingleTask)]
    [IntentFilter(new string[] { "com.sytenor.seltelio.MESSAGE" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    [IntentFilter(new[] { "android.intent.action.VIEW" },
        AutoVerify = true,
        DataHosts = new[] {
            "app.sample-host.example",
            "get.sample-host.example",
            "get.sample-staging.example",
            "app.sample-staging.example"
        },
        DataScheme = "https",
        DataPathPrefix = "/",
        Categories = new[] {
                Intent.CategoryDefault,
                Intent.CategoryBrowsable })]
    public class SELTELIO : MauiAppCompatActivity, IErrorTracker, IOnSuccessListener
    {
        public static readonly int PickImageId = 1000;
        // Intent extra keys that checkMessage reads and resetIntentValues strips from the
        // activity's intent.
        public static string NOTIFICATION_DATA_KEY = "notification_data";
        public static string NOTIFICATION_BODY_KEY = "notification_body";
        public static string NOTIFICATION_ID_KEY = "notification_id";
        // Set in every OnCreate, so it points at the most recently created instance;
        // PushNotifications_Droid and OnSuccess reach the activity through it.
        public static SELTELIO context;
        public static readonly int InstallGooglePlayServicesId = 1000;

        int count = 1;
        private bool mBroadcastPush = true;
        public TaskCompletionSource<string> PickImageTaskCompletionSource { set; get; }
        // Static, so it survives activity recreation within the process and keeps the exception
        // handler and UserDialogs setup to a single run per process.
        private static bool HasBeenInitializedBefore = false;
        // Content view whose global layout events drive the keyboard height calculation.
        private Android.Views.View _mainView;

        // Resolves a picked image to a file path in two queries: the document id comes from column
        // 0 of the uri's first row, then MediaStore external images are searched by that id for
        // the Data column.
        private string GetPathToImage(Android.Net.Uri uri)
        {
            string doc_id = "";
            using (var c1 = ContentResolver.Query(uri, null, null, null, null))
            {
                c1.MoveToFirst();
                string document_id = c1.GetString(0);
                // Keeps the text after the last colon, e.g. "image:42" gives "42"; without a colon
                // LastIndexOf returns -1, so the whole string is kept.
                doc_id = document_id.Substring(document_id.LastIndexOf(":") + 1);
            }

            string path = null;

            // The projection contains the columns we want to return in our query.
            string selection = Android.Provider.MediaStore.Images.Media.InterfaceConsts.Id + " =? ";
            using (var cursor = ManagedQuery(Android.Provider.MediaStore.Images.Media.ExternalContentUri, null, selection, new string[] { doc_id }, null))
            {
                // A null cursor yields a null path.
                if (cursor == null) return path;
                var columnIndex = cursor.GetColumnIndexOrThrow(Android.Provider.MediaStore.Images.Media.InterfaceConsts.Data);
                cursor.MoveToFirst();
                path = cursor.GetString(columnIndex);
            }
            return path;
        }

        // Read once when the instance is constructed; both ConvertPixelsToDp and
        // HandleOnGlobalLayout divide by its Density.
        private Microsoft.Maui.Devices.DisplayInfo displayInfo = DeviceDisplay.MainDisplayInfo;

        

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnCreate(Bundle bundle)
        {
            // These registrations happen before base.OnCreate, so the services are resolvable by
            // the time the shared app starts.
            DependencyService.Register<IPushNotifications, rallavio.Droid.Util.PushNotifications_Droid>();
            DependencyService.Register<IKeyboardNotificationService, KeyboardNotificationService>();
            DependencyService.Register<INotificationJobSchedular, JobSchedularService_Droid>();
            DependencyService.Register<IProgressNotification, ProgressNotification>();
            DependencyService.Register<IWebSocketClient, WebSocketClientService>();

            // On a 12-hour device 14:05 is shown as "2:05 PM"; otherwise App keeps its own default
            // format.
            if (!DateFormat.Is24HourFormat(this))
            {
                App.ShortTimeFormat = "h:mm tt";
            }
            base.OnCreate(bundle);
            // Channels exist before anything posts notifications, including ProgressNotification
            // on "local_notification".
            CreateNotificationChannel();
            InitCalendarCrashFix();
            CrossCurrentActivity.Current.Init(this, bundle);
        
            if (!HasBeenInitializedBefore)
            {
                try
                {
                    // A failed package lookup is ignored and leaves app_version out of the crash
                    // tags.
                    AddExtraData("app_version", Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName);
                }
                catch { }
                AddExtraData("platform", "Android");

                // A non-Exception object is wrapped in a new Exception. The handled flag is the
                // inverse of IsTerminating, so a crash that ends the process is reported as
                // unhandled.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    if (args.ExceptionObject is Exception)
                    {
                        LogException((Exception)args.ExceptionObject, !args.IsTerminating);
                    }
                    else
                    {
                        LogException(new Exception("Unhandled exception " + args.ToString()), !args.IsTerminating);
                    }
                };
                Acr.UserDialogs.UserDialogs.Init(this);
                HasBeenInitializedBefore = true;
                
            }

            EventHandler handler = (sender, e) => HandleOnGlobalLayout();

            //View addded on android.R.id.content
            _mainView = FindViewById(Resource.Id.Content);

            //Connect the event with the handler
            if (_mainView is not null)
                _mainView.ViewTreeObserver.GlobalLayout += handler;

            var display = Resources.DisplayMetrics;
            // Converts pixels to dp, e.g. a width of 1080 px at density 2.75 gives 392.
            App.ScreenWidth = ConvertPixelsToDp(display.WidthPixels);
            App.ScreenHeight = ConvertPixelsToDp(display.HeightPixels);
            // Routes shared-code error logging to this instance's Sentry reporting.
            App.ErrorTracker = this;

            context = this;

            #pragma warning disable CA1416 
            SizeTools.Density = Resources.DisplayMetrics.Density;
            #pragma warning restore CA1416


            GooglePlayServicesUtil.TestIfGooglePlayServicesIsInstalled();

            // Copy FontAwesome
            var ttfPath = Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData), "FontAwesome.ttf");
            // The font is copied only when absent, so a file already in app data is never replaced
            // by a newer asset.
            if (!File.Exists(ttfPath))
            {
                using (Stream input = Application.Context.Assets.Open("FontAwesome.ttf"))
                {
                    using (Stream output = File.Create(ttfPath))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent intent)
        {
            base.OnActivityResult(requestCode, resultCode, intent);
        }
        
        // Returns true, which keeps the menu displayable, without calling base when the menu is
        // null or has no visible items; an exception is logged with a "where" tag and also yields
        // true.
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            try
            {
                return menu != null && menu.HasVisibleItems ? base.OnPrepareOptionsMenu(menu) : true;
            }
            catch (Exception ex)
            {
                LogException(ex, "OnPrepareOptionsMenu");
            }
            return true;
        }

        // Reached when a single-task relaunch brings a new intent; onStart false is passed on to
        // App.HandleUri.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            System.Console.Out.WriteLine("OnNewIntent called");

            checkMessage(intent, false);

        }

        // Checks sources in order: a notification_data extra goes to doOnMessageReceive as
        // activated, a "Type" extra becomes a local push, and otherwise, on Android 6+, the newest
        // active notification of this package is read. Link handling after that runs even when the
        // Play Services check fails.
        public void checkMessage(Intent intent, bool onStart = true)
        {
            System.Console.Out.WriteLine("checkMessage");
            if (intent != null) {
                // The push branch, including the clearing of extras, runs only when this check
                // returns true.
                if (GooglePlayServicesUtil.TestIfGooglePlayServicesIsInstalled()) 
                {
                    if (intent.Extras is not null) {
                        foreach (string key in intent.Extras.KeySet())
                        {
                            System.Console.Out.WriteLine("Extra key " + key);
                        }
                    }
                    else {
                        System.Console.Out.WriteLine("No extras");
                    }
                    if (intent.HasExtra(NOTIFICATION_DATA_KEY))
                    {
                        // Bundle.GetString returns null for a missing body; only the data value is
                        // tested before handling.
                        doOnMessageReceive(intent.Extras.GetString(NOTIFICATION_DATA_KEY), intent.Extras.GetString(NOTIFICATION_BODY_KEY), true);
                    }
                    else if (intent.HasExtra("Type"))
                    {
                        // Missing extras default to 0; an Id of 17 is stored both as long
                        // meetingId 17 and int Id 17.
                        App.AddLocalPush(new PushMessageInfo()
                        {
                            event_id = intent.GetIntExtra("EventId", 0),
                            message_type = intent.GetIntExtra("Type", 0),
                            data = new System.Collections.Generic.Dictionary<string, System.Object>()
                            {
                                { "meetingId", (long)intent.GetIntExtra("Id", 0) },    
                                { "Id", (int)intent.GetIntExtra("Id", 0) }
                            },
                        });
                    } 
                    else if(Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                    {
                        NotificationManager notificationManager = (NotificationManager)NotificationManager.FromContext(context);
                        // Takes the last matching entry of the active list, and only one
                        // notification is turned into a push per call.
                        var statusBarNotification = notificationManager.GetActiveNotifications().LastOrDefault((Android.Service.Notification.StatusBarNotification notif) => notif.PackageName == this.BaseContext.PackageName);
                        if(statusBarNotification != null)
                        {
                            App.pushes.Add(new PushMessageInfo()
                            {
                                event_id = statusBarNotification.Notification.Extras.GetInt("EventId", 0),
                                message_type = statusBarNotification.Notification.Extras.GetInt("Type", 0),
                                LocalMessage = statusBarNotification.Notification.Extras.GetString("android.text", ""),
                                data = new System.Collections.Generic.Dictionary<string, Object>()
                                {
                                    { "meetingId", (long)statusBarNotification.Notification.Extras.GetInt("Id", 0) },
                                    { "Id", (int)statusBarNotification.Notification.Extras.GetInt("Id", 0) }
                                },
                            });
                            // Cancelling the notification keeps a later start from turning it into
                            // a push again.
                            notificationManager.Cancel(statusBarNotification.Id);
                        }
                    }

                    resetIntentValues ();
                }
                if(intent.Data is not null && intent.Action == Intent.ActionView)
                {
                    App.HandleUri(new System.Uri(intent.Data.ToString()), onStart);
                    // Clearing the data stops a later OnStart with the same intent from opening
                    // the link again.
                    intent.SetData(null);
                }
            }
        }

        // Because this is async void, callers continue at once and HandlePush exceptions are
        // caught and printed here. Whitespace or empty data is ignored; body goes first and
        // activated fills both trailing arguments.
        public async void doOnMessageReceive(string data, string body, bool activated = false)
        {
            Console.WriteLine("Received push: " + data + " " + body);
            if(!String.IsNullOrWhiteSpace(data))
            {
                try
                {
                    await App.HandlePush(body, data, activated, activated);
                }
                catch(Exception ex)
                {
                    Console.Out.WriteLine(ex);
                }              
            }
        }

        // Edits the activity's own Intent, not the intent handed to checkMessage, and removes both
        // the notification-data keys and the local Type, EventId and Id extras.
        private void resetIntentValues()
        {
            /**
             * Reseting intent value to prevent launcing the same activity again when the app is 
             * activating from launcher icon or system tray
             * */
            Intent mainIntent = Intent;

            string[] keys = { NOTIFICATION_DATA_KEY, NOTIFICATION_ID_KEY, NOTIFICATION_BODY_KEY, "Type", "EventId", "Id" };

            foreach (string key in keys)
            {
                if (mainIntent.HasExtra(key))
                {
                    mainIntent.RemoveExtra(key);
                }
            }
            this.Intent = mainIntent;
        }

        // Runs on every start, including a return from background, and hands the current activity
        // intent to checkMessage.
        protected override void OnStart()
        {
            base.OnStart();
            System.Console.Out.WriteLine("OnStart called");
            checkMessage (Intent, true);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        // Tags added to every LogException report; the indexer writes in SetUserIdentifier and
        // AddExtraData replace an earlier value for the same key.
        private Dictionary<string, string> crashData = new Dictionary<string, string>();

        // Called when the Firebase token task started in PushNotifications_Droid.Register
        // succeeds. The token is stored, then registered on a thread-pool task whose failures are
        // logged through the static context.
        public void OnSuccess(Java.Lang.Object result)
        {
            App.PushToken = result.ToString();
            Console.WriteLine("OnSuccess " + App.PushToken);
            System.Threading.Tasks.Task.Run(async () => {
                
                try
                {
                    await App.RegisterPushToken();
                }
                catch (Exception ex)
                {
                    context.LogException(ex, "MainActivity::doOnRegistered");
                } 
            });
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        // The id is kept both as the Sentry user and as a "user_id" tag.
        public void SetUserIdentifier(string id)
        {
            crashData["user_id"] = id;
            SentrySdk.ConfigureScope(scope => { scope.User = new SentryUser() { Id = id }; });
        }

        public void AddExtraData(string key, string value)
        {
            crashData[key] = value;
        }

        // Treats the exception as handled and tags the report with where it was caught.
        public void LogException(Exception e, string where)
        {
            LogException(e, true, new Dictionary<string, string>()
            {
                { "where", where }
            });
        }

        // Call-specific tags are applied before crashData, so a crashData key of the same name
        // wins. The tags stay on the scope after this call, and any Sentry failure is swallowed,
        // so logging never throws to the caller.
        public void LogException(Exception e, bool handled, IDictionary<string, string> customData = null)
        {
            Console.WriteLine(e);
            Console.WriteLine(customData);
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    if (customData is not null)
                    {
                        foreach (var key in new List<string>(customData.Keys))
                        {
                            scope.SetTag(key, customData[key]);
                        }
                    }
                    foreach (var crashDataPair in crashData)
                    {
                        scope.SetTag(crashDataPair.Key, crashDataPair.Value);
                    }
                });
                SentrySdk.CaptureException(e);
            }
            catch (Exception)
            {

            }
        }

        public int ConvertPixelsToDp(float pixelValue)
        {
            // The result is truncated, e.g. 1080 px at density 2.75 gives 392.7, which becomes
            // 392.
            return (int)(pixelValue / displayInfo.Density);
        }

        // Derives keyboard height as the gap between the display height and the bottom of the
        // visible frame, e.g. 2340 - 1500 = 840 px, which at density 3 is 280 dp. Exceptions are
        // swallowed, so a failed pass leaves the previous height.
        private void HandleOnGlobalLayout()
        {
            try
            {
                //Fix resizing for adjustResize with full-screen apps
                Android.Graphics.Point point = new Android.Graphics.Point();
                WindowManager.DefaultDisplay.GetSize(point);
                Android.Graphics.Rect r = new Android.Graphics.Rect();

                _mainView?.GetWindowVisibleDisplayFrame(r);

                System.Console.WriteLine("Handle on global layout" + point.Y.ToString() + "-" + r.Bottom.ToString());
                int heightDifference = point.Y - r.Bottom;

                System.Console.WriteLine("want to set keyboard height, raw pixels " + heightDifference.ToString());

                var keyboardService = DependencyService.Get<IKeyboardNotificationService>() as KeyboardNotificationService;

                if (keyboardService != null)
                {
                    var heightInDp = heightDifference / displayInfo.Density;

                    System.Console.WriteLine("kb: display density " + displayInfo.Density.ToString());
                    System.Console.WriteLine("kb: got dependency service " + keyboardService.Height.ToString() + " -> " + heightInDp.ToString());
                    // Acting only on a real change keeps OnKeyboardShowing from firing on every
                    // layout pass; a height of 0 marks the keyboard hidden.
                    if (Math.Abs(keyboardService.Height - heightInDp) > 0.000001)
                    {
                        keyboardService.Height = heightInDp;
                        keyboardService.IsShowing = keyboardService.Height > 0;
                        keyboardService.OnKeyboardShowing();
                        System.Console.WriteLine("kb height set to " + keyboardService.Height.ToString());
                    }
                }
            }
            catch
            {

            }
        }

        // Runs only on Android 8+ and creates three channels with the same name and description.
        // Only "local_notification" has its sound removed. Because this runs in every OnCreate,
        // existing ids are re-submitted, and Android keeps an existing channel's sound and
        // importance.
        private void CreateNotificationChannel()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {

                    var name = @"NotificationChannel";
                    var description = @"Channel for notification";
                    var channel = new NotificationChannel("local_notification", name, NotificationImportance.Default) { Description = description };

                    channel.SetSound(null, null);

                    var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                    notificationManager.CreateNotificationChannel(channel);
                    foreach (var id in new[] { "EVNEZA_REMOTE_NOTIFICATIONS", "EVNEZA_LOCAL_NOTIFICATIONS" })
                        notificationManager.CreateNotificationChannel(new NotificationChannel(id, name, NotificationImportance.Default) { Description = description });
                }
            }
            catch
            {

            }
        }

        // Constructs one instance of each listed System.Globalization calendar and discards it;
        // only the construction matters, and it runs on every OnCreate.
        static void InitCalendarCrashFix()
        {
            new System.Globalization.GregorianCalendar();
            new System.Globalization.HebrewCalendar();
            new System.Globalization.HijriCalendar();
            new System.Globalization.JapaneseCalendar();
            new System.Globalization.JapaneseLunisolarCalendar();
            new System.Globalization.KoreanCalendar();
            new System.Globalization.KoreanLunisolarCalendar();
            new System.Globalization.PersianCalendar();
            new System.Globalization.TaiwanCalendar();
            new System.Globalization.ThaiBuddhistCalendar();
        }
    }
}
