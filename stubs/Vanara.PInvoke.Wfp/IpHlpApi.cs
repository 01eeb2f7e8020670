// Stand-in for Vanara.PInvoke.IpHlpApi (not served): the rows and functions the tunnel library calls, acting on
// the in-memory IP helper (InMemoryIpHelper) instead of the host's TCP/IP stack.
using System.Runtime.InteropServices;
using Vanara.PInvoke.StandIn;
using static Vanara.PInvoke.Ws2_32;

namespace Vanara.PInvoke;

public static class IpHlpApi
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_LUID : IEquatable<NET_LUID>
    {
        public ulong Value;

        public readonly bool Equals(NET_LUID other) => Value == other.Value;
        public override readonly bool Equals(object? obj) => obj is NET_LUID o && Equals(o);
        public override readonly int GetHashCode() => Value.GetHashCode();
        public override readonly string ToString() => $"0x{Value:X16}";
    }

    public enum MIB_IPFORWARD_PROTO : uint
    {
        MIB_IPPROTO_LOCAL = 2,
        MIB_IPPROTO_NETMGMT = 3,
    }

    public enum NL_DAD_STATE
    {
        IpDadStatePreferred = 4,
    }

    public enum NL_ROUTER_DISCOVERY_BEHAVIOR
    {
        RouterDiscoveryDisabled = 0,
        RouterDiscoveryEnabled = 1,
        RouterDiscoveryUnchanged = -1,
    }

    [Flags]
    public enum InterfaceAndOperStatusFlags : byte
    {
        HardwareInterface = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IP_ADDRESS_PREFIX
    {
        public SOCKADDR_INET Prefix;
        public byte PrefixLength;
    }

    /// <summary>
    /// These rows keep only the members the in-memory IP helper reads. The Windows structures have
    /// further members, such as lifetimes, origins and age, and different sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPFORWARD_ROW2
    {
        public NET_LUID InterfaceLuid;
        public IP_ADDRESS_PREFIX DestinationPrefix;
        public SOCKADDR_INET NextHop;
        public uint Metric;
        public MIB_IPFORWARD_PROTO Protocol;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_UNICASTIPADDRESS_ROW
    {
        public SOCKADDR_INET Address;
        public NET_LUID InterfaceLuid;
        public byte OnLinkPrefixLength;
        public NL_DAD_STATE DadState;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPINTERFACE_ROW
    {
        public ADDRESS_FAMILY Family;
        public NET_LUID InterfaceLuid;
        public uint InterfaceIndex;
        public bool UseAutomaticMetric;
        public bool ForwardingEnabled;
        public bool ManagedAddressConfigurationSupported;
        public bool OtherStatefulConfigurationSupported;
        public NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;
        public uint DadTransmits;
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
    }

    /// <summary>
    /// Only three members exist, while the Windows MIB_IF_ROW2 also holds alias, description, MTU,
    /// type and status fields, so this layout does not match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IF_ROW2
    {
        public NET_LUID InterfaceLuid;
        public uint InterfaceIndex;
        public InterfaceAndOperStatusFlags InterfaceAndOperStatusFlags;

        public MIB_IF_ROW2(uint interfaceIndex)
        {
            this = default;
            InterfaceIndex = interfaceIndex;
        }
    }

    /// <summary>Defaults as the OS sets them: protocol NETMGMT, metric left to the interface, no interface.</summary>
    public static void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row)
    {
        row = default;
        row.Protocol = MIB_IPFORWARD_PROTO.MIB_IPPROTO_NETMGMT;
        row.Metric = uint.MaxValue;
    }

    public static Win32Error CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row) => InMemoryIpHelper.AddRoute(row);

    public static Win32Error DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row) => InMemoryIpHelper.DeleteRoute(row);

    /// <summary>Defaults as the OS sets them: prefix length 255 means "derive from the address class".</summary>
    public static void InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW row)
    {
        row = default;
        row.OnLinkPrefixLength = 255;
    }

    public static Win32Error CreateUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row) => InMemoryIpHelper.AddUnicast(row);

    public static Win32Error DeleteUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row) => InMemoryIpHelper.DeleteUnicast(row);

    /// <summary>Marks every settable member "unchanged" so a later Set only writes what the caller filled in.</summary>
    public static void InitializeIpInterfaceEntry(out MIB_IPINTERFACE_ROW row)
    {
        row = default;
        row.RouterDiscoveryBehavior = NL_ROUTER_DISCOVERY_BEHAVIOR.RouterDiscoveryUnchanged;
        row.DadTransmits = uint.MaxValue;
        row.SitePrefixLength = uint.MaxValue;
        row.Metric = uint.MaxValue;
        row.NlMtu = uint.MaxValue;
    }

    public static Win32Error GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row) => InMemoryIpHelper.GetIpInterface(ref row);

    public static Win32Error SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row) => InMemoryIpHelper.SetIpInterface(row);

    public static Win32Error GetIfEntry2(ref MIB_IF_ROW2 row) => InMemoryIpHelper.GetInterface(ref row);
}
