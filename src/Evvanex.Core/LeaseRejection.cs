using System.Text.Json;
using Evvanex.Core.Network;

namespace Evvanex.Core;

/// <summary>
/// Tells a lease the server no longer has (LeaseDead: stop renewing, forget it) from a failure
/// that may pass (Transient: keep the lease and try again on the next tick).
/// </summary>
public static class LeaseRejection
{
    public const string LeaseNotFoundError = "lease_not_found";

    /// <summary>
    /// Either signal is enough: the error code trimmed and compared case-insensitively, or the
    /// phrase anywhere in the message, e.g. "Lease not found for token".
    /// </summary>
    public static bool IsLeaseNotFound(string? error, string? message) =>
        string.Equals(error?.Trim(), LeaseNotFoundError, StringComparison.OrdinalIgnoreCase)
        || (message?.Contains("lease not found", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Only an explicit "lease not found" answer kills the lease. Every other status (expired
    /// access token, rate limit, server error, a proxy's 404 page) is transient.
    /// </summary>
    public static LeaseRenewResult ClassifyHttpError(EvvanexHttpException ex)
    {
        string? error = null;
        string? message = null;
        if (!string.IsNullOrWhiteSpace(ex.ResponseBody))
        {
            try
            {
                // A non-JSON body, such as a proxy's HTML page, leaves both fields null and so
                // always classifies as Transient.
                using var doc = JsonDocument.Parse(ex.ResponseBody);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    error = Str(doc.RootElement, "error");
                    message = Str(doc.RootElement, "message");
                }
            }
            catch (JsonException)
            {
            }
        }

        // The message wins over the error code, e.g. "HTTP 404: lease not found", or "HTTP 502: no
        // detail" without a body.
        var detail = $"HTTP {(int)ex.StatusCode}: {message ?? error ?? "no detail"}";
        return IsLeaseNotFound(error, message)
            ? new LeaseRenewResult(LeaseRenewOutcome.LeaseDead, detail)
            : new LeaseRenewResult(LeaseRenewOutcome.Transient, detail);
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
