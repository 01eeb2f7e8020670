using System.Text.Json;
using static Evvanex.Core.HttpErrorParsing;

namespace Evvanex.Core;

/// <summary>
/// A refused lease. Carries the server's error code and reason (e.g.
/// <see cref="LeaseFailureReason.SavedNodeUnavailable"/>) so callers can tell failure kinds
/// apart without re-parsing the message text.
/// </summary>
public sealed class LeaseCreateException(string message, string? reason, string? error) : Exception(message)
{
    public string? Reason { get; } = reason;

    public string? Error { get; } = error;

    public static LeaseCreateException FromHttpError(int statusCode, string? body)
    {
        string? error = null;
        string? reason = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            // An unparseable body leaves Reason and Error null, but the message still falls back
            // to the bare status.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    error = Str(doc.RootElement, "error");
                    // Reason is trimmed before callers compare it; Error is kept exactly as sent.
                    reason = Str(doc.RootElement, "reason")?.Trim();
                }
            }
            catch (JsonException)
            {
            }
        }

        // A null body becomes "" so the message falls back to "HTTP {status}".
        return new LeaseCreateException(ParseHttpErrorFromRaw(statusCode, body ?? ""), reason, error);
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
