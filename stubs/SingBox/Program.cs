// Stand-in for the sing-box engine (sing-box.exe): reads the config it is run with, serves the mixed
// probe inbound, relays what that inbound accepts directly (it speaks no VLESS, Hysteria2 or WireGuard),
// creates no TUN device, and logs sing-box-style lines computed from the config until it is stopped.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SingBoxStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? configPath = null;
        // Only the run subcommand with -c/--config and --disable-color is accepted. sing-box's
        // other subcommands and run flags, such as version, check, -D or -C, give the usage text
        // and exit code 1 here.
        if (args.Length == 0 || args[0] != "run")
            return Usage();
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-c" or "--config" when i + 1 < args.Length: configPath = args[++i]; break;
                case "--disable-color": break;
                default: return Usage();
            }
        }

        if (configPath is null)
            return Usage();

        var started = DateTime.UtcNow;
        JsonObject root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(configPath), null,
                       new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                   as JsonObject ?? throw new JsonException("top level is not an object");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"FATAL[0000] decode config at {configPath}: {ex.Message}");
            return 1;
        }

        var log = new EngineLog(root["log"] as JsonObject);
        try
        {
            return Run(root, log, started);
        }
        catch (ConfigException ex)
        {
            log.Fatal("decode config at " + configPath + ": " + ex.Message);
            return 1;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("Usage: sing-box run -c <config.json> [--disable-color]");
        return 1;
    }

    private static int Run(JsonObject root, EngineLog log, DateTime started)
    {
        var outbounds = new Dictionary<string, string>(StringComparer.Ordinal);  // tag -> "outbound/type" | "endpoint/type"
        foreach (var (section, kind) in new[] { ("outbounds", "outbound"), ("endpoints", "endpoint") })
        {
            foreach (var item in Array(root, section))
            {
                string type = Str(item, "type") ?? throw new ConfigException($"{section}: missing type");
                string tag = Str(item, "tag") ?? type;
                outbounds[tag] = $"{kind}/{type}";
            }
        }

        var route = root["route"] as JsonObject;
        bool autoDetect = route?["auto_detect_interface"]?.GetValue<bool>() ?? false;
        var (ifName, ifIndex) = DefaultInterface();
        if (autoDetect && ifName is not null)
            log.Info($"network: updated default interface {ifName}, index {ifIndex}");

        var inbounds = new List<ProbeInbound>();
        foreach (var item in Array(root, "inbounds"))
        {
            string type = Str(item, "type") ?? throw new ConfigException("inbounds: missing type");
            string tag = Str(item, "tag") ?? type;
            switch (type)
            {
                case "tun":
                    var addresses = item["address"] is JsonArray a ? string.Join(",", a.Select(n => n?.ToString())) : "";
                    log.Warn($"inbound/tun[{tag}]: stand-in creates no TUN device " +
                             $"{Str(item, "interface_name") ?? "tun0"} ({addresses}, mtu {item["mtu"]?.ToString() ?? "9000"})");
                    break;
                case "mixed":
                    string outTag = OutboundFor(route, tag, outbounds);
                    var inbound = new ProbeInbound(type, tag, item, outTag,
                        outbounds.TryGetValue(outTag, out var o) ? o : "outbound/direct", log);
                    try
                    {
                        inbound.Start();
                    }
                    catch (SocketException ex)
                    {
                        log.Fatal($"start service: start inbound/{type}[{tag}]: listen tcp {inbound.Listen}: {ex.Message}");
                        return 1;
                    }
                    log.Info($"inbound/{type}[{tag}]: tcp server started at {inbound.Listen}");
                    inbounds.Add(inbound);
                    break;
                default:
                    // Inbound types other than mixed and tun are only warned about, where sing-box
                    // would start them.
                    log.Warn($"inbound/{type}[{tag}]: not served by the stand-in");
                    break;
            }
        }

        // A WireGuard or Hysteria2 leg keeps one UDP socket bound to the default interface; when that
        // interface changes the socket is closed and the leg rebinds on the new one.
        var udpLegs = outbounds.Where(kv => kv.Value is "endpoint/wireguard" or "outbound/wireguard"
                                            or "outbound/hysteria2").ToList();
        var gate = new object();
        NetworkChange.NetworkAddressChanged += (_, _) =>
        {
            lock (gate)
            {
                var (name, index) = DefaultInterface();
                if (name is null || (name == ifName && index == ifIndex)) return;
                ifName = name;
                ifIndex = index;
                if (autoDetect) log.Info($"network: updated default interface {name}, index {index}");
                foreach (var leg in udpLegs)
                    log.Warn($"{leg.Value}[{leg.Key}]: endpoint socket closed, rebinding on {name}");
            }
        };

        log.Info($"sing-box started ({(DateTime.UtcNow - started).TotalSeconds:F2}s)");

        var stop = new ManualResetEventSlim();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        foreach (var inbound in inbounds) inbound.Stop();
        log.Info("sing-box stopped");
        return 0;
    }

    /// The outbound a connection from <paramref name="inboundTag"/> takes: the first route rule naming that
    /// inbound with an outbound, else route.final, else the first outbound.
    private static string OutboundFor(JsonObject? route, string inboundTag, Dictionary<string, string> outbounds)
    {
        foreach (var rule in route?["rules"] as JsonArray ?? new JsonArray())
        {
            if (rule?["inbound"] is JsonArray inb && inb.Any(n => n?.ToString() == inboundTag) && Str(rule, "outbound") is { } o)
                return o;
        }
        return Str(route, "final") ?? outbounds.Keys.FirstOrDefault() ?? "direct";
    }

    private static (string? Name, int Index) DefaultInterface()
    {
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return (null, 0); }
        var up = all.Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
        var best = up.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses
                       .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)) ?? up.FirstOrDefault();
        if (best is null) return (null, 0);
        int index = 0;
        try { index = best.GetIPProperties().GetIPv4Properties()?.Index ?? 0; }
        catch (NetworkInformationException) { }
        return (best.Name, index);
    }

    private static IEnumerable<JsonObject> Array(JsonObject root, string name) => root[name] switch
    {
        null => Enumerable.Empty<JsonObject>(),
        JsonArray arr => arr.Select(n => n as JsonObject ?? throw new ConfigException($"{name}: entry is not an object")),
        _ => throw new ConfigException($"{name}: not an array"),
    };

    internal static string? Str(JsonNode? node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}

