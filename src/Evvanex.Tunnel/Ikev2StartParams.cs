using System.Net;

namespace Evvanex.Tunnel;

/// <summary>What <see cref="RasIkev2Tunnel.StartAsync"/> needs, validated by the service.</summary>
public sealed record Ikev2StartParams
{
    /// <summary>The server name (or address) the phonebook entry dials; the certificate names it.</summary>
    public required string ServerAddress { get; init; }

    /// <summary>The addresses <see cref="ServerAddress"/> resolved to: pinned off the tunnel and permitted through the kill switch.</summary>
    public required IReadOnlyList<IPAddress> ResolvedServerIps { get; init; }

    /// <summary>
    /// Both credentials are stored with the entry's EAP settings before the dial and are passed to
    /// RasDial again.
    /// </summary>
    public required string Username { get; init; }
    public required string Password { get; init; }

    /// <summary>The server's certificate (or its issuing CA) as PEM; trusted for the dial when present.</summary>
    public string? ServerCertificatePem { get; init; }

    /// <summary>The lease's DNS servers: pinned into the tunnel and allowed by the kill switch.</summary>
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = Array.Empty<IPAddress>();

    /// <summary>The inner address the lease promised; empty when the lease names none.</summary>
    public string ExpectedVpnIp { get; init; } = "";

    /// <summary>
    /// Copied into every kill-switch session spec, both the one before the dial and the final one
    /// on the RAS interface.
    /// </summary>
    public bool AllowLan { get; init; }

    /// <summary>The physical network's DNS servers, permitted while RAS resolves the server name under a parked kill switch.</summary>
    public IReadOnlyList<IPAddress> UplinkDnsServers { get; init; } = Array.Empty<IPAddress>();
}
