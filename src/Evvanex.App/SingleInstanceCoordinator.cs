/*
 * Enforces a single running desktop instance through a named mutex in the Local namespace. The
 * process that creates the mutex keeps it in a static field until Release is called. A second
 * launch either shows a warning and gets false, or, with a replace argument, kills other processes
 * running the same executable path and retries once. TryAcquireSingleton is meant to run at
 * startup, before the app continues, and Release at shutdown.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Serilog;

namespace Evvanex.App;

/// <summary>Ensures only one EvvaNex VPN desktop process runs at a time for this deployment folder.</summary>
internal static class SingleInstanceCoordinator
{
    /// <summary>Local session mutex name for the desktop instance.</summary>
    private const string MutexName = @"Local\EVVANEX-VPN-WPF-SINGLETON-7F2A4C9D-4E1B-4D8A";

    /// <summary>
    /// Holding the reference keeps the mutex handle open, and so keeps the name claimed, for the
    /// life of the process.
    /// </summary>
    private static Mutex? _heldMutex;

    public static bool TryAcquireSingleton(string[] args)
    {
        var replace = HasReplaceInstanceArg(args);
        // createdNew is true only when no handle to this name existed. In that case the
        // initiallyOwned request gives this thread ownership.
        var mtx = new Mutex(true, MutexName, out var createdNew);
        if (createdNew)
        {
            _heldMutex = mtx;
            return true;
        }

        // An existing mutex means another instance holds it. This handle is not owned and is
        // closed before any further steps.
        mtx.Dispose();

        if (!replace)
        {
            MessageBox.Show(
                "EvvaNex VPN is already running.\n\nClose the other instance from the system tray or Task Manager, then start this application again.",
                "EvvaNex VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // Only processes whose main module path equals this executable's full path are killed, so
        // a copy of the app in another folder is left running.
        TryKillSiblingProcessesSameExe();
        // Gives the killed process time to exit so the OS can release its mutex handle before the
        // single retry.
        Thread.Sleep(450);

        mtx = new Mutex(true, MutexName, out createdNew);
        if (createdNew)
        {
            _heldMutex = mtx;
            Log.Information("Single-instance mutex acquired after replacing prior process(es).");
            return true;
        }

        mtx.Dispose();
        MessageBox.Show(
            "Could not take over from the previous instance. Close EvvaNex VPN from the system tray or Task Manager, then start again.",
            "EvvaNex VPN",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// ReleaseMutex throws when the calling thread does not own the mutex, so this belongs on the
    /// thread that acquired it. Any exception is swallowed, and the handle is always disposed and
    /// cleared.
    /// </summary>
    public static void Release()
    {
        if (_heldMutex is null)
            return;
        try
        {
            _heldMutex.ReleaseMutex();
        }
        catch
        {
            /* ignore */
        }
        finally
        {
            _heldMutex.Dispose();
            _heldMutex = null;
        }
    }

    private static bool HasReplaceInstanceArg(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.Equals(arg, "--replace-instance", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/replace-instance", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private static void TryKillSiblingProcessesSameExe()
    {
        var mainExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(mainExe) || !File.Exists(mainExe)) return;
        var normalized = Path.GetFullPath(mainExe);

        // Matching by name alone is only a first filter. Each candidate is still compared by full
        // path below, and every Process object is disposed.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(mainExe)))
        {
            if (p.Id == Environment.ProcessId)
            {
                p.Dispose();
                continue;
            }

            try
            {
                string? fn = null;
                try
                {
                    // If reading the module path fails, fn stays null and the process is skipped
                    // rather than killed.
                    fn = p.MainModule?.FileName;
                }
                catch
                {
                    /* MainModule needs access rights on some builds */
                }

                if (string.IsNullOrWhiteSpace(fn) || !File.Exists(fn))
                {
                    p.Dispose();
                    continue;
                }

                if (!string.Equals(Path.GetFullPath(fn), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    p.Dispose();
                    continue;
                }

                Log.Warning("Closing prior EvvaNex instance (PID {Pid}) so this session can start.", p.Id);
                p.Kill();
                // Waits at most 15 seconds. A kill that fails is logged and the loop moves to the
                // next process.
                p.WaitForExit(15000);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not terminate prior instance PID {Pid}", p.Id);
            }
            finally
            {
                p.Dispose();
            }
        }
    }
}
