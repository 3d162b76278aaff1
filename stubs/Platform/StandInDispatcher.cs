/*
 * Stands in for the platform's UI-thread dispatcher, which MAUI on plain net10.0 lacks (MainThread
 * and a changed bound value throw without one): a single "main" thread that runs queued actions in
 * order, and timers that tick on it.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace RuneGains.StandInPlatform;

internal sealed class StandInDispatcherProvider : IDispatcherProvider
{
    private readonly StandInDispatcher dispatcher = new();

    public IDispatcher GetForCurrentThread() => dispatcher;
}

internal sealed class StandInDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> queue = [];
    private readonly Thread thread;

    public StandInDispatcher()
    {
        thread = new Thread(() =>
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true,
            Name = "Main"
        };
        thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new StandInDispatcherTimer(this);
}

internal sealed class StandInDispatcherTimer(IDispatcher dispatcher) : IDispatcherTimer
{
    private readonly IDispatcher dispatcher = dispatcher;
    private Timer? timer;

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning => timer is not null;

    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private void OnTick()
    {
        if (!IsRepeating)
        {
            Stop();
        }

        Tick?.Invoke(this, EventArgs.Empty);
    }
}
