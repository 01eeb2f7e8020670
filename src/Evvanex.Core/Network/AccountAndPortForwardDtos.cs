using System.Text.Json.Serialization;

namespace Evvanex.Core.Network;

/// <summary>
/// Fields without JsonPropertyName are named by the serializer's naming policy; the attributes pin
/// the snake_case names.
/// </summary>
public sealed record LoginOtpRequestBody(string Username);

/// <summary>Password sign-in, or code sign-in when <paramref name="Otp"/> is set (password then empty).</summary>
public sealed record LoginRequest(
    string Username,
    string Password,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("otp")] string? Otp = null);

public sealed record PortForwardRowDto(
    long Id,
    [property: JsonPropertyName("public_port")] int PublicPort,
    [property: JsonPropertyName("internal_port")] int InternalPort,
    string Protocol,
    bool Enabled);

/// <summary>
/// Nullable so that an absent field reads as null, not false.
/// </summary>
public sealed record PortForwardListResponse(
    bool Ok,
    string? Error,
    List<PortForwardRowDto>? Forwards,
    [property: JsonPropertyName("globally_enabled")] bool? GloballyEnabled);

/// <summary>Answer to a create or update: the row as the server now holds it.</summary>
public sealed record PortForwardResponse(bool Ok, string? Error, string? Message, PortForwardRowDto? Forward);

/// <summary>
/// No public port is sent; the client chooses only the internal port and protocol.
/// </summary>
public sealed record PortForwardCreateBody(
    [property: JsonPropertyName("internal_port")] int InternalPort,
    string Protocol);

public sealed record PortForwardUpdateBody(
    long Id,
    [property: JsonPropertyName("internal_port")] int InternalPort,
    string Protocol,
    bool? Enabled);

public sealed record PortForwardDeleteBody(long Id);

public sealed record PortForwardEnabledBody(bool Enabled);
