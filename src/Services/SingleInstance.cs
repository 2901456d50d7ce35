/*
 * Keeps one copy of the app running by holding a named mutex created as owned. A later launch that
 * finds the mutex already exists signals a named auto-reset event and gets null back. The owning
 * copy's background thread polls that event every 500 ms and raises Activated on that thread, not
 * the UI thread, so handlers must marshal to the UI themselves. Dispose stops the watcher and
 * releases both handles.
 */
using System.Threading;

namespace Valnetix.Desktop.Services;

/// <summary>
/// Одна копия Valnetix.exe на пользователя. Второй запуск не создаёт новое окно — поднимает
/// существующее.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix puts both names in the current Windows session's namespace.
    /// </summary>
    private const string MutexName = @"Local\Valnetix.Desktop.SingleInstance";
    private const string EventName = @"Local\Valnetix.Desktop.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly Thread _watcher;
    /// <summary>
    /// Set only through the constructor, and cleared by the first Dispose so that later calls do
    /// nothing.
    /// </summary>
    private bool _owned;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Вызывается, когда запускается второй экземпляр и просит поднять окно.</summary>
    public event Action? Activated;

    private SingleInstance(Mutex mutex, EventWaitHandle activate)
    {
        _mutex = mutex;
        _activate = activate;
        _owned = true;
        _watcher = new Thread(Watch) { IsBackground = true, Name = "Valnetix.Desktop.Activate" };
    }

    public static SingleInstance? TryAcquire()
    {
        bool created;
        // When created is false, initiallyOwned is ignored and this copy does not hold the mutex.
        var mutex = new Mutex(initiallyOwned: true, MutexName, out created);
        if (!created)
        {
            // Ещё один экземпляр уже работает — сообщаем ему и уходим.
            mutex.Dispose();
            try
            {
                // Opening can fail if the first copy has created the mutex but not yet the event,
                // which happens in TryAcquire between these two steps.
                using var existing = EventWaitHandle.OpenExisting(EventName);
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Гонка: первый экземпляр ещё не создал событие. Просто выходим.
            }

            return null;
        }

        // Auto-reset means each wait consumes one signal, and several launches before the next
        // wait wake the watcher only once.
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        var instance = new SingleInstance(mutex, activate);
        instance._watcher.Start();
        return instance;
    }

    private void Watch()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // The timeout lets the loop re-check cancellation even when no signal arrives.
                if (_activate.WaitOne(500))
                {
                    Activated?.Invoke();
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Dispose во время ожидания — ожидаемое завершение.
        }
    }

    public void Dispose()
    {
        if (!_owned)
        {
            return;
        }

        _owned = false;
        _cts.Cancel();
        try
        {
            // Wakes a watcher that is blocked in WaitOne so it sees the cancellation at once.
            _activate.Set();
        }
        catch
        {
        }

        try
        {
            _activate.Dispose();
        }
        catch
        {
        }

        try
        {
            // Release only succeeds on the thread that acquired the mutex, so any failure is
            // ignored and disposal still finishes.
            _mutex.ReleaseMutex();
        }
        catch
        {
        }

        _mutex.Dispose();
        _cts.Dispose();
    }
}
