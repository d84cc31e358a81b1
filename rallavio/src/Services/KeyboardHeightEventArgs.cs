/*
 * Keyboard event data whose Height and Showing are fixed at construction and settable only by
 * subclasses, while Extra is freely settable.
 */
using System;

namespace rallavio.Services
{
    public class KeyboardHeightEventArgs : EventArgs
    {
        public KeyboardHeightEventArgs(double height, bool showing)
        {
            Height = height;
            Showing = showing;
        }
        public double Height
        {
            get;
            protected set;
        }
        public Boolean Showing
        {
            get;
            protected set;
        }
        public double Extra
        {
            get;
            set;
        }
    }
}
