using System.Text.Json;

namespace Evvanex.Core;

/// <summary>The error fields of a refused login: error code, message and, for vpn_inactive, the account status.</summary>
public sealed record LoginApiError(string? Error, string Message, string? AccountStatus);

/// <summary>Turns the backend's error JSON ({"ok":false,"error":...,"message":...}) into user-facing text.</summary>
public static class HttpErrorParsing
{
    /// <summary>The body's message, else its error code, else the bare status.</summary>
    public static string ParseHttpErrorFromRaw(int statusCode, string body)
    {
        // Blank or missing message falls through to the error code, then to the status, so the
        // result is never empty.
        var (error, message, _) = ReadErrorFields(body);
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message.Trim();
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            return error.Trim();
        }

        return $"HTTP {statusCode}";
    }

    /// <summary>Null when the body is not a JSON object with at least an error or a message.</summary>
    public static LoginApiError? ParseLoginApiError(string body)
    {
        var (error, message, accountStatus) = ReadErrorFields(body);
        // Only null counts as absent here, so a body with a whitespace-only message or error still
        // yields a LoginApiError.
        if (error == null && message == null)
        {
            return null;
        }

        // Message falls back to the trimmed error code, so it is never null; it is "" only when
        // error is null and message is blank.
        return new LoginApiError(
            error?.Trim(),
            string.IsNullOrWhiteSpace(message) ? error?.Trim() ?? "" : message.Trim(),
            accountStatus);
    }

    private static (string? Error, string? Message, string? AccountStatus) ReadErrorFields(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null, null);
        }

        try
        {
            // Malformed JSON throws JsonException, caught below so it reads the same as an empty
            // body.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null, null);
            }

            return (Str(doc.RootElement, "error"), Str(doc.RootElement, "message"), Str(doc.RootElement, "account_status"));
        }
        catch (JsonException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Numbers, JSON null and nested values count as absent instead of throwing.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
