using System;
using System.Net.Http;
using System.Security.Authentication;

namespace Evvanex.Core.Network;

public sealed class ApiUnreachableException : Exception
{
    public const string DefaultMessage = "Unable to connect to evvanex.com";

    /// <summary>
    /// Localized user-facing message resolver. Falls back to <see cref="DefaultMessage"/> when null
    /// or when the resolver returns null/whitespace.
    /// </summary>
    public static Func<string?>? LocalizedMessage { get; set; }

    public ApiUnreachableException(Exception cause) : base(DefaultMessage, cause)
    {
        // Keeps the technical cause apart from the user-facing Message.
        Detail = cause is HttpRequestException httpEx
            ? HttpRequestExceptionFormatting.Describe(httpEx)
            : cause.Message;
    }

    public string Detail { get; }

    /// <summary>
    /// Resolved on every read, not at construction, so a resolver assigned later still applies.
    /// Whitespace results fall back too.
    /// </summary>
    public override string Message
    {
        get
        {
            var localized = LocalizedMessage?.Invoke();
            return string.IsNullOrWhiteSpace(localized) ? DefaultMessage : localized;
        }
    }
}
