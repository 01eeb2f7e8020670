using System.Net;

namespace Evvanex.Tunnel;

/// <summary>
/// What one <see cref="EvvanexWfpSession"/> installs. The default is the full-tunnel kill switch with the DNS lock;
/// <see cref="UplinkDnsPermitsOnly"/> and <see cref="IcmpProbePermitsOnly"/> instead install nothing but their
/// permits, as narrow overlays over a session that is already enforcing.
/// </summary>
internal sealed record WfpInstallSpec
{
    /// <summary>LUID of the tunnel adapter whose traffic is permitted; 0 when the transport has no adapter yet.</summary>
    public ulong TunnelLuidValue { get; init; }

    /// <summary>Resolvers inside the tunnel; added to the DNS lock's allow-list.</summary>
    public IReadOnlyList<IPAddress>? VpnDnsServers { get; init; }

    /// <summary>Permit private, link-local, multicast and broadcast IPv4 destinations outside the tunnel.</summary>
    public bool AllowLan { get; init; }

    /// <summary>Block DNS (ports 53/853) to every server but the allow-list. On by default.</summary>
    public bool InstallDnsLock { get; init; } = true;

    /// <summary>Also permit DNS to any server when it leaves through the tunnel interface.</summary>
    public bool PermitDnsViaTunnel { get; init; }

    /// <summary>
    /// The physical uplink's resolvers. Added to the DNS lock's allow-list, or, with
    /// <see cref="UplinkDnsPermitsOnly"/>, the only servers the overlay opens.
    /// </summary>
    public IReadOnlyList<IPAddress>? TransientUplinkDnsServers { get; init; }

    /// <summary>Executables (full paths) permitted to reach any destination, beside the current process.</summary>
    public IReadOnlyList<string>? PermitProcessPaths { get; init; }

    /// <summary>VPN server endpoints reachable over the physical interface (the transport's own packets).</summary>
    public IReadOnlyList<WfpEndpointPermit>? EndpointPermits { get; init; }

    /// <summary>Install only DNS permits toward <see cref="TransientUplinkDnsServers"/>.</summary>
    public bool UplinkDnsPermitsOnly { get; init; }

    /// <summary>Install only ICMP permits toward <see cref="IcmpProbeTargets"/>.</summary>
    public bool IcmpProbePermitsOnly { get; init; }

    /// <summary>
    /// Targets of the ICMP overlay, read only when IcmpProbePermitsOnly is set. Like the uplink DNS
    /// overlay, that mode adds permits and no blocks, so it only narrows what a session that is
    /// already enforcing lets through.
    /// </summary>
    public IReadOnlyList<IPAddress>? IcmpProbeTargets { get; init; }

    /// <summary>Leave out the catch-all IPv4/IPv6 blocks (tests only: the permits alone can then be inspected).</summary>
    public bool TestSkipBlockAll { get; init; }

    /// <summary>Leave out the native IPv6 blocks (tests only).</summary>
    public bool TestSkipIpv6Blocks { get; init; }
}
