/*
 * An ICommand that runs a synchronous or asynchronous handler with the command parameter. It
 * ignores calls made while a run is in progress or within one second after the previous run
 * finished. Changing the private state properties raises CanExecuteChanged so bound controls
 * re-query.
 */
using System.Windows.Input;

namespace rallavio.Util
{
    public class DebounceCommand<T> : ICommand
    {
        private readonly Action<T> _action;
        private readonly Func<T, Task> _asyncAction;
        private DateTime _lastExecuted;
        private bool _isExecuting;

        DateTime LastExecuted
        {
            get
            {
                return _lastExecuted;
            }

            set
            {
                _lastExecuted = value;
                RaiseCanExecuteChanged();
            }
        }

        bool IsExecuting
        {
            get
            {
                return _isExecuting;
            }

            set
            {
                _isExecuting = value;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler CanExecuteChanged;

        public DebounceCommand(Action<T> action)
        {
            _action = action;
        }

        public DebounceCommand(Func<T, Task> asyncAction)
        {
            _asyncAction = asyncAction;
        }
        /// <summary>
        /// Only the in-progress flag is checked here; the one-second window is enforced inside
        /// Execute, so a bound control stays enabled during it.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return !_isExecuting;
        }

        public async void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                // LastExecuted is set after the handler returns, so a run ending at 10:00:00.5
                // blocks calls until 10:00:01.5; the default initial value lets the first call
                // through.
                if ((DateTime.Now - _lastExecuted).TotalMilliseconds > 1000)
                {
                    IsExecuting = true;

                    // Which delegate is set depends on the constructor used.
                    if(_action != null){
                        _action((T)parameter);
                    } else {
                        await _asyncAction((T)parameter);
                    }
                    LastExecuted = DateTime.Now;

                    IsExecuting = false;
                }
            }
        }
    }
}
