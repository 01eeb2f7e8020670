/*
 * Immutable record types holding request parameters, update status and event payloads, compared by
 * value rather than by reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvanex.Core.Stealth;

namespace Evvanex.Ipc;

public sealed record WgSingBoxStartParams(
    long Handle,
    string WgQuick,
    string ServerIp,
    SplitTunnelSpec Split,
    bool AllowLan);

public sealed record SessionLeaseParams(
    string LeaseToken,
    string Protocol,
    string Region);

/// <summary>
/// Its init-only properties mean a changed state comes from a with-expression, which copies every
/// member and replaces only those named.
/// </summary>
public sealed record UpdateState
{
    public UpdatePhase Phase { get; init; }
    /// <summary>
    /// Unless set, Channel starts as stable and AutoUpdate as true, while other members take type
    /// defaults, so Phase holds the enum's zero value.
    /// </summary>
    public string Channel { get; init; } = "stable";
    public string? Version { get; init; }
    public bool Critical { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset? LastCheckedUtc { get; init; }
    public bool AutoUpdate { get; init; } = true;
}

public sealed record UpdateInstallParams(string? Version);

public sealed record UpdateCheckParams(bool Download);

public sealed record UpdateAutoParams(bool Enabled);

public sealed record SingBoxSignalEvent(
    long Handle,
    SingBoxLogSignalKind Kind,
    string InterfaceName,
    uint InterfaceIndex,
    bool IsHardware);

public sealed record LeaseDeadEvent(string Detail);
