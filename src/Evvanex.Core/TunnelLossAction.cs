namespace Evvanex.Core;

// What to do about losing the tunnel.
public enum TunnelLossAction
{
    None,
    HoldBlock,
    ReleaseBlock,
}
