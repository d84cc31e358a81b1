/*
 * Android side of the keyboard notification service. Callers set the keyboard height and
 * visibility, and the service raises KeyboardShowing with those values on request. It can also
 * hide the soft keyboard for the current activity. SizeTools converts between sizes and pixels
 * using a shared static Density, which must be set before either method is called.
 */
using System;
using rallavio.Services;
using Android.Content;
using Android.Views.InputMethods;
using com.sytenor.seltelio;

namespace EvneZa.Droid
{
    public class KeyboardNotificationService : IKeyboardNotificationService
    {

        public double Height { get; set; }
        public bool IsShowing { get; set; }

        public event EventHandler<KeyboardHeightEventArgs> KeyboardShowing;

        /// <summary>
        /// Raises the event with whatever Height and IsShowing hold at that moment, so callers set
        /// those properties first. With no subscribers nothing happens.
        /// </summary>
        public void OnKeyboardShowing()
        {
            if (KeyboardShowing != null)
                KeyboardShowing(this, new KeyboardHeightEventArgs(Height, IsShowing));
        }

        public void HideKeyboard()
        {
            var activity = SELTELIO.context;
            if (activity == null)
                return;

            var mgr = SELTELIO.context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (mgr == null)
                return;
            
            var token = activity.CurrentFocus?.WindowToken;
            mgr.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
            activity.Window.DecorView.ClearFocus();
        }
        
    }

    class SizeTools
    {
        public static float Density;

        public static int toPixels(float size)
        {
            // Adding 0.5 before truncating rounds positive values to the nearest pixel: with
            // Density 2.625, size 10 gives 26.25 + 0.5 = 26.75, which becomes 26.
            var ret = (int)(size * Density + 0.5f);
            return ret;
        }

        public static float fromPixels(int size)
        {
            return size / Density;
        }
    }
}
