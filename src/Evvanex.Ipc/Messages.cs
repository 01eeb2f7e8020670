/*
 * Immutable records that carry service data: a handshake result with versions and feature flags,
 * per-slot tunnel status, kill-switch and session state, and a combined status snapshot.
 * ServiceStatus nests three SlotStatus values plus kill-switch, session and update state, each
 * with a default, so a new instance reports no slot up and FailClosed set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

public sealed record HelloResult(
    int ProtocolVersion,
    string ServiceVersion,
    bool Ikev2Available,
    bool StealthAvailable);

public sealed record SlotStatus
{
    public long Handle { get; init; }
    public bool Up { get; init; }
    public bool HasTraffic { get; init; }
    public ulong TxBytes { get; init; }
    public ulong RxBytes { get; init; }
    public bool PeerTrafficProof { get; init; }
    public string EndpointHost { get; init; }
    public string AssignedInnerIpv4 { get; init; }
    public string Mode { get; init; }
    public string ProbePassword { get; init; }
    public DateTimeOffset? UpSinceUtc { get; init; }
    public bool StartedByService { get; init; }
}

public sealed record KillSwitchState(bool FailClosed, bool HasParked, bool Holding);

public sealed record SessionState(
    bool HasLease,
    string Protocol,
    string Region,
    bool LeaseDead);

public sealed record ServiceStatus
{
    public SlotStatus Wg { get; init; } = new();
    public SlotStatus Ike { get; init; } = new();
    public SlotStatus Sb { get; init; } = new();
    /// <summary>
    /// The default sets FailClosed to true, with HasParked and Holding both false.
    /// </summary>
    public KillSwitchState KillSwitch { get; init; } = new(true, false, false);
    public SessionState Session { get; init; } = new(false, "", "", false);
    public UpdateState Update { get; init; } = new();

    /// <summary>
    /// True when at least one of the three slots reports Up; with all defaults this is false.
    /// </summary>
    public bool AnyUp => Wg.Up || Ike.Up || Sb.Up;
}

public sealed record KillSwitchSetParams(bool FailClosed);

public sealed record PreTunnelDnsResult(long Token);
