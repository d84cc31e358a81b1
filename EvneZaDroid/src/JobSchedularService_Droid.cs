/*
 * Schedules local reminder notifications with the Android alarm service and keeps the pending jobs
 * in a JSON file that the constructor reloads. Schedule, CancelJob and CancelAll update the
 * in-memory PendingJobs list and rewrite the file after a change. All three build a job's
 * broadcast PendingIntent through CreateIntent, so a later cancel matches the earlier alarm. When
 * an alarm fires, AlarmReceiver turns the intent's extras into a notification that opens an
 * activity with the job's Id, EventId and Type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using Android.Net;
using rallavio.Services;
using Newtonsoft.Json;
using Xamarin.Forms;
using Java.Lang;

namespace EvneZa.Droid
{
    [Xamarin.Forms.Internals.Preserve(AllMembers =true)]
    public class JobSchedularService_Droid : INotificationJobSchedular
    {
        private readonly Context _context;
        private readonly AlarmManager _alarmManager;

        /// <summary>
        /// Stored in the ApplicationData folder; one file holds the whole PendingJobs list.
        /// </summary>
        readonly string cacheFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "alarm.json");
		
        /// <summary>
        /// Needs Forms.Context to be set. Without an alarm service, CancelAll and CancelJob return
        /// at once and Schedule returns false. A missing or unreadable cache starts the list empty.
        /// </summary>
        public JobSchedularService_Droid()
        {
            _context = Forms.Context;
            _alarmManager = _context.GetSystemService(Context.AlarmService) as AlarmManager;

            PendingJobs = ReadJsonCache() ?? new List<NotificationJob>();
        }
        #region JSON

        /// <summary>
        /// Returns null both when the file is missing and when its JSON cannot be parsed, and the
        /// constructor turns that into an empty list.
        /// </summary>
        protected List<NotificationJob> ReadJsonCache()
        {
            if (!File.Exists(cacheFile))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<List<NotificationJob>>(File.ReadAllText(cacheFile));
            }
            catch (System.Exception) { }

            return null;
        }

        /// <summary>
        /// Creates the cache file when it does not exist yet, otherwise rewrites it. Write errors are
        /// swallowed.
        /// </summary>
        protected void WriteJsonCache()
        {
            if (!File.Exists(cacheFile))
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));

            try
            {
                File.WriteAllText(cacheFile, JsonConvert.SerializeObject(PendingJobs));
            }
            catch (System.Exception) { }
        }
        #endregion

        public List<NotificationJob> PendingJobs { get; protected set; }

        /// <summary>
        /// Iterates over a copy so entries can be removed from PendingJobs during the loop. Each
        /// job's alarm is cancelled before the job is removed, and the cache is rewritten once at
        /// the end.
        /// </summary>
        public void CancelAll()
        {
            if (_alarmManager == null || PendingJobs == null)
                return;

            foreach (var job in PendingJobs.ToList())
            {
                if (PendingJobs.Any(p => p.Id == job.Id))
                {
                    var alarmIntent = CreateIntent(job);
                    _alarmManager.Cancel(alarmIntent);
                    PendingJobs.Remove(job);
                }
            }

            WriteJsonCache();
        }

        /// <summary>
        /// Looks for a pending job with the same Id, and only then cancels the alarm, removes the
        /// job and rewrites the cache.
        /// </summary>
        public void CancelJob(NotificationJob job)
        {
            if (_alarmManager == null)
                return;

            if (PendingJobs.Any(p => p.Id == job.Id))
            {
                var alarmIntent = CreateIntent(job);
                _alarmManager.Cancel(alarmIntent);
                PendingJobs.Remove(job);

                WriteJsonCache();
            }
        }

        /// <summary>
        /// Returns false without setting an alarm when the alarm service is missing or RunOn has
        /// already passed, and a job in the past is also dropped from the list. For an Id that is
        /// already pending, the old alarm is cancelled and the stored job's fields are overwritten
        /// in place, so rescheduling keeps a single entry per Id.
        /// </summary>
        public bool Schedule(NotificationJob job)
        {
            if (_alarmManager == null)
                return false;

            // RunOn is compared with UTC now, so it must be a UTC time. The delay is then added to
            // the Java wall clock: a RunOn 90 seconds ahead gives a trigger at CurrentTimeMillis
            // plus 90000.
            var span = job.RunOn - DateTime.UtcNow;

            if (span.TotalMilliseconds < 0)
            {
                PendingJobs.Remove(job);
                WriteJsonCache();
                return false;
            }

            var exisiting = PendingJobs.FirstOrDefault(j => j.Id == job.Id);
            if (exisiting == null)
            {
                exisiting = job;
                PendingJobs.Add(exisiting);
            }
            else
            {
                _alarmManager.Cancel(CreateIntent(job));
                exisiting.EventId = job.EventId;
                exisiting.RunOn = job.RunOn;
                exisiting.Message = job.Message;
                exisiting.Title = job.Title;
                exisiting.Type = job.Type;
            }

            WriteJsonCache();

            var pendingIntent = CreateIntent(exisiting);

            // From API 23 the alarm wakes the device and may fire while it is idle; older versions
            // use a plain RTC alarm, which does not wake the device.
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                _alarmManager.SetAndAllowWhileIdle(AlarmType.RtcWakeup, JavaSystem.CurrentTimeMillis() + (long)span.TotalMilliseconds, pendingIntent);
            }
            else
            {
                _alarmManager.Set(AlarmType.Rtc, JavaSystem.CurrentTimeMillis() + (long)span.TotalMilliseconds, pendingIntent);
            }

            return true;
        }

        /// <summary>
        /// The data URI and the request code both carry job.Id, so each job gets its own
        /// PendingIntent, and rebuilding it for the same Id matches the one already registered.
        /// UpdateCurrent refreshes the extras when a job is rescheduled.
        /// </summary>
        protected PendingIntent CreateIntent(NotificationJob job)
        {
            var alarmIntent = new Intent(_context, typeof(AlarmReceiver));
            alarmIntent.SetData(Android.Net.Uri.Parse("custom://" + job.Id));
            alarmIntent.SetAction("EvnezaAlarm");
            alarmIntent.PutExtra("Type", job.Type);
            alarmIntent.PutExtra("EventId", job.EventId);
            alarmIntent.PutExtra("Id", job.Id);
            alarmIntent.PutExtra("title", job.Title);
            alarmIntent.PutExtra("message", job.Message);
            var pendingIntent = PendingIntent.GetBroadcast(_context, job.Id, alarmIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            return pendingIntent;
        }
    }

    [BroadcastReceiver]
    public class AlarmReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Runs when an alarm fires. Tapping the notification opens the activity with SingleTop and
        /// passes Id, EventId and Type, each 0 when the alarm intent lacks it.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            // Time to go, so fire the notification
            var message = intent.GetStringExtra("message");
            var title = intent.GetStringExtra("title");

            Intent _intent = new Intent(context, typeof(com.sytenor.seltelio.SELTELIO));
            _intent.PutExtra("Id", intent.GetIntExtra("Id", 0));
            _intent.PutExtra("EventId", intent.GetIntExtra("EventId", 0));
            _intent.PutExtra("Type", intent.GetIntExtra("Type", 0));
            _intent.SetFlags(ActivityFlags.SingleTop);

            var pendingIntent = PendingIntent.GetActivity(context, 0, _intent, PendingIntentFlags.Immutable | PendingIntentFlags.CancelCurrent);

            var uri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);

            const string channelId = "evneza_alarm";
            // Notification channels exist only from API 26, and creating a channel with an
            // existing id does not add a second channel, so this runs safely on every alarm.
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                var channel = new NotificationChannel(channelId, "Reminders", NotificationImportance.Default);
                NotificationManager.FromContext(context).CreateNotificationChannel(channel);
            }

            var builder = new NotificationCompat.Builder(context, channelId)
            .SetExtras(_intent.Extras)
            .SetAutoCancel(true)
            .SetContentTitle(title)
            .SetContentText(message)
            .SetSound(uri)
            .SetSmallIcon(Resource.Drawable.t_Icon);
            builder.SetDefaults((int)NotificationDefaults.All);
            builder.SetContentIntent(pendingIntent);
            var notification = builder.Build();
            var notificationManager = NotificationManager.FromContext(context);

            // All reminders share notification id 4326, so a new reminder replaces one that is
            // still shown.
            notificationManager.Notify(4326, notification);
        }
    }
}
