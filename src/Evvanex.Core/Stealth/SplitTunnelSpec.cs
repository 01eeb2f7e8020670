namespace Evvanex.Core.Stealth;

/// <summary>
/// Per-program split tunnelling for the sing-box slot, carried on the pipe with a start request.
/// Mirrors the split-tunnel preferences: with <see cref="BypassMode"/> the listed programs go
/// direct and everything else uses the tunnel; otherwise only the listed programs use the tunnel.
/// <see cref="AppPaths"/> are full paths of executables, the list of the active mode.
/// </summary>
public sealed record SplitTunnelSpec(
    bool Enabled,
    bool BypassMode,
    IReadOnlyList<string> AppPaths);
