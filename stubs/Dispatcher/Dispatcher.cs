/*
 * Stand-in for WPF's Dispatcher (System.Windows.Threading.Dispatcher), which exists on Windows
 * only; compiled into the tests alone, so that SoftphoneSession runs there. Like a UI thread's
 * dispatcher, it runs the actions it is given one at a time, in order, on one thread of its own,
 * and code that awaits on that thread resumes there.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading;

public sealed class Dispatcher
{
    private readonly BlockingCollection<Action> _queue = new();

    public Dispatcher()
    {
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherContext(this));
            foreach (var action in _queue.GetConsumingEnumerable())
                action();
        }) { IsBackground = true }.Start();
    }

    public void BeginInvoke(Action action) => _queue.Add(action);

    private sealed class DispatcherContext(Dispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.BeginInvoke(() => callback(state));
    }
}
