using System.Text.Json;

namespace Evvanex.Ipc;

/// <summary>
/// One envelope per pipe line (NDJSON). A request carries Id+Method; an answer
/// carries the same Id and either Result or Error; an event has Event+Data and
/// no Id.
/// </summary>
public sealed class IpcEnvelope
{
    public long? Id { get; set; }
    public string? Method { get; set; }
    /// <summary>
    /// Kept as raw JSON so the envelope can be parsed before Method or Event says which payload
    /// type to read.
    /// </summary>
    public JsonElement? Params { get; set; }
    public JsonElement? Result { get; set; }
    public IpcError? Error { get; set; }
    public string? Event { get; set; }
    public JsonElement? Data { get; set; }
}

public sealed record IpcError(string Code, string Message);

/// <summary>Payload of the "$cancel" control envelope.</summary>
public sealed record CancelParams(long Id);

public sealed record HelloParams(int ProtocolVersion, string ClientVersion);

/// <summary>Requests that carry no meaningful params.</summary>
public sealed record Empty
{
    /// <summary>
    /// A record with no members, so every instance compares equal and one shared object is enough.
    /// </summary>
    public static readonly Empty Instance = new();
}

/// <summary>
/// The service cannot be reached: not running, failed verification, or the
/// connection was lost.
/// </summary>
public sealed class IpcUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

public sealed class IpcRemoteException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers branch on the service's error code without parsing the message text.
    /// </summary>
    public string Code { get; } = code;
}
