/*
 * Keeps one running copy of the app. Acquire creates a named mutex and a named auto-reset event.
 * The first process waits on the event from the thread pool and passes each signal to the UI
 * dispatcher as Activated. Any later process only sets the event. Dispose unregisters the wait and
 * releases the mutex only when this process owned it.
 */
using System.Windows.Threading;

namespace WelroRex.App;

/// <summary>单实例：第一个进程持有命名互斥量；后来的进程只通知第一个进程把提词屏调出来。</summary>
public sealed class SingleInstance : IDisposable
{
    private const string Name = "WelroRex.SingleInstance";
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private RegisteredWaitHandle? _wait;

    public bool IsFirst { get; }
    /// <summary>另一次启动发出信号时，在 UI 线程上触发。</summary>
    public event Action? Activated;

    private SingleInstance(Mutex mutex, bool first, EventWaitHandle signal)
    {
        _mutex = mutex;
        IsFirst = first;
        _signal = signal;
    }

    public static SingleInstance Acquire()
    {
        // With initiallyOwned true, first is set only when this call created the mutex, so only
        // the creating process holds it for its whole life.
        var mutex = new Mutex(true, Name, out var first);
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name + ".Activate");
        var instance = new SingleInstance(mutex, first, signal);
        if (first)
        {
            // The wait callback runs on a thread-pool thread, so the dispatcher of the calling
            // thread is captured here. Acquire has to run on the UI thread for Activated to arrive
            // there.
            var dispatcher = Dispatcher.CurrentDispatcher;
            // executeOnlyOnce is false, so the wait stays registered and every later launch raises
            // Activated again; the auto-reset event clears itself after each wake.
            instance._wait = ThreadPool.RegisterWaitForSingleObject(signal,
                (_, _) => dispatcher.BeginInvoke(() => instance.Activated?.Invoke()), null, Timeout.Infinite, false);
        }
        else
        {
            signal.Set();
        }
        return instance;
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        if (IsFirst) { try { _mutex.ReleaseMutex(); } catch (ApplicationException) { } }
        _mutex.Dispose();
        _signal.Dispose();
    }
}
