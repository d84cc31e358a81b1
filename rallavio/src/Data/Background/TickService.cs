/*
 * Pushes periodic ticks to every event in RootModel.Root.Events: one dispatcher timer calls
 * TickSecond each second, another calls TickMinute each minute, and each call is queued to the
 * main thread. Neither timer runs until Start; Pause stops both, and Instance hands out one shared
 * copy.
 */
using rallavio.Models;
using System;

namespace rallavio.Data.Background
{
    public class TickService
    {

        /// <summary>
        /// Built lazily on the first read of Instance, and construction needs Application.Current
        /// to be set by then.
        /// </summary>
        private static TickService _instance;
        public static TickService Instance
        {
            get
            {
                if (_instance is null)
                    _instance = new TickService();

                return _instance;
            }
        }

        Microsoft.Maui.Dispatching.IDispatcherTimer timer;
        Microsoft.Maui.Dispatching.IDispatcherTimer minTimer;

        public TickService()
        {
            timer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (object s, EventArgs args) =>
            {
                // Root and Events are re-read on every tick, so later changes are seen and a
                // missing root simply skips that tick.
                if (RootModel.Root is not null && RootModel.Root.Events is not null)
                {
                    
                    foreach (Event e in RootModel.Root.Events)
                    {
                        // Each event gets its own queued call, so its TickSecond runs after this
                        // loop has finished, not during it.
                        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            e.TickSecond();
                        });
                    }
                        
                }
            };

            minTimer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
            minTimer.Interval = TimeSpan.FromSeconds(60);
            minTimer.Tick += (object s, EventArgs args) =>
            {
                if (RootModel.Root is not null && RootModel.Root.Events is not null)
                {

                    foreach (Event e in RootModel.Root.Events)
                    {
                        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            e.TickMinute();
                        });
                    }

                }
            };
        }

        public void Pause()
        {
            timer.Stop();
            minTimer.Stop();
        }

        public void Start()
        {
            minTimer.Start();
            timer.Start();
        }
    }
}
