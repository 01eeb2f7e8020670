using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

/// <summary>
/// Wire protocol between the VPN Service and every consumer. Newline-delimited
/// JSON envelopes carried on a named pipe.
/// </summary>
public static class IpcProtocol
{
    /// <summary>Wire version. Bumped only on a breaking envelope or DTO change.</summary>
    public const int Version = 1;

    /// <summary>
    /// A client that uses a different pipe name cannot connect at all, so it never reaches the
    /// hello exchange that could report a version mismatch.
    /// </summary>
    public const string PipeName = "EvvaNexVpn.Service.v1";

    /// <summary>The Windows service's name in the Service Control Manager.</summary>
    public const string ServiceName = "EvvaNexVpn";

    /// <summary>
    /// Hard cap on one request line, so a hostile or buggy client can't make the
    /// reader buffer without bound. 1 MiB is pure headroom.
    /// </summary>
    public const int MaxLineBytes = 1 << 20;

    /// <summary>
    /// Both ends must share these options. Names go out camelCase but are read case-insensitively,
    /// null properties are left out, and enums travel as camelCase strings, so renaming an enum
    /// member changes its wire value.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

/// <summary>Stable wire strings for <see cref="IpcError.Code"/>.</summary>
public static class IpcErrorCodes
{
    public const string Canceled = "canceled";
    public const string InvalidParams = "invalid_params";
    public const string Unauthorized = "unauthorized";
    public const string UnknownMethod = "unknown_method";
    public const string ProtocolMismatch = "protocol_mismatch";
    public const string EngineStartTimeout = "engine_start_timeout";
    public const string Failed = "failed";
}

/// <summary>Stable wire strings for request methods.</summary>
public static class IpcMethods
{
    public const string Cancel = "$cancel";

    public const string Hello = "hello";
    public const string Status = "status";

    public const string KillSwitchSet = "killSwitch.set";
    public const string KillSwitchBeginHold = "killSwitch.beginHold";
    public const string KillSwitchEndHold = "killSwitch.endHold";
    public const string KillSwitchDropAll = "killSwitch.dropAll";
    public const string KillSwitchReleaseAll = "killSwitch.releaseAll";
    public const string PreTunnelDnsBegin = "dns.preTunnel.begin";
    public const string PreTunnelDnsEnd = "dns.preTunnel.end";

    public const string WgStart = "wg.start";
    public const string WgStop = "wg.stop";
    public const string IkeStart = "ike.start";
    public const string IkeStop = "ike.stop";

    public const string SbStartStealth = "sb.startStealth";
    public const string SbStartWireGuard = "sb.startWireGuard";
    public const string SbStop = "sb.stop";

    public const string SessionSetLease = "session.setLease";
    public const string SessionClear = "session.clear";

    // --- update.* ---
    public const string UpdateStatus = "update.status";
    public const string UpdateCheck = "update.check";
    public const string UpdateInstall = "update.install";
    public const string UpdateSetAuto = "update.setAuto";
}

/// <summary>Stable wire strings for event names.</summary>
public static class IpcEvents
{
    public const string Status = "status";
    public const string SingBoxSignal = "sbSignal";
    public const string LeaseDead = "leaseDead";
    public const string TunnelLost = "tunnelLost";

    public const string Update = "update";
    public const string ShuttingDownForUpdate = "shuttingDownForUpdate";
}

/// <summary>
/// With the shared options this serializes as {"protocol":…,"held":…,"reconnected":…}, so renaming
/// a parameter renames the wire field.
/// </summary>
public sealed record TunnelLostEvent(string Protocol, bool Held, bool Reconnected);

// Stable wire values for App Updates — extend, don't repurpose.
public enum UpdatePhase
{
    /// <summary>
    /// Each member is written as its camelCase name, for example Downloading becomes "downloading".
    /// Renaming a member therefore breaks consumers even though its numeric value stays the same.
    /// </summary>
    Idle,
    Checking,
    Available,
    Downloading,
    Ready,
    Installing,
    Failed,
}
