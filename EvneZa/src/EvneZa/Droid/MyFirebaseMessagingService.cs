/*
 * Receives Firebase Cloud Messaging events. A new registration token is handed to the main
 * activity. Each incoming message is logged and, if it carries a notification payload, shown as a
 * system notification whose tap opens the main activity with the message's data, body and id. The
 * id from the data payload also serves as the notification id, and the main activity is told about
 * the message through doOnMessageReceive. Both callbacks reach the activity through the static
 * SELTELIO.context, so that part is skipped while it is null.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Util;
using AndroidX.Core.App;
using com.sytenor.seltelio;
using Firebase.Messaging;
using System.Linq;


namespace EvneZa.Droid
{
    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" ,"com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMsgService";

        // If the activity is not set yet, the token is dropped rather than kept here for later.
        public override void OnNewToken(string s)
        {
            if (SELTELIO.context != null)
                SELTELIO.context.OnSuccess(s);
        }


        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);
            var notification = message.GetNotification();            
            if (notification != null)
            {
                Log.Debug(TAG, "Notification Message Body: " + notification.Body);
            }

            SendNotification(message);
        }

        void SendNotification(RemoteMessage message)
        {
            var data = message.Data;
            string seltelio_data = "{}", seltelio_id = "0";
            // TryGetValue sets the out variable to null when the key is absent, which overwrites
            // the defaults above. A missing id is reset to 0 just below, but seltelio_data stays
            // null.
            data.TryGetValue(SELTELIO.NOTIFICATION_DATA_KEY, out seltelio_data);
            data.TryGetValue(SELTELIO.NOTIFICATION_ID_KEY, out seltelio_id);


            if (string.IsNullOrWhiteSpace(seltelio_id))
                seltelio_id = "0";
            
                        
            var notification = message.GetNotification();
            // Data-only messages stop here, so no notification is shown and the activity is not
            // told about them.
            if (notification == null)
                return; // lets exit


            Intent intent = new Intent(this, typeof(SELTELIO));
            intent.AddFlags(ActivityFlags.NewTask);
            intent.PutExtra(SELTELIO.NOTIFICATION_DATA_KEY, seltelio_data);
            intent.PutExtra(SELTELIO.NOTIFICATION_BODY_KEY, notification.Body);
            intent.PutExtra(SELTELIO.NOTIFICATION_ID_KEY, seltelio_id);

            // OneShot makes the tap intent usable once; each remote notification gets its own
            // request code so its tap intent carries its own data.
            var pendingIntent = PendingIntent.GetActivity(this, System.Environment.TickCount, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            
            var defaultSoundUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);


            //For building the notification object.
            var notificationBuilder = new NotificationCompat.Builder(this, "EVNEZA_REMOTE_NOTIFICATIONS")
                                                            .SetSmallIcon(Resource.Drawable.notification_alt)
                                                            .SetContentTitle(notification.Title)
                                                            .SetContentText(notification.Body)
                                                            .SetAutoCancel(true)                                // Dismisses the notification when clicked
                                                            .SetSound(defaultSoundUri)
                                                            .SetContentIntent(pendingIntent);
            
            NotificationManager notificationManager = NotificationManager.FromContext(this);
            
            Log.Debug(TAG, "Show Notification " + seltelio_id + " from MyFirebaseMessagingService");            
            // int.Parse needs the id to be a decimal integer. Posting again with an id that is
            // already shown replaces that notification instead of adding a second one.
            notificationManager.Notify(int.Parse(seltelio_id), notificationBuilder.Build());
            
            SELTELIO.context?.doOnMessageReceive(seltelio_data, notification.Body, false);
        }
    }

}