internal sealed class ConfigException(string message) : Exception(message);

/// sing-box's console log format: optional "-0700 2006-01-02 15:04:05" timestamp, level, message.
internal sealed class EngineLog
{
    private static readonly string[] Levels = { "trace", "debug", "info", "warn", "error", "fatal", "panic" };
    private readonly bool _timestamp;
    private readonly int _level;
    private readonly object _gate = new();

    /// <summary>
    /// Only timestamp and level are read; sing-box's disabled and output log settings are ignored,
    /// so lines always go to standard error.
    /// </summary>
    public EngineLog(JsonObject? config)
    {
        _timestamp = config?["timestamp"]?.GetValue<bool>() ?? false;
        int level = System.Array.IndexOf(Levels, Program.Str(config, "level") ?? "info");
        _level = level < 0 ? 2 : level;
    }

    public void Info(string message) => Write(2, "INFO", message);
    public void Warn(string message) => Write(3, "WARN", message);
    public void Error(string message) => Write(4, "ERROR", message);
    /// <summary>
    /// Only writes the line, whereas sing-box's fatal log ends the process; the callers here return
    /// 1 themselves.
    /// </summary>
    public void Fatal(string message) => Write(5, "FATAL", message);

    private void Write(int level, string label, string message)
    {
        if (level < _level) return;
        string stamp = _timestamp ? DateTimeOffset.Now.ToString("zzz ").Replace(":", "") + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss ") : "";
        lock (_gate)
        {
            Console.Error.WriteLine(stamp + label + " " + message);
            Console.Error.Flush();
        }
    }
}
