using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Vanara.PInvoke;

using static Vanara.PInvoke.IpHlpApi;

namespace Evvanex.Tunnel
{
    /// <summary>Uplink discovery that asks the OS whether an interface is backed by hardware: a
    /// virtual adapter can report `Ethernet` and `OperationalStatus.Up` just like a real one, but
    /// lacks the hardware flag in `MIB_IF_ROW2.InterfaceAndOperStatusFlags`.</summary>
    public static class UplinkInterfaces
    {
        public static bool IsHardwareInterface(uint ifIndex)
        {
            try
            {
                MIB_IF_ROW2 row = new(ifIndex);
                // A failed lookup counts as hardware, like the catch below, so an unknown row
                // never excludes an interface.
                return GetIfEntry2(ref row).Failed || row.InterfaceAndOperStatusFlags.HasFlag(InterfaceAndOperStatusFlags.HardwareInterface);
            }
            catch
            {
                return true;     // indeterminate must not pin a caller to a logically-down interface
            }
        }

        public static bool HasUplinkWithGateway(bool hardwareOnly) {
            try {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && !string.Equals(n.Name, "evvanex-sb0", StringComparison.OrdinalIgnoreCase)
            && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
            && (!hardwareOnly || IsHardwareInterface((uint)n.GetIPProperties().GetIPv4Properties().Index)));
            } catch {
                // Enumeration errors report an uplink as present, failing open like
                // IsHardwareInterface.
                return true;
            }
        }
    }
}
