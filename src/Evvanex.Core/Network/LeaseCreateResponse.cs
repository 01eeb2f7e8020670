/*
 * Immutable records shaped for System.Text.Json to describe the reply to a lease-creation request.
 * The reply holds status fields, the lease details, and two optional protocol-specific blocks, one
 * for IKEv2 and one for stealth settings. Snake_case JSON keys are bound through JsonPropertyName,
 * and the other members map by their own names.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Core.Network;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where the serializer
/// reads it. LeaseId is long?, so a missing lease_id stays null rather than 0. Ikev2 and Stealth
/// default to null when the reply omits them.
/// </summary>
public sealed record LeaseCreateResponse(
    bool Ok,
    string Error,
    string Message,
    string Reason,
    string Config,
    string Protocol,
    [property: JsonPropertyName("lease_token")] string LeaseToken,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("lease_id")] long? LeaseId,
    [property: JsonPropertyName("vpn_ip")] string VpnIp,
    [property: JsonPropertyName("vpn_location")] string VpnLocation,
    [property: JsonPropertyName("node_key")] string NodeKey,
    Ikev2LeaseDto? Ikev2 = null,
    StealthLeaseDto? Stealth = null
);

/// <summary>
/// Username, Password and both certificate fields are nullable, so consumers must handle their
/// absence. UseExtendedAuthentication is bool?, which keeps an omitted flag distinct from false.
/// </summary>
public sealed record Ikev2LeaseDto(
    [property: JsonPropertyName("server_address")] string ServerAddress,
    [property: JsonPropertyName("remote_identifier")] string RemoteIdentifier,
    [property: JsonPropertyName("local_identifier")] string LocalIdentifier,
    [property: JsonPropertyName("auth_method")] string AuthMethod,
    string? Username,
    string? Password,
    [property: JsonPropertyName("use_extended_authentication")] bool? UseExtendedAuthentication,
    [property: JsonPropertyName("dns_servers")] List<string>? DnsServers,
    [property: JsonPropertyName("server_certificate_pem")] string? ServerCertificatePem,
    [property: JsonPropertyName("server_certificate_sha256")] string? ServerCertificateSha256
);

/// <summary>
/// Reality and Hysteria2 carry no JsonPropertyName, so they bind by their own property names.
/// </summary>
public sealed record StealthLeaseDto(
    [property: JsonPropertyName("server_host")] string ServerHost,
    [property: JsonPropertyName("vless_uuid")] string VlessUuid,
    [property: JsonPropertyName("hy2_password")] string Hy2Password,
    StealthRealityDto Reality,
    StealthHysteria2Dto Hysteria2
);
