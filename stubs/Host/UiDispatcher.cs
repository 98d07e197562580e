// Part of the stand-in host for Windows (see AppHost.cs): the UI thread and its timers.
using System.Diagnostics;

namespace Mortar.Host;

/// <summary>The app's one UI thread: runs posted actions in order, and timer ticks when they fall due, in real time.</summary>
public sealed class UiDispatcher : IDispatcher, IDispatcherProvider, IDisposable
{
    readonly Thread _thread;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly PriorityQueue<Action, (TimeSpan Due, long Order)> _queue = new();
    readonly Action<Exception> _onError;
    long _order;
    bool _stopped;

    public UiDispatcher(Action<Exception> onError)
    {
        _onError = onError;
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>This dispatcher on the UI thread, none elsewhere.</summary>
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_queue)
        {
            if (_stopped) return false;
            _queue.Enqueue(action, (_clock.Elapsed + delay, _order++));
            Monitor.Pulse(_queue);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>Runs <paramref name="func"/> on the UI thread and waits for its result or its exception.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Dispatch(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }))
            throw new ObjectDisposedException(nameof(UiDispatcher));
        return done.Task.GetAwaiter().GetResult();
    }

    void Run()
    {
        while (true)
        {
            Action action;
            lock (_queue)
            {
                while (true)
                {
                    if (_stopped) return;
                    if (!_queue.TryPeek(out _, out var next))
                    {
                        Monitor.Wait(_queue);
                        continue;
                    }
                    var wait = next.Due - _clock.Elapsed;
                    if (wait <= TimeSpan.Zero) break;
                    Monitor.Wait(_queue, wait);
                }
                action = _queue.Dequeue();
            }
            try { action(); }
            catch (Exception e) { _onError(e); }
        }
    }

    public void Dispose()
    {
        lock (_queue)
        {
            _stopped = true;
            Monitor.Pulse(_queue);
        }
        if (IsDispatchRequired) _thread.Join();
    }

    /// <summary>A timer whose ticks run on the UI thread; Stop drops the tick already queued.</summary>
    sealed class UiTimer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        int _run;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++_run);
        }

        public void Stop()
        {
            IsRunning = false;
            _run++;
        }

        void Schedule(int run) => dispatcher.DispatchDelayed(Interval, () =>
        {
            if (run != _run) return;
            IsRunning = IsRepeating;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRepeating && run == _run) Schedule(run);
        });
    }
}
