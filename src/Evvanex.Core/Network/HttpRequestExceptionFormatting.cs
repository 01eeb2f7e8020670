using System.Net.Http;
using System.Net.Sockets;

namespace Evvanex.Core.Network;

public static class HttpRequestExceptionFormatting
{
    /// <summary>
    /// One diagnostic line for a failed request: the transport error kind, the status if any, the
    /// message, and the innermost cause (socket error code, TLS failure), which is what tells DNS,
    /// refusal and interception apart in a log.
    /// </summary>
    public static string Describe(HttpRequestException ex)
    {
        var parts = new List<string>();
        if (ex.HttpRequestError != HttpRequestError.Unknown)
        {
            parts.Add(ex.HttpRequestError.ToString());
        }

        if (ex.StatusCode is { } status)
        {
            parts.Add($"HTTP {(int)status}");
        }

        parts.Add(ex.Message);

        // Walks to the innermost cause; with a single inner exception that exception itself is
        // used.
        var root = ex.InnerException;
        while (root?.InnerException != null)
        {
            root = root.InnerException;
        }

        if (root != null)
        {
            parts.Add(root is SocketException se
                ? $"{nameof(SocketException)} {se.SocketErrorCode}: {se.Message}"
                : $"{root.GetType().Name}: {root.Message}");
        }

        // Example: "ConnectionError | message | SocketException ConnectionRefused: message".
        return string.Join(" | ", parts);
    }
}
