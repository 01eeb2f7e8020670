using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Evvanex.Tunnel;

namespace Evvanex.Windows;

/// <summary>
/// The physical network this machine is on, read from its uplinks: the non-tunnel interfaces that are up and
/// have an IPv4 default gateway. EvvaNex's own adapters (WireGuard, sing-box, the IKEv2 PPP link) are never uplinks.
/// </summary>
public static class WindowsNetworkFingerprint
{
    /// <summary>
    /// Matched by name too, because these adapters need not report Tunnel or Ppp as their type.
    /// </summary>
    private static readonly string[] OwnAdapterNames = { WireGuardNtTunnel.DefaultAdapterName, "evvanex-sb0" };

    /// <summary>
    /// A short stable id of the current network (uplink, gateway, subnet and DNS suffix), so per-network
    /// measurements can be reused on the same network and not carried to another; "none" without an uplink.
    /// </summary>
    public static string Collect()
    {
        var parts = new List<string>();
        foreach (NetworkInterface nic in Uplinks())
        {
            IPInterfaceProperties props = nic.GetIPProperties();
            // Sorted so the order in which interfaces report gateways and addresses does not
            // change the id.
            string gateways = string.Join(",", Ipv4Gateways(props).Select(g => g.ToString()).Order(StringComparer.Ordinal));
            string subnets = string.Join(",", props.UnicastAddresses
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(u => $"{Network(u.Address, u.PrefixLength)}/{u.PrefixLength}")
                .Order(StringComparer.Ordinal));
            // The adapter id is part of the key: the same network reached through another adapter
            // gives another id.
            parts.Add($"{nic.Id}|{gateways}|{subnets}|{props.DnsSuffix}");
        }

        if (parts.Count == 0)
            return "none";
        // Sorted so the enumeration order of interfaces does not change the hash.
        parts.Sort(StringComparer.Ordinal);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
        // The first 8 bytes of SHA-256, as 16 hex characters.
        return Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>The uplinks' IPv4 DNS servers, in interface order, without duplicates.</summary>
    public static IReadOnlyList<IPAddress> GetUplinkIpv4DnsServers()
    {
        var servers = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface nic in Uplinks())
            {
                foreach (IPAddress dns in nic.GetIPProperties().DnsAddresses)
                {
                    // IPAddress.Any is skipped; Contains compares by value, so a resolver shared
                    // by two uplinks is listed once.
                    if (dns.AddressFamily == AddressFamily.InterNetwork && !dns.Equals(IPAddress.Any) && !servers.Contains(dns))
                        servers.Add(dns);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No answer from the stack: no uplink servers rather than a failed caller.
        }

        return servers;
    }

    /// <summary>
    /// Interfaces without an IPv4 default gateway are never uplinks, whatever else they carry.
    /// </summary>
    private static IEnumerable<NetworkInterface> Uplinks() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp)
            && !OwnAdapterNames.Contains(n.Name, StringComparer.OrdinalIgnoreCase)
            && Ipv4Gateways(n.GetIPProperties()).Any());

    private static IEnumerable<IPAddress> Ipv4Gateways(IPInterfaceProperties props) =>
        props.GatewayAddresses
            .Select(g => g.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

    private static IPAddress Network(IPAddress address, int prefixLength)
    {
        byte[] b = address.GetAddressBytes();
        for (int i = 0; i < b.Length; i++)
        {
            int keep = Math.Clamp(prefixLength - i * 8, 0, 8);
            b[i] &= (byte)(0xFF << (8 - keep));
        }

        return new IPAddress(b);
    }
}
