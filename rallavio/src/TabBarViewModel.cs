/*
 * Holds the bindable state of one tab: the Value that Activate compares with Equals, the IsActive
 * flag that Activate sets, a visibility flag that starts true, and an optional Command that
 * TabBarCV runs after activating the tab. Every setter goes through SetProperty.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace rallavio
{
    public class TabBarViewModel<T> : BindableBase
    {
        private T _value;
        public T Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }

        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set { SetProperty(ref _isActive, value); }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }

        private Command _command;
        public Command Command
        {
            get { return _command; }
            set { SetProperty(ref _command, value); }
        }


        public TabBarViewModel()
        {
        }

    }

}
