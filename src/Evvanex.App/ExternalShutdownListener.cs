using System.Threading;
using System.Windows.Threading;
using Serilog;

namespace Evvanex.App;

/// <summary>
/// Lets another process (the installer, during an update) ask the running app to exit: it sets the
/// named event below, and the callback then runs on the UI thread.
/// </summary>
internal sealed class ExternalShutdownListener : IDisposable
{
    /// <summary>Local session event the installer opens and sets; named like the single-instance mutex.</summary>
    public const string EventName = @"Local\EVVANEX-VPN-WPF-SHUTDOWN-7F2A4C9D-4E1B-4D8A";

    private readonly Dispatcher _dispatcher;
    private readonly Func<Task> _onExitRequested;
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _registration;
    private int _disposed;

    public ExternalShutdownListener(Dispatcher dispatcher, Func<Task> onExitRequested)
    {
        _dispatcher = dispatcher;
        _onExitRequested = onExitRequested;
        // Auto-reset: each Set wakes one wait and then resets itself, so repeated requests each
        // produce one callback.
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        // With executeOnlyOnce false, the wait stays registered after every signal.
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _event, OnSignalled, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    private void OnSignalled(object? state, bool timedOut)
    {
        // A signal that arrives after Dispose is ignored.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        Log.Information("External exit request received on {Event}", EventName);
        // The exit runs on the UI thread. This thread-pool callback returns at once and does not
        // wait for it.
        _dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await _onExitRequested();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Graceful exit on external request failed");
            }
        });
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent: only the first call unregisters the wait and
        // closes the handle.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _registration.Unregister(null);
        _event.Dispose();
    }
}
