using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

/// <summary>IPC body of <c>wg.start</c>.</summary>
public sealed record WgStartParams(long Handle, string WgQuick, bool AllowLan);
