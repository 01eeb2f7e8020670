using System.Net;
using System.Net.Sockets;

namespace Evvanex.Core.WgQuick;

/// <summary>
/// For a profile without <c>DNS =</c>: WireGuard servers conventionally run their resolver on
/// the first host of the tunnel subnet (10.8.0.1 for a client at 10.8.0.5/24).
/// </summary>
public static class WgQuickGuessInternalDns
{
    /// <summary>
    /// The first host address of the tunnel subnet, or null for an IPv6 address or when that
    /// would be the client itself. A /31 or /32 client address (common in leases) says nothing
    /// about the subnet, so the surrounding /24 is assumed.
    /// </summary>
    public static IPAddress? FromTunnelIpv4Host(IPAddress host, byte prefixLength)
    {
        if (host.AddressFamily != AddressFamily.InterNetwork)
            return null;

        // Prefixes of 0, 31, 32 and anything above 30 fall back to /24. This also keeps the shift
        // below 32, because C# masks a shift count of 32 to 0, which would give an all-ones mask.
        var effective = prefixLength is > 0 and <= 30 ? prefixLength : 24;
        var b = host.GetAddressBytes();
        var address = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        var mask = uint.MaxValue << (32 - effective);
        var guess = (address & mask) + 1;
        // A client that is itself the first host gets no guess.
        if (guess == address)
            return null;

        return new IPAddress(new[] { (byte)(guess >> 24), (byte)(guess >> 16), (byte)(guess >> 8), (byte)guess });
    }
}
