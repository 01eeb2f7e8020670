/*
 * Turns nullable lease DTOs for IKEv2 and stealth (REALITY plus Hysteria2) connections into
 * records whose strings are trimmed and whose optional values are given defaults. It also declares
 * small result records and two login exceptions. Each FromDto returns null, rather than throwing,
 * when the DTO or any required field is missing or blank, so callers must check for null.
 */
namespace Evvanex.Core;

using Evvanex.Core.Network;

/// <summary>
/// Parsed IKEv2 VPN lease payload.
/// </summary>
public sealed record Ikev2LeaseParams(
    string ServerAddress,
    string RemoteIdentifier,
    string LocalIdentifier,
    string Username,
    string Password,
    IReadOnlyList<string> DnsServers,
    string ServerCertificatePem,
    string ServerCertificateSha256)
{
    /// <summary>
    /// Returns null when the DTO is null or when the server address, username, password or
    /// certificate PEM is empty after trimming.
    /// </summary>
    public static Ikev2LeaseParams? FromDto(Ikev2LeaseDto? dto)
    {
        if (dto == null)
            return null;

        var server = dto.ServerAddress?.Trim() ?? "";
        var username = dto.Username?.Trim() ?? "";
        // The password is not trimmed, so surrounding spaces are kept and a password made only of
        // spaces passes the empty check.
        var password = dto.Password ?? "";
        var certPem = dto.ServerCertificatePem?.Trim() ?? "";
        if (server.Length == 0 || username.Length == 0 || password.Length == 0 || certPem.Length == 0)
            return null;

        var remote = dto.RemoteIdentifier?.Trim();
        var local = dto.LocalIdentifier?.Trim();
        // A null list yields an empty list, and entries that are blank after trimming are dropped.
        var dns = (dto.DnsServers ?? [])
            .Select(d => d.Trim())
            .Where(d => d.Length > 0)
            .ToList();

        // A blank remote identifier falls back to the server address and a blank local identifier
        // falls back to the username. A missing SHA-256 fingerprint becomes an empty string.
        return new Ikev2LeaseParams(
            server,
            remote is { Length: > 0 } ? remote : server,
            local is { Length: > 0 } ? local : username,
            username,
            password,
            dns,
            certPem,
            dto.ServerCertificateSha256?.Trim() ?? "");
    }
}

/// <summary>
/// Stealth lease (REALITY + Hysteria2).
/// </summary>
public sealed record StealthLeaseParams(
    string ServerHost,
    string VlessUuid,
    string Hy2Password,
    int RealityPort,
    string RealityPublicKey,
    string RealityShortId,
    string RealitySni,
    int Hysteria2Port,
    string Hysteria2ServerName)
{
    /// <summary>
    /// A missing Reality block leaves the public key, short id and SNI empty, so the method returns
    /// null. The Hysteria2 block is optional.
    /// </summary>
    public static StealthLeaseParams? FromDto(StealthLeaseDto? dto)
    {
        if (dto == null)
            return null;

        var host = dto.ServerHost?.Trim() ?? "";
        var vlessUuid = dto.VlessUuid?.Trim() ?? "";
        var hy2Password = dto.Hy2Password ?? "";
        var reality = dto.Reality;
        var hysteria2 = dto.Hysteria2;
        var pubKey = reality?.PublicKey?.Trim() ?? "";
        var shortId = reality?.ShortId?.Trim() ?? "";
        var sni = reality?.Sni?.Trim() ?? "";

        if (host.Length == 0
            || vlessUuid.Length == 0
            || hy2Password.Length == 0
            || pubKey.Length == 0
            || shortId.Length == 0
            || sni.Length == 0)
        {
            return null;
        }

        var hySni = hysteria2?.ServerName?.Trim();
        // A port that is null, zero or negative defaults to 443 for REALITY and 8443 for
        // Hysteria2. A blank Hysteria2 server name falls back to the host.
        return new StealthLeaseParams(
            host,
            vlessUuid,
            hy2Password,
            reality?.Port is > 0 ? reality.Port.Value : 443,
            pubKey,
            shortId,
            sni,
            hysteria2?.Port is > 0 ? hysteria2.Port.Value : 8443,
            hySni is { Length: > 0 } ? hySni : host);
    }
}

/// <summary>Client IP address and location.</summary>
public sealed record ClientIpInfo(string Ip, string Location);

/// <summary>Account username and status.</summary>
public sealed record AccountStatusInfo(string Username, string AccountStatus);

/// <summary>
/// Available region names and the nearest-region suggestion.
/// </summary>
public sealed record RegionsLoadResult(
    IReadOnlyList<string> Regions,
    string NearestRegion);

/// <summary>
/// Thrown when the account is not activated (VPN not active).
/// </summary>
public sealed class LoginVpnInactiveException(string username, string accountStatus)
    : System.Exception(accountStatus)
{
    /// <summary>
    /// The base Message is the account status text, so Message and AccountStatus hold the same
    /// value.
    /// </summary>
    public string Username { get; } = username;
    public string AccountStatus { get; } = accountStatus;
}

/// <summary>
/// Thrown when the supplied credentials belong to a wrong account type. Carries the server message.
/// </summary>
public sealed class LoginWrongAccountTypeException(string serverMessage)
    : System.Exception(serverMessage)
{
    public string ServerMessage { get; } = serverMessage;
}
