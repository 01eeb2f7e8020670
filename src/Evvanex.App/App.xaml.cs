/*
 * Builds the app's shared services and logging, then runs startup in a fixed order: a
 * single-instance gate, a check for the resume-after-update flag, unhandled-exception logging,
 * native tunnel library setup, the main window, and a listener for shutdown requests from outside
 * the process. OnExit undoes these in reverse and flushes the log last, so anything logged while
 * the listener is disposed or the singleton is released still reaches the file.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Evvanex.Core;
using Evvanex.Core.Network;
using Evvanex.Core.Storage;
using Evvanex.Tunnel;
using Evvanex.Windows;
using Serilog;

namespace Evvanex.App;

internal static class AppServices
{
    public const string DefaultApiOrigin = "https://evvanex.example";

    public static HttpClient Http { get; } = EvvanexHttpClientFactory.CreateDefault(TimeSpan.FromSeconds(60));

    public static WindowsSessionStore SessionStore { get; } = new();
    public static WindowsVpnPreferencesStore PrefsStore { get; } = new();

    public static EvvanexHttpApi Api { get; } = new(Http, DefaultApiOrigin);

    /// <summary>
    /// Static initializers run in declaration order, so Http, both stores and Api already exist
    /// here; moving this line above them would hand nulls to the repository.
    /// </summary>
    public static EvvanexRepository Repository { get; } = new(SessionStore, Api, new PreferencesTunnelSnapshotStore(PrefsStore));
}

public partial class App : Application
{
    private ExternalShutdownListener? _shutdownListener;

    public App()
    {
        EvvanexDataPaths.EnsureRootExists();
        var logs = Path.Combine(EvvanexDataPaths.RootDirectory, "logs", "evvanex-.log");
        // Configured in the constructor so logging is live before OnStartup runs; the path yields
        // one file per day, keeping 14, each capped at 1 GiB.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logs, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1_073_741_824L,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    private static bool _resumeAfterUpdateRequested;

    /// <summary>Returns whether <c>--resume-after-update</c> was passed at startup and clears the flag.</summary>
    public static bool ConsumeResumeAfterUpdateRequest()
    {
        // Read-and-clear: only the first caller after startup sees true.
        var v = _resumeAfterUpdateRequested;
        _resumeAfterUpdateRequested = false;
        return v;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs first, so a second instance exits with code 0 before any handlers, native setup or
        // windows exist.
        if (!SingleInstanceCoordinator.TryAcquireSingleton(e.Args))
        {
            Shutdown(0);
            return;
        }

        foreach (var arg in e.Args)
        {
            if (string.Equals(arg, "--resume-after-update", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "/resume-after-update", StringComparison.OrdinalIgnoreCase))
            {
                _resumeAfterUpdateRequested = true;
                break;
            }
        }

        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Serilog.Log.Error(args.Exception, "Unhandled UI exception");
            // Marking the exception handled keeps the UI running after it is logged.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                Serilog.Log.Fatal(ex, "Unhandled domain exception");
        };

        // Called before MainWindow is created, so the native library search path is ready first.
        WireGuardNtTunnel.EnsureNativeLibrariesOnPath();
        Serilog.Log.Information(
            "WireGuard native DLL search root: {Root} (x64\\wireguard.dll + wintun.dll)",
            WireGuardNtTunnel.LastResolvedNativeRoot ?? "(unknown)");

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        _shutdownListener = new ExternalShutdownListener(
            Dispatcher,
            () => main.RequestGracefulExitFromExternalAsync());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shutdownListener?.Dispose();
        _shutdownListener = null;
        SingleInstanceCoordinator.Release();
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }
}
