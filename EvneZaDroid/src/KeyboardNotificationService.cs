/*
 * Keeps the keyboard height and visibility that other code sets, raises KeyboardShowing with those
 * values on request, and can hide the soft keyboard for the current activity.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using rallavio;
using rallavio.Services;
using Xamarin.Forms;
using Task = System.Threading.Tasks.Task;
using Activity = Android.App.Activity;

namespace EvneZa.Droid
{
    public class KeyboardNotificationService : IKeyboardNotificationService
    {
        public double Height { get; set; }
        public bool IsShowing { get; set; }

        public event EventHandler<KeyboardHeightEventArgs> KeyboardShowing;

        /// <summary>
        /// Reports whatever Height and IsShowing hold at the moment of the call; nothing here
        /// measures the keyboard.
        /// </summary>
        public void OnKeyboardShowing()
        {
            KeyboardShowing?.Invoke(this, new KeyboardHeightEventArgs(Height, IsShowing));
        }

        public void HideKeyboard()
        {
            var context = Forms.Context as Activity;
            if (context == null) return;

            if (!(Forms.Context.GetSystemService(Android.Content.Context.InputMethodService) is InputMethodManager inputManager))
                return;

            // With no focused view the token is null; DecorView focus is cleared afterwards either
            // way.
            var windowToken = context.CurrentFocus?.WindowToken;
            inputManager.HideSoftInputFromWindow(windowToken, HideSoftInputFlags.None);
            context.Window.DecorView.ClearFocus();

        }
    }
}
