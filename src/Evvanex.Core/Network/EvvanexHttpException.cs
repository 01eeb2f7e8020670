using System.Net;

namespace Evvanex.Core.Network;

/// <summary>The API answered with a non-success status. The body is kept for the error parsers.</summary>
public sealed class EvvanexHttpException(HttpStatusCode statusCode, string? responseBody)
    : Exception($"HTTP {(int)statusCode} {statusCode}")
{
    /// <summary>
    /// The message already reads like "HTTP 404 NotFound"; error parsers use StatusCode and
    /// ResponseBody instead.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;

    public string? ResponseBody { get; } = responseBody;
}
