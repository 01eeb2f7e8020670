using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

/// <summary>IPC body of <c>ikev2.start</c>.</summary>
public sealed record Ikev2StartDto(
    long Handle,
    string ServerAddress,
    IReadOnlyList<string> ResolvedServerIps,
    string Username,
    string Password,
    string? ServerCertificatePem,
    IReadOnlyList<string> DnsServers,
    string ExpectedVpnIp,
    bool AllowLan);
