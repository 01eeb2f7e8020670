namespace Evvanex.Core.Stealth;

// A kind of signal recognized in sing-box's log output.
public enum SingBoxLogSignalKind
{
    /// <summary>
    /// Member values are implicit, so inserting one renumbers every member after it.
    /// </summary>
    DefaultInterfaceChanged,
    EndpointSocketClosed,
    // The first connection left through an outbound: the tunnel carries traffic.
    FirstOutbound,
}
