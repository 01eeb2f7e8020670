using System.Net;
using System.Net.Sockets;

namespace Evvanex.Core.Routing;

/// <summary>
/// Turns a tunnel's IPv4 AllowedIPs into the routes to install on the tunnel interface, keeping
/// this host's LAN reachable while a full tunnel is up.
/// </summary>
public static class Ipv4LanBypassRoutes
{
    // Left on the physical interface when a default route is expanded: private networks,
    // link-local, multicast and the limited broadcast address.
    private static readonly Ipv4Cidr[] Bypassed =
    [
        new(0x0A000000, 8),   // 10.0.0.0/8
        new(0xAC100000, 12),  // 172.16.0.0/12
        new(0xC0A80000, 16),  // 192.168.0.0/16
        new(0xA9FE0000, 16),  // 169.254.0.0/16
        new(0xE0000000, 4),   // 224.0.0.0/4
        new(0xFFFFFFFF, 32),  // 255.255.255.255/32
    ];

    /// <summary>
    /// A default route (any /0) is replaced by the smallest set of prefixes covering everything
    /// except the bypassed ranges, and every IPv4 DNS server is added as a /32 so a resolver
    /// inside a private range still goes through the tunnel. Without a default route the list
    /// comes back unchanged.
    /// </summary>
    public static IReadOnlyList<Ipv4Cidr> BuildTunnelRoutes(
        IReadOnlyList<Ipv4Cidr> allowedIps, IEnumerable<IPAddress> dnsServers)
    {
        // Any /0 entry triggers the expansion; the list is returned as is otherwise.
        if (!allowedIps.Any(r => r.PrefixLength == 0))
            return allowedIps;

        var routes = new List<Ipv4Cidr>();
        AddUncovered(new Ipv4Cidr(0, 0), routes);
        foreach (var r in allowedIps)
        {
            // Other entries are kept unless already emitted, so one inside a bypassed range still
            // goes through the tunnel as the more specific route.
            if (r.PrefixLength != 0 && !routes.Contains(r))
                routes.Add(r);
        }

        foreach (var dns in dnsServers)
        {
            if (dns.AddressFamily != AddressFamily.InterNetwork)
                continue;
            var b = dns.GetAddressBytes();
            var pin = new Ipv4Cidr((uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3], 32);
            if (!routes.Contains(pin))
                routes.Add(pin);
        }

        return routes;
    }

    // Emits the parts of `prefix` outside every bypassed range, halving it where it overlaps one.
    private static void AddUncovered(Ipv4Cidr prefix, List<Ipv4Cidr> output)
    {
        var overlaps = false;
        foreach (var b in Bypassed)
        {
            // The prefix lies wholly inside a bypassed range, so nothing is emitted. Testing its
            // first address is enough because the range is no longer than the prefix.
            if (b.PrefixLength <= prefix.PrefixLength && b.Contains(prefix.Network))
                return; // wholly bypassed
            // A bypassed range that starts inside the prefix forces a split. Recursion stops at
            // the range's own length at the latest.
            if (prefix.Contains(b.Network))
                overlaps = true;
        }

        if (!overlaps)
        {
            output.Add(prefix);
            return;
        }

        var childLength = (byte)(prefix.PrefixLength + 1);
        AddUncovered(new Ipv4Cidr(prefix.Network, childLength), output);
        AddUncovered(new Ipv4Cidr(prefix.Network | (1u << (32 - childLength)), childLength), output);
    }
}
