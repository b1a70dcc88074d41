using System.Threading;

namespace PelteTo.App.Lifecycle;

/// <summary>
/// Keeps the app single-instance and lets a second launch raise the existing window.
/// A second launch signals the named event and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\PelteTo.SingleInstance";
    private const string ShowEventName = @"Local\PelteTo.ShowWindow";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showEvent;
    private readonly bool _isFirst;
    private Thread? _listener;
    private volatile bool _disposed;

    private SingleInstance(Mutex mutex, EventWaitHandle showEvent, bool isFirst)
    {
        _mutex = mutex;
        _showEvent = showEvent;
        _isFirst = isFirst;
    }

    /// <summary>Returns null if another instance already owns the app (it has been asked to show).</summary>
    public static SingleInstance? Acquire()
    {
        // Creating with initial ownership makes isFirst true only for the process that created the
        // mutex.
        var mutex = new Mutex(true, MutexName, out var isFirst);
        // AutoReset means one Set wakes the listener once, so each second launch yields exactly
        // one showWindow call.
        var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (isFirst)
            return new SingleInstance(mutex, showEvent, true);

        Core.Logging.Log.I(Core.Logging.Log.Main, "Another PelteTo is already running; asking it to show its window");
        // Signal the running copy before releasing our handles, so the event still exists when Set
        // runs.
        showEvent.Set();
        showEvent.Dispose();
        mutex.Dispose();
        return null;
    }

    /// <summary>Starts a background thread that calls <paramref name="showWindow"/> whenever a second launch asks.</summary>
    public void ListenForShowRequests(Action showWindow)
    {
        // Only the owning instance listens, and only one listener thread is ever started.
        if (!_isFirst || _listener != null) return;
        _listener = new Thread(() =>
        {
            while (!_disposed)
            {
                try
                {
                    // The one-second timeout lets the loop notice _disposed; showWindow runs on
                    // this background thread, not the UI thread.
                    if (_showEvent.WaitOne(1000))
                        showWindow();
                }
                catch (ObjectDisposedException)
                {
                    // Dispose can close the handle mid-wait; treat that as shutdown.
                    break;
                }
            }
        })
        { IsBackground = true, Name = "single-instance" };
        _listener.Start();
    }

    public void Dispose()
    {
        _disposed = true;
        // ReleaseMutex throws if this thread does not own the mutex, e.g. Dispose on a different
        // thread than Acquire.
        try { _mutex.ReleaseMutex(); } catch { /* ignore if not owned */ }
        _mutex.Dispose();
        _showEvent.Dispose();
    }
}
