/*
 * Request and response shapes for backend calls, held as immutable records that System.Text.Json
 * reads and writes. Snake_case keys are mapped through JsonPropertyName attributes, while other
 * properties keep their C# names, so how those match JSON depends on the serializer options the
 * caller passes. Every response record carries an Ok flag next to an optional Error string.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Core.Network
{
    public sealed record LoginOtpRequestResponse(bool Ok, string? Message, string? Error);

    public sealed record RefreshRequest(
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("device_id")] string DeviceId);

    /// <summary>
    /// Both lifetimes are nullable, so a key missing from the JSON becomes null rather than zero.
    /// </summary>
    public sealed record TokenResponse(
        bool Ok,
        string? Error,
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] long? ExpiresIn,
        [property: JsonPropertyName("refresh_expires_in")] long? RefreshExpiresIn);

    public sealed record RegionsResponse(
        bool Ok,
        string? Error,
        List<string>? Regions,
        [property: JsonPropertyName("nearest_region")] string? NearestRegion);

    public sealed record ClientInfoResponse(
        bool Ok,
        string? Error,
        [property: JsonPropertyName("client_ip")] string? ClientIp,
        [property: JsonPropertyName("client_location")] string? ClientLocation);

    /// <summary>
    /// VpnAccess is bool?, so an absent key stays null and is not read as false.
    /// </summary>
    public sealed record AccountStatusResponse(
        bool Ok,
        string? Error,
        string? Username,
        [property: JsonPropertyName("account_status")] string? AccountStatus,
        [property: JsonPropertyName("vpn_access")] bool? VpnAccess);

    /// <summary>
    /// Protocol falls back to "wireguard" when the caller leaves it out, and it is still written
    /// under the "protocol" key.
    /// </summary>
    public sealed record LeaseCreateRequest(
        string Region,
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("node_key")] string NodeKey,
        [property: JsonPropertyName("protocol")] string Protocol = "wireguard");
}
