using System.Text.Json.Serialization;
using Evvanex.Core;
using Evvanex.Core.Stealth;

namespace Evvanex.Ipc;

/// <summary>
/// IPC body of mode=Stealth `slot.start` — the relay leg's lease parameters plus the configured transport, the
/// server IP, the optional split-tunnel spec and whether LAN traffic is allowed.
/// </summary>
public sealed record StealthStartParams(
    long Handle,
    StealthTransport Transport,
    StealthLeaseParams Lease,
    string? ServerIp,
    SplitTunnelSpec? Split,
    bool AllowLan);

/// <summary>
/// IPC body of the <c>sing-box.start</c> result — the one-shot probe password for this tunnel, the server IP and port,
/// whether the leg is UDP, and the optional endpoint MTU.
/// </summary>
public sealed record SingBoxStartResult(string ProbePassword, string? ServerIp, int Port, bool IsUdp, int? EndpointMtu = null);
