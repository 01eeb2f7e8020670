namespace Evvanex.Service;

/// <summary>The three independent transport slots the tunnel controller owns.</summary>
public enum TunnelSlot
{
    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order.
    /// </summary>
    WireGuard,
    Ikev2,
    SingBox,
}
