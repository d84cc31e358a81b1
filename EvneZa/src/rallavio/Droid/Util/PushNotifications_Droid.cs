/*
 * Registers for Firebase push. On Android 13+ it requests notification permission when missing,
 * then asks Firebase for a token with SELTELIO.context as success listener, whose OnSuccess stores
 * and registers it. Failures go to App.ErrorTracker; Unregister does nothing.
 */
using System;
using rallavio.Droid.Util;
using rallavio.IClasses;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls;
using Firebase.Messaging;
using Android.Gms.Tasks;
using Android.Gms.Extensions;
using Android.Util;
using Android;
using Android.Content.PM;
using AndroidX.Core.View.Accessibility;
using Android.Content;
using Android.Views.Accessibility;
using rallavio.Util;
using EvneZa.Droid;
using Plugin.CurrentActivity;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace rallavio.Droid.Util
{
    public class PushNotifications_Droid : IPushNotifications
    {
        public void Register()
        {
            try
            {
                Console.WriteLine("Try register push token");
                // Nothing is requested unless this check returns true.
                if (GooglePlayServicesUtil.TestIfGooglePlayServicesIsInstalled())
                {
                    Console.WriteLine("Got play services");
                    string[] permissions =
                    {
                        Manifest.Permission.PostNotifications,
                    };
                    
                    // Tiramisu (API 33) is where posting notifications needs a runtime permission.
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Tiramisu)
                    {
                        Console.WriteLine("Need to request permissions");
                        if (com.sytenor.seltelio.SELTELIO.context.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
                        {

                            Console.WriteLine("Requesting permissions");
                            ((Android.App.Activity)com.sytenor.seltelio.SELTELIO.context).RequestPermissions(permissions, 0);
                            Console.WriteLine("Permission requested");
                        }
                    }

                    // The listener is whichever activity instance context currently holds.
                    FirebaseMessaging.Instance.GetToken().AddOnSuccessListener(com.sytenor.seltelio.SELTELIO.context);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not initialize push manager");
                Console.WriteLine(ex);
                App.ErrorTracker.LogException(ex, "PushNotifications_Droid:Register");
            }
        }

        public void Unregister()
        {
        }
    }
}
