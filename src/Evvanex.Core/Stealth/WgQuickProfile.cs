using System.Net;

namespace Evvanex.Core.Stealth;

/// <summary>
/// The parts of a wg-quick profile that the sing-box WireGuard endpoint needs, as read by
/// <see cref="WireGuardSingBoxConfigBuilder.ParseWgQuick"/>. Addresses and AllowedIps keep the
/// profile's own CIDR text; Dns keeps only entries that are IP literals.
/// </summary>
public sealed record WgQuickProfile(
    string PrivateKey,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<IPAddress> Dns,
    int? Mtu,
    string PeerPublicKey,
    string? PeerPresharedKey,
    string EndpointHost,
    int EndpointPort,
    IReadOnlyList<string> AllowedIps,
    int? PersistentKeepalive);
