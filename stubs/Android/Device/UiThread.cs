// Stands in for the phone's main thread: one thread working off a queue, with MAUI's dispatcher and timers on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<(Action Work, bool Quiet)> queue = new();
    readonly Thread thread;
    long last = Environment.TickCount64, work;
    bool running;

    public UiThread()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (a, quiet) in queue.GetConsumingEnumerable())
            {
                running = !quiet;
                try { a(); }
                catch (Exception e) { Crash(e); }
                if (!quiet) { last = Environment.TickCount64; work++; }
                running = false;
            }
        }) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    // An exception nothing catches on the main thread ends the app, as on Android.
    public static void Crash(Exception e)
    {
        Console.WriteLine("[crash] " + e);
        Environment.Exit(1);
    }

    public bool IsMain => Thread.CurrentThread == thread;
    public long Work => work;
    public bool Idle(int ms) => queue.Count == 0 && !running && Environment.TickCount64 - last >= ms;

    public Task<T> Run<T>(Func<T> f, bool quiet = false)
    {
        var t = new TaskCompletionSource<T>();
        queue.Add((() => { try { t.SetResult(f()); } catch (Exception e) { t.SetException(e); } }, quiet));
        return t.Task;
    }

    public Task Run(Action a) => Run(() => { a(); return 0; });

    public override void Post(SendOrPostCallback d, object state) => queue.Add((() => d(state), false));
    public override void Send(SendOrPostCallback d, object state) { if (IsMain) d(state); else Run(() => d(state)).Wait(); }
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => !IsMain;
    public bool Dispatch(Action action) { queue.Add((action, false)); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher GetForCurrentThread() => this;

    // Ticks run on the main thread but don't count as the app being busy.
    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer t;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => t != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            System.Threading.Timer me = null;
            me = t = new(_ => ui.queue.Add((() =>
            {
                if (t != me) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, true)), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            t?.Dispose();
            t = null;
        }
    }
}
