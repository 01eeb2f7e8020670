using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

/// <summary>IPC body of <c>slot.stop</c>.</summary>
public sealed record SlotStopParams(long Handle, bool KeepKillSwitch);
