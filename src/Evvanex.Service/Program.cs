using Evvanex.Ipc;
using Evvanex.Service;
using Evvanex.Tunnel;
using Evvanex.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// The log file sink writes under RootDirectory, so the directory has to exist before the logger is
// built.
EvvanexDataPaths.EnsureRootExists();
// Rolls daily and keeps 14 files; each file is capped at 1 GiB (1024 × 1024 × 1024 bytes). Without
// rollOnFileSizeLimit, Serilog drops further events for that day once the cap is reached.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.File(Path.Combine(EvvanexDataPaths.RootDirectory, "logs", "service-.log"),
        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
        fileSizeLimitBytes: 1_073_741_824L,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.Console()
    .CreateLogger();

try
{
    // Filters a crashed earlier run left behind go first: the sweep must run while this process
    // holds no WFP session, i.e. before anything can start a tunnel.
    Log.Information("Sweeping kill-switch filters left by an earlier run");
    EvvanexWfpStartupSweep.SweepOrphanedFilters(line => Log.Information("{Line}", line));

    var builder = Host.CreateApplicationBuilder(args);
    // Under the Service Control Manager this is the EvvaNexVpn service; anywhere else a console host.
    builder.Services.AddWindowsService(options => options.ServiceName = IpcProtocol.ServiceName);
    builder.Services.AddSingleton<TunnelController>();
    builder.Services.AddSingleton<SessionKeeper>();
    builder.Services.AddSingleton(_ => new UpdateService(
        builder.Configuration["Update:ManifestUrl"],
        Path.Combine(EvvanexDataPaths.RootDirectory, "updates"),
        new HttpClient { Timeout = TimeSpan.FromMinutes(10) }));
    builder.Services.AddSingleton<RequestRouter>();
    builder.Services.AddSingleton<ClientHub>();
    builder.Services.AddHostedService<PipeServer>();

    // Disposing the host here runs before the finally block, so shutdown messages are still
    // flushed to the log.
    using var host = builder.Build();
    Log.Information("EvvaNex VPN service starting (data in {Root})", EvvanexDataPaths.RootDirectory);
    await host.RunAsync().ConfigureAwait(false);
}
catch (Exception ex)
{
    Log.Fatal(ex, "EvvaNex VPN service terminated");
    // A fatal failure exits with 1, a normal stop with 0.
    return 1;
}
finally
{
    // This runs on both the fatal path and the normal path, so the last lines reach the file
    // before the process exits.
    await Log.CloseAndFlushAsync().ConfigureAwait(false);
}

return 0;
