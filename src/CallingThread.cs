using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
/// <summary>
/// A single-threaded event loop on a background thread of its own. It is the
/// SynchronizationContext of that thread, so an await on the loop resumes on the loop.
/// </summary>
public sealed class CallingThread : SynchronizationContext
{
    private static readonly Lazy<CallingThread> __default = new Lazy<CallingThread>(() => new CallingThread());

    private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

    private CallingThread()
    {
        new Thread(Run) { IsBackground = true, Name = "CallingThread" }.Start();
    }

    /// <summary>
    /// The loop the caller runs on; on any other thread, the process's default loop.
    /// </summary>
    public static new CallingThread Current => SynchronizationContext.Current as CallingThread ?? __default.Value;

    /// <summary>
    /// Runs the action on the loop, after what is already queued.
    /// </summary>
    public void Post(Action action) => _queue.Add(action);

    /// <summary>
    /// Runs the callback on the loop, after what is already queued.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

    /// <summary>
    /// Runs the action once on the loop after the delay.
    /// </summary>
    public void AddOneShotTimer(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.WriteWarning($"[callingthread] action failed: {e}");
            }
        }
    }
}

/// <summary>
/// An event whose handlers each run on the CallingThread that added them.
/// </summary>
public struct CallingThreadEvent<T> where T : class
{
    private List<(T handler, CallingThread thread)> _handlers;

    /// <summary>
    /// Adds a handler, to run on the caller's CallingThread.
    /// </summary>
    public void Add(T handler)
    {
        if (_handlers == null) Interlocked.CompareExchange(ref _handlers, new List<(T, CallingThread)>(), null);
        lock (_handlers)
        {
            _handlers.Add((handler, CallingThread.Current));
        }
    }

    /// <summary>
    /// Removes the handler added last that equals the given one.
    /// </summary>
    public void Remove(T handler)
    {
        if (_handlers == null) return;
        lock (_handlers)
        {
            var i = _handlers.FindLastIndex(x => x.handler.Equals(handler));
            if (i >= 0) _handlers.RemoveAt(i);
        }
    }

    /// <summary>
    /// Posts the call of each handler to its CallingThread.
    /// </summary>
    public void Invoke(Action<T> call)
    {
        if (_handlers == null) return;
        List<(T handler, CallingThread thread)> handlers;
        lock (_handlers)
        {
            handlers = _handlers.ToList();
        }
        foreach (var (handler, thread) in handlers)
        {
            thread.Post(() => call(handler));
        }
    }
}
}
