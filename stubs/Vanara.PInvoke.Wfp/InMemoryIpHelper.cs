// Stand-in for the host's IP helper state behind iphlpapi.dll: interfaces, per-family IP interface settings,
// unicast addresses and routes, kept in memory. The host's own interfaces are listed once from .NET's
// NetworkInterface (hardware-backed when the kernel shows a device for them); virtual adapters are added by the
// WireGuardNT stand-in. Deleting an interface takes its routes and addresses with it, as the OS does.
using System.Net;
using System.Net.NetworkInformation;
using static Vanara.PInvoke.IpHlpApi;
using static Vanara.PInvoke.Ws2_32;

namespace Vanara.PInvoke.StandIn;

public sealed record IpInterfaceEntry(NET_LUID Luid, uint Index, string Alias, bool Hardware);

public sealed record IpRouteEntry(NET_LUID Luid, IPAddress Destination, byte PrefixLength, IPAddress? NextHop, uint Metric)
{
    public override string ToString() => $"{Destination}/{PrefixLength} via {NextHop} on {Luid} metric {Metric}";
}

public sealed record IpUnicastEntry(NET_LUID Luid, IPAddress Address, byte OnLinkPrefixLength);

public static class InMemoryIpHelper
{
    private const uint ErrorNotFound = 1168;
    private const uint ErrorInvalidParameter = 87;
    private const uint ErrorObjectAlreadyExists = 5010;
    private const ulong IfTypeEthernet = 6;
    private const ulong IfTypeSoftwareLoopback = 24;

    private static readonly object Gate = new();
    private static readonly List<IpInterfaceEntry> Interfaces = new();
    private static readonly Dictionary<(ulong Luid, ADDRESS_FAMILY Family), MIB_IPINTERFACE_ROW> IpInterfaces = new();
    private static readonly List<IpRouteEntry> RouteTable = new();
    private static readonly List<IpUnicastEntry> UnicastTable = new();
    private static bool _hostListed;

    public static IReadOnlyList<IpInterfaceEntry> ListInterfaces()
    {
        lock (Gate) { EnsureHostInterfaces(); return Interfaces.ToArray(); }
    }

    public static IReadOnlyList<IpRouteEntry> ListRoutes()
    {
        lock (Gate) return RouteTable.ToArray();
    }

    public static IReadOnlyList<IpUnicastEntry> ListUnicastAddresses()
    {
        lock (Gate) return UnicastTable.ToArray();
    }

    /// <summary>The IP interface row (MTU, metric, ...) of one family, or null when there is none.</summary>
    public static MIB_IPINTERFACE_ROW? FindIpInterface(NET_LUID luid, ADDRESS_FAMILY family)
    {
        lock (Gate) return IpInterfaces.TryGetValue((luid.Value, family), out var row) ? row : null;
    }

    /// <summary>Creates a virtual interface (the way a driver registers its adapter) with default IPv4/IPv6 settings.</summary>
    internal static NET_LUID AddVirtualInterface(string alias, ulong ifType, uint defaultMtu)
    {
        lock (Gate)
        {
            EnsureHostInterfaces();
            uint index = Interfaces.Count == 0 ? 1 : Interfaces.Max(i => i.Index) + 1;
            // The interface index is put into the LUID's NetLuidIndex bits here. Windows assigns
            // NetLuidIndex on its own, so a real LUID does not reveal the ifIndex.
            var luid = new NET_LUID { Value = (ifType << 48) | ((ulong)index << 24) };
            Interfaces.Add(new IpInterfaceEntry(luid, index, alias, Hardware: false));
            foreach (var family in new[] { ADDRESS_FAMILY.AF_INET, ADDRESS_FAMILY.AF_INET6 })
            {
                IpInterfaces[(luid.Value, family)] = new MIB_IPINTERFACE_ROW
                {
                    Family = family,
                    InterfaceLuid = luid,
                    InterfaceIndex = index,
                    UseAutomaticMetric = true,
                    RouterDiscoveryBehavior = NL_ROUTER_DISCOVERY_BEHAVIOR.RouterDiscoveryEnabled,
                    DadTransmits = 1,
                    NlMtu = defaultMtu,
                };
            }

            return luid;
        }
    }

