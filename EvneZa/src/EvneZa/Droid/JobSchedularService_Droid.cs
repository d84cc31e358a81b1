using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using com.sytenor.seltelio;
using rallavio.Services;
using Newtonsoft.Json;
using System;

namespace EvneZa.Droid
{
    /// <summary>
    /// Keeps scheduled reminders both as system alarms and as a JSON list on disk, so jobs survive
    /// a restart and can be cancelled or replaced later by Id.
    /// </summary>
    public class JobSchedularService_Droid : INotificationJobSchedular
    {
        private readonly Context _context;
        private readonly AlarmManager _alarmManager;            
        /// <summary>
        /// The cache lives in the app data folder; every change to PendingJobs rewrites the whole
        /// file.
        /// </summary>
        private readonly string cacheFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "alarm.json");

        public JobSchedularService_Droid()
        {
            _context = SELTELIO.context;
            _alarmManager = _context.GetSystemService(Context.AlarmService) as AlarmManager;

            // Load all the jobs if and when we boot
            PendingJobs = ReadJsonCache() ?? new List<NotificationJob>();
        }

        /// <summary>
        /// Returns null when the file is absent or cannot be parsed; read and parse errors are
        /// swallowed.
        /// </summary>
        protected List<NotificationJob> ReadJsonCache()
        {
            // Read an array of alerts from file
            if (File.Exists(cacheFile))
            {
                try
                {
                    var contents = File.ReadAllText(cacheFile);
                    var array = JsonConvert.DeserializeObject<List<NotificationJob>>(contents);
                    return array;
                }
                catch (Exception ex)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Write failures are swallowed, so the on-disk list can fall behind the in-memory one.
        /// </summary>
        protected void WriteJsonCache()
        {
            // Write an array of alerts to file
            try
            {
                File.WriteAllText(cacheFile, JsonConvert.SerializeObject(PendingJobs));                    
            }
            catch (Exception ex)
            {
            }
        }


        public List<NotificationJob> PendingJobs { get; protected set; }


        public void CancelAll()
        {
            if (_alarmManager == null || PendingJobs == null)
                return; // Lets not continue        

            // Go through all events in our jobs and cancel them
            foreach (var job in PendingJobs.ToList())
            {
                // Iterating a copy lets jobs be removed from PendingJobs inside the loop without
                // invalidating the enumerator.
                var exists = PendingJobs.Any(p => p.Id == job.Id);
                if (exists)
                {
                    // Lets see if it is still in our pending calendar notifications
                    var intent = CreateIntent(job);
                    // The cancel only matches the registered alarm if CreateIntent builds the same
                    // data, action and request code used when scheduling.
                    _alarmManager.Cancel(intent);

                    // remove from our pending calendar notifications
                    PendingJobs.Remove(job);
                }
            }

            WriteJsonCache();
        }


        public void CancelJob(NotificationJob job)
        {
            if (_alarmManager == null)
                return; // Lets not continue
                        
            // Matches by Id, but Remove below uses the list's own equality, so a different
            // instance with the same Id may stay in the list.
            var exists = PendingJobs.Any(p => p.Id == job.Id);
            if (exists)
            {
                // Lets see if it is still in our pending calendar notifications
                var intent = CreateIntent(job);
                _alarmManager.Cancel(intent);

                // Remove this job
                PendingJobs.Remove(job);
                WriteJsonCache();
            }            
        }

        public bool Schedule(NotificationJob job)
        {
            if (_alarmManager == null)
                return false;   // Lets not continue

            // RunOn is compared against UtcNow, so it is expected in UTC; a local time would shift
            // the alarm by the UTC offset.
            var interval = job.RunOn - DateTime.UtcNow;
            // A job already in the past is dropped rather than fired immediately, and the caller
            // gets false.
            if (interval.TotalMilliseconds < 0)
            {
                // the time has past, simply remove our event with this key and return
                this.PendingJobs.Remove(job);                
                WriteJsonCache();
                return false;
            }

            // Lets see if needs to be added or replaced
            var saved = PendingJobs.FirstOrDefault(j => j.Id == job.Id);
            // One alarm per Id: a known Id updates the stored job in place instead of adding a
            // duplicate entry.
            if (saved == null)
            {
                // Lets add our job
                saved = job;
                this.PendingJobs.Add(saved);
            }
            else
            {
                // Lets cancel our pending job, because we will rescehdule this one job                
                _alarmManager.Cancel(CreateIntent(job));

                // Lets update our data source, without adding a new notification
                saved.EventId = job.EventId;
                saved.RunOn = job.RunOn;
                saved.Message = job.Message;
                saved.Title = job.Title;
                saved.Type = job.Type;
            }

            WriteJsonCache();

            // Register our intent to start on upcoming alarm, using a Unique observer
            var pendingIntent = CreateIntent(saved);

            // Finally rehistser our notification request            
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                // The delay is added to the Java clock rather than passing RunOn, e.g. RunOn 10
                // minutes ahead gives now plus 600000 ms.
                _alarmManager.SetAndAllowWhileIdle(AlarmType.RtcWakeup, Java.Lang.JavaSystem.CurrentTimeMillis() + (long) interval.TotalMilliseconds, pendingIntent);
            }
            else
            {
                _alarmManager.Set(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + (long)interval.TotalMilliseconds, pendingIntent);
            }

            return true;
            
        }


        /// <summary>
        /// Builds the broadcast identity of a job; the Id appears in both the data URI and the
        /// request code, so each Id maps to its own PendingIntent.
        /// </summary>
        protected PendingIntent CreateIntent(NotificationJob job)
        {
            var intent = new Intent(_context, typeof(AlarmReceiver));
            intent.SetData(Android.Net.Uri.Parse("custom://" + job.Id.ToString()));
            intent.SetAction("EvnezaAlarm");

            intent.PutExtra("Type", job.Type);
            intent.PutExtra("EventId", job.EventId);
            intent.PutExtra("Id", job.Id);
            intent.PutExtra("title", job.Title);
            intent.PutExtra("message", job.Message);

            // UpdateCurrent refreshes the extras of an existing PendingIntent with the same
            // identity instead of creating a second one.
            return PendingIntent.GetBroadcast(_context, job.Id, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }        
    }


    [BroadcastReceiver]
    public class AlarmReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Turns a fired alarm into a local notification that opens the main activity with the
        /// job's Id, EventId and Type.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            var message = intent.GetStringExtra("message");
            var title = intent.GetStringExtra("title");

            var intentArgs = new Intent(context, typeof(SELTELIO));
            intentArgs.PutExtra("Id", intent.GetIntExtra("Id", 0));
            intentArgs.PutExtra("EventId", intent.GetIntExtra("EventId", 0));
            intentArgs.PutExtra("Type", intent.GetIntExtra("Type", 0));
            intentArgs.SetFlags(ActivityFlags.NewTask);

            // we launch first to our main activity and pass the arguments received from notofication            
            var pendingIntent = PendingIntent.GetActivity(context, 0, intentArgs, PendingIntentFlags.CancelCurrent | PendingIntentFlags.Immutable);

            var defaultSoundUri = Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification);

            var builder = new AndroidX.Core.App.NotificationCompat.Builder(context, "EVNEZA_LOCAL_NOTIFICATIONS")
                                                                    .SetExtras(intentArgs.Extras)
                                                                    .SetAutoCancel(true)                        //Dismiss from notif. area when clicked
                                                                    .SetContentTitle(title)
                                                                    .SetContentText(message)
                                                                    .SetSound(defaultSoundUri)                  // Sound
                                                                    .SetSmallIcon(Resource.Drawable.notification);            //Small ICON
           
            builder.SetDefaults((int)NotificationDefaults.All);
            builder.SetContentIntent(pendingIntent);

            Notification notification = builder.Build();
            NotificationManager notificationManager = NotificationManager.FromContext(context);

            // A fixed notification id means a newer reminder replaces the one already shown rather
            // than stacking.
            notificationManager.Notify(4326, notification);
        }
    }
}
