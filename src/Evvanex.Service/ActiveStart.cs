namespace Evvanex.Service;

/// <summary>
/// The slot of the last successful start and the exact IPC parameters it was started with
/// (<see cref="Evvanex.Ipc.WgStartParams"/>, <see cref="Evvanex.Ipc.Ikev2StartDto"/>,
/// <see cref="Evvanex.Ipc.StealthStartParams"/> or <see cref="Evvanex.Ipc.WgSingBoxStartParams"/>),
/// so the same tunnel can be started again without the app.
/// </summary>
public sealed record ActiveStart(TunnelSlot Slot, object Params);