    internal static void RemoveInterface(NET_LUID luid)
    {
        lock (Gate)
        {
            Interfaces.RemoveAll(i => i.Luid.Equals(luid));
            IpInterfaces.Remove((luid.Value, ADDRESS_FAMILY.AF_INET));
            IpInterfaces.Remove((luid.Value, ADDRESS_FAMILY.AF_INET6));
            RouteTable.RemoveAll(r => r.Luid.Equals(luid));
            UnicastTable.RemoveAll(u => u.Luid.Equals(luid));
        }
    }

    internal static Win32Error AddRoute(in MIB_IPFORWARD_ROW2 row)
    {
        if (!TryReadRoute(row, out var entry))
            return ErrorInvalidParameter;
        lock (Gate)
        {
            if (!HasInterface(row.InterfaceLuid))
                return ErrorNotFound;
            if (RouteTable.Any(r => SameRoute(r, entry)))
                return ErrorObjectAlreadyExists;
            RouteTable.Add(entry);
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error DeleteRoute(in MIB_IPFORWARD_ROW2 row)
    {
        if (!TryReadRoute(row, out var entry))
            return ErrorInvalidParameter;
        lock (Gate)
            return RouteTable.RemoveAll(r => SameRoute(r, entry)) > 0 ? Win32Error.ERROR_SUCCESS : ErrorNotFound;
    }

    internal static Win32Error AddUnicast(in MIB_UNICASTIPADDRESS_ROW row)
    {
        IPAddress? address = row.Address.ToIPAddress();
        if (address is null || (row.OnLinkPrefixLength != 255 && !PrefixFits(address, row.OnLinkPrefixLength)))
            return ErrorInvalidParameter;
        NET_LUID luid = row.InterfaceLuid;
        lock (Gate)
        {
            if (!HasInterface(luid))
                return ErrorNotFound;
            if (UnicastTable.Any(u => u.Luid.Equals(luid) && u.Address.Equals(address)))
                return ErrorObjectAlreadyExists;
            // Unlike Windows, adding an address puts no on-link or host routes into the route
            // table, so ListRoutes shows only routes added through AddRoute.
            UnicastTable.Add(new IpUnicastEntry(row.InterfaceLuid, address, row.OnLinkPrefixLength));
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error DeleteUnicast(in MIB_UNICASTIPADDRESS_ROW row)
    {
        IPAddress? address = row.Address.ToIPAddress();
        if (address is null)
            return ErrorInvalidParameter;
        NET_LUID luid = row.InterfaceLuid;
        lock (Gate)
            return UnicastTable.RemoveAll(u => u.Luid.Equals(luid) && u.Address.Equals(address)) > 0 ? Win32Error.ERROR_SUCCESS : ErrorNotFound;
    }

    internal static Win32Error GetIpInterface(ref MIB_IPINTERFACE_ROW row)
    {
        lock (Gate)
        {
            if (!IpInterfaces.TryGetValue((row.InterfaceLuid.Value, row.Family), out var stored))
                return ErrorNotFound;
            row = stored;
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error SetIpInterface(in MIB_IPINTERFACE_ROW row)
    {
        lock (Gate)
        {
            if (!IpInterfaces.TryGetValue((row.InterfaceLuid.Value, row.Family), out var stored))
                return ErrorNotFound;
            if (row.NlMtu != uint.MaxValue && row.NlMtu < 576 && row.Family == ADDRESS_FAMILY.AF_INET)
                return ErrorInvalidParameter;
            if (row.NlMtu != uint.MaxValue && row.NlMtu < 1280 && row.Family == ADDRESS_FAMILY.AF_INET6)
                return ErrorInvalidParameter;

            // Members left at their "unchanged" value keep what is stored.
            var updated = row;
            if (row.RouterDiscoveryBehavior == NL_ROUTER_DISCOVERY_BEHAVIOR.RouterDiscoveryUnchanged) updated.RouterDiscoveryBehavior = stored.RouterDiscoveryBehavior;
            if (row.DadTransmits == uint.MaxValue) updated.DadTransmits = stored.DadTransmits;
            if (row.SitePrefixLength == uint.MaxValue) updated.SitePrefixLength = stored.SitePrefixLength;
            if (row.Metric == uint.MaxValue) updated.Metric = stored.Metric;
            if (row.NlMtu == uint.MaxValue) updated.NlMtu = stored.NlMtu;
            updated.InterfaceIndex = stored.InterfaceIndex;
            IpInterfaces[(row.InterfaceLuid.Value, row.Family)] = updated;
            return Win32Error.ERROR_SUCCESS;
        }
    }

    /// <summary>Looks the interface up by LUID when one is given, else by index (as GetIfEntry2 does).</summary>
    internal static Win32Error GetInterface(ref MIB_IF_ROW2 row)
    {
        lock (Gate)
        {
            EnsureHostInterfaces();
            ulong luid = row.InterfaceLuid.Value;
            uint index = row.InterfaceIndex;
            var found = luid != 0
                ? Interfaces.FirstOrDefault(i => i.Luid.Value == luid)
                : Interfaces.FirstOrDefault(i => i.Index == index);
            if (found is null)
                return Win32Error.ERROR_FILE_NOT_FOUND;
            row.InterfaceLuid = found.Luid;
            row.InterfaceIndex = found.Index;
            // Only the hardware bit is set here; Windows also reports bits such as connector
            // present or media not connected.
            row.InterfaceAndOperStatusFlags = found.Hardware ? InterfaceAndOperStatusFlags.HardwareInterface : 0;
            return Win32Error.ERROR_SUCCESS;
        }
    }

    private static bool HasInterface(NET_LUID luid)
    {
        EnsureHostInterfaces();
        return Interfaces.Any(i => i.Luid.Equals(luid));
    }

    private static void EnsureHostInterfaces()
    {
        if (_hostListed) return;
        _hostListed = true;
        // Host interfaces get only an entry in the interface list, with no IP interface rows,
        // routes or addresses. GetIpInterface on one therefore gives not found where Windows
        // returns its settings, and a NIC without IPv4 properties is left out.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            uint index;
            try { index = (uint)nic.GetIPProperties().GetIPv4Properties().Index; }
            catch (NetworkInformationException) { continue; }
            catch (PlatformNotSupportedException) { continue; }

            // Every non-loopback host interface is typed as Ethernet, whereas Windows uses each
            // adapter's own interface type, such as Wi-Fi or PPP.
            ulong ifType = nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ? IfTypeSoftwareLoopback : IfTypeEthernet;
            // The hardware flag comes from Linux sysfs; where that folder is absent, every host
            // interface reads as not hardware.
            bool hardware = Directory.Exists(Path.Combine("/sys/class/net", nic.Name, "device"));
            Interfaces.Add(new IpInterfaceEntry(new NET_LUID { Value = (ifType << 48) | ((ulong)index << 24) }, index, nic.Name, hardware));
        }
    }

    private static bool TryReadRoute(in MIB_IPFORWARD_ROW2 row, out IpRouteEntry entry)
    {
        entry = null!;
        IPAddress? destination = row.DestinationPrefix.Prefix.ToIPAddress();
        if (destination is null || !PrefixFits(destination, row.DestinationPrefix.PrefixLength))
            return false;
        IPAddress? nextHop = row.NextHop.ToIPAddress();
        if (nextHop is not null && nextHop.AddressFamily != destination.AddressFamily)
            return false;
        entry = new IpRouteEntry(row.InterfaceLuid, destination, row.DestinationPrefix.PrefixLength, nextHop, row.Metric);
        return true;
    }

    private static bool PrefixFits(IPAddress address, byte prefixLength) =>
        prefixLength <= (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);

    private static bool SameRoute(IpRouteEntry a, IpRouteEntry b) =>
        a.Luid.Equals(b.Luid) && a.Destination.Equals(b.Destination) && a.PrefixLength == b.PrefixLength && Equals(a.NextHop, b.NextHop);
}
