// Stand-in for WireGuardNT-PInvoke's WireGuard types (not served): the configuration, peer and event types the
// tunnel library reads, holding what a wg-quick text set and nothing the driver would have measured.
using System.Net;

namespace WireGuardNT_PInvoke;

public static class WireGuard
{
    public static class Win32
    {
        public enum ADDRESS_FAMILY : ushort
        {
            AF_INET = 2,
            AF_INET6 = 23,
        }
    }

    public sealed class WireGuardErrorEventArg : EventArgs
    {
        public WireGuardErrorEventArg(string message, int win32ErrorNum)
        {
            Message = message;
            Win32ErrorNum = win32ErrorNum;
        }

        public string Message { get; }
        public int Win32ErrorNum { get; }
    }

    public sealed class WireGuardInfoEventArg : EventArgs
    {
        public WireGuardInfoEventArg(string message) => Message = message;

        public string Message { get; }
    }

    /// <summary>An address with its prefix length, as written in Address / AllowedIPs.</summary>
    public readonly record struct IpNetwork(IPAddress Network, byte Cidr)
    {
        public override string ToString() => $"{Network}/{Cidr}";
    }

    public readonly record struct InAddr(IPAddress Addr);

    public struct WgAllowedIp
    {
        public Win32.ADDRESS_FAMILY AddressFamily;
        public InAddr V4;
        public byte Cidr;
    }

    /// <summary>One allowed IP of one peer, in the order the driver receives them.</summary>
    public struct WgPeerConfig
    {
        public WgAllowedIp allowdIp;
    }

    public sealed class IoctlWireGuardConfig
    {
        internal IoctlWireGuardConfig(WgPeerConfig[] peerConfigs) => WgPeerConfigs = peerConfigs;

        public WgPeerConfig[] WgPeerConfigs { get; }
    }

    public sealed class WGPeer
    {
        public byte[] PublicKey { get; set; } = Array.Empty<byte>();
        public IpNetwork[] AllowedIPs { get; set; } = Array.Empty<IpNetwork>();

        /// <summary>Default (year 1) until a handshake completes.</summary>
        public DateTime LastHandshake { get; set; }
        public ulong TxBytes { get; set; }
        public ulong RxBytes { get; set; }

        internal WGPeer Copy() => (WGPeer)MemberwiseClone();
    }

    public sealed class WgConfig
    {
        public byte[] PrivateKey { get; set; } = Array.Empty<byte>();

        /// <summary>The first [Interface] Address.</summary>
        public IpNetwork InterfaceNetwork { get; set; }

        /// <summary>0 when the text sets no MTU.</summary>
        public ushort InterfaceMtu { get; set; }

        public IPAddress[]? DnsAddresses { get; set; }
        public WGPeer[] Peers { get; set; } = Array.Empty<WGPeer>();

        /// <summary>The peers' allowed IPs flattened the way the configuration ioctl lays them out.</summary>
        public IoctlWireGuardConfig LoctlWireGuardConfig => new(
            Peers.SelectMany(p => p.AllowedIPs).Select(a =>
            {
                bool v4 = a.Network.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
                return new WgPeerConfig
                {
                    allowdIp = new WgAllowedIp
                    {
                        AddressFamily = v4 ? Win32.ADDRESS_FAMILY.AF_INET : Win32.ADDRESS_FAMILY.AF_INET6,
                        V4 = v4 ? new InAddr(a.Network) : default,
                        Cidr = a.Cidr,
                    },
                };
            }).ToArray());

        internal WgConfig Copy()
        {
            var copy = (WgConfig)MemberwiseClone();
            copy.Peers = Peers.Select(p => p.Copy()).ToArray();
            return copy;
        }
    }
}
