using System;

namespace rallavio.Services
{
    public interface IKeyboardNotificationService
    {
        /// <summary>
        /// Subscribe for show events, or poll Height and IsShowing for current state.
        /// </summary>
        public event EventHandler<KeyboardHeightEventArgs> KeyboardShowing;

        //
        // Summary:
        //     Gets the height of the keyboard in device independent pixels.
        public double Height { get; }
        //
        // Summary:
        //     Gets a value indicating whether the keyboard is showing.
        //
        // Value:
        //     true if the keyboard is showing; otherwise, false
        public bool IsShowing { get; }

        public void HideKeyboard();
    }
}
