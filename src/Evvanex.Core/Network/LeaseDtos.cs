/*
 * Immutable records mapped to JSON by System.Text.Json; JsonPropertyName pins multiword properties
 * to snake_case keys, while the others follow the serializer's naming options.
 */
namespace Evvanex.Core.Network;

using System.Text.Json.Serialization;

/// <summary>
/// Port is nullable, so a payload without a port reads as null, not zero.
/// </summary>
public sealed record StealthRealityDto(
    int? Port,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("short_id")] string ShortId,
    string Sni
)
{
}
public sealed record StealthHysteria2Dto(
    int? Port,
    [property: JsonPropertyName("server_name")] string ServerName
)
{
}
public sealed record LeaseTokenBody(
    [property: JsonPropertyName("lease_token")] string LeaseToken
)
{
}
public sealed record SimpleOkResponse(bool Ok, string Error, string Message)
{
}
