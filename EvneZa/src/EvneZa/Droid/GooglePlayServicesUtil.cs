/*
 * Reports whether Google Play services can be used on this device by asking GoogleApiAvailability
 * about the application context, and treats only a Success result as available.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gms.Common;
using System.Threading.Tasks;
using Android.Util;
using Android.Gms.Common.Apis;
using Android.Gms.Tasks;
using Plugin.CurrentActivity;
using AndroidX.Core.App;
using Android.Content;
using AndroidApp = Android.App.Application;
using Task = System.Threading.Tasks.Task;

namespace EvneZa.Droid
{
    public static class GooglePlayServicesUtil
    {
        public static bool TestIfGooglePlayServicesIsInstalled()
        {
            int queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(AndroidApp.Context);
            // Any other status code, such as missing, disabled or needing an update, gives false.
            if (queryResult == ConnectionResult.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
