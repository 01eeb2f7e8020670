/*
 * Each public method is a one-line wrapper that hands SendAsync an HTTP method, a path relative to
 * the API base, an optional bearer value and an optional request body. SendAsync builds the
 * request, serializes the body with the shared JSON options and reads the whole response as text
 * before it checks the status. A failure status throws with that text; otherwise the text is
 * deserialized into the typed response. No state is shared between calls except the injected
 * HttpClient and the base address.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Core.Network;

/// <summary>
/// Thin typed client for the EvvaNex VPN API under <c>{origin}/api/vpn/</c>. A non-success status
/// throws <see cref="EvvanexHttpException"/> with the body; transport failures surface as
/// HttpRequestException / OperationCanceledException; an unreadable body as JsonException.
/// The repository maps all three.
/// </summary>
public sealed class EvvanexHttpApi
{
    // Names without an explicit JsonPropertyName are single words, so snake_case and lower case agree.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly string _base;

    public EvvanexHttpApi(HttpClient http, string origin)
    {
        _http = http;
        // TrimEnd removes every trailing slash before the fixed suffix is added, so an origin
        // given with or without a trailing slash yields the same base, and the paths passed to
        // SendAsync must not start with a slash.
        _base = origin.TrimEnd('/') + "/api/vpn/";
    }

    /// <summary>
    /// Login, code request and refresh pass a null bearer, so these requests go out without an
    /// Authorization header.
    /// </summary>
    public Task<LoginOtpRequestResponse> LoginOtpRequestAsync(LoginOtpRequestBody body, CancellationToken ct = default) =>
        SendAsync<LoginOtpRequestResponse>(HttpMethod.Post, "login/otp", null, body, ct);

    public Task<TokenResponse> LoginAsync(LoginRequest body, CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "login", null, body, ct);

    public Task<TokenResponse> RefreshAsync(RefreshRequest body, CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "refresh", null, body, ct);

    public Task<AccountStatusResponse> AccountAsync(string bearer, CancellationToken ct = default) =>
        SendAsync<AccountStatusResponse>(HttpMethod.Get, "account", bearer, null, ct);

    public Task<ClientInfoResponse> ClientInfoAsync(string bearer, CancellationToken ct = default) =>
        SendAsync<ClientInfoResponse>(HttpMethod.Get, "client-info", bearer, null, ct);

    /// <summary>
    /// The protocol is escaped as a query value, so a space or an ampersand in it cannot add or
    /// split query parameters.
    /// </summary>
    public Task<RegionsResponse> RegionsAsync(string bearer, string protocol, CancellationToken ct = default) =>
        SendAsync<RegionsResponse>(HttpMethod.Get, "regions?protocol=" + Uri.EscapeDataString(protocol), bearer, null, ct);

    public Task<LeaseCreateResponse> LeaseCreateAsync(string bearer, LeaseCreateRequest body, CancellationToken ct = default) =>
        SendAsync<LeaseCreateResponse>(HttpMethod.Post, "lease", bearer, body, ct);

    public Task<SimpleOkResponse> LeaseRenewAsync(string bearer, LeaseTokenBody body, CancellationToken ct = default) =>
        SendAsync<SimpleOkResponse>(HttpMethod.Post, "lease/renew", bearer, body, ct);

    public Task<SimpleOkResponse> LeaseReleaseAsync(string bearer, LeaseTokenBody body, CancellationToken ct = default) =>
        SendAsync<SimpleOkResponse>(HttpMethod.Post, "lease/release", bearer, body, ct);

    public Task<PortForwardListResponse> PortForwardListAsync(string bearer, CancellationToken ct = default) =>
        SendAsync<PortForwardListResponse>(HttpMethod.Get, "port-forwards", bearer, null, ct);

    public Task<PortForwardResponse> PortForwardCreateAsync(string bearer, PortForwardCreateBody body, CancellationToken ct = default) =>
        SendAsync<PortForwardResponse>(HttpMethod.Post, "port-forwards/create", bearer, body, ct);

    public Task<PortForwardResponse> PortForwardUpdateAsync(string bearer, PortForwardUpdateBody body, CancellationToken ct = default) =>
        SendAsync<PortForwardResponse>(HttpMethod.Post, "port-forwards/update", bearer, body, ct);

    public Task<SimpleOkResponse> PortForwardDeleteAsync(string bearer, PortForwardDeleteBody body, CancellationToken ct = default) =>
        SendAsync<SimpleOkResponse>(HttpMethod.Post, "port-forwards/delete", bearer, body, ct);

    public Task<SimpleOkResponse> PortForwardEnabledAsync(string bearer, PortForwardEnabledBody body, CancellationToken ct = default) =>
        SendAsync<SimpleOkResponse>(HttpMethod.Post, "port-forwards/enabled", bearer, body, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? bearer, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _base + path);
        if (bearer != null)
        {
            // The bearer string is parsed as the whole header value, so callers pass the scheme
            // and the token together, for example "Bearer abc"; an unparseable value makes Parse
            // throw FormatException before anything is sent.
            request.Headers.Authorization = AuthenticationHeaderValue.Parse(bearer);
        }

        if (body != null)
        {
            // The runtime type is serialized, so the record's own properties go out under their
            // JsonPropertyName or snake_case names; a null property is left out, so a LoginRequest
            // with no Otp carries no otp field.
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        // ConfigureAwait(false) keeps the continuations off the caller's UI context, and the using
        // disposes the response once the text is read.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so that a refusal's JSON reaches
        // EvvanexHttpException for the error parsers.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new EvvanexHttpException(response.StatusCode, text);
        }

        // A literal JSON null body deserializes to null and is turned into a JsonException, so
        // callers handle it like any other unreadable body.
        return JsonSerializer.Deserialize<T>(text, Json)
               ?? throw new JsonException($"Empty response body from {path}");
    }
}
