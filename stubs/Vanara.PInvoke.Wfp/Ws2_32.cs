// Stand-in for Vanara.PInvoke.Ws2_32 (not served): the socket address types that the IP helper rows carry.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static class Ws2_32
{
    public enum ADDRESS_FAMILY : ushort
    {
        AF_INET = 2,
        AF_INET6 = 23,
    }

    /// <summary>IPv4 address held in network byte order, as in_addr.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IN_ADDR
    {
        public uint S_addr;

        public IN_ADDR(byte[] v4)
        {
            if (v4 is not { Length: 4 })
                throw new ArgumentException("An IPv4 address is 4 bytes.", nameof(v4));
            S_addr = BitConverter.ToUInt32(v4, 0);
        }

        public static readonly IN_ADDR INADDR_ANY = default;

        internal readonly byte[] GetAddressBytes() => BitConverter.GetBytes(S_addr);
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IN6_ADDR
    {
        private fixed byte _bytes[16];

        public IN6_ADDR(byte[] v6)
        {
            if (v6 is not { Length: 16 })
                throw new ArgumentException("An IPv6 address is 16 bytes.", nameof(v6));
            for (int i = 0; i < 16; i++)
                _bytes[i] = v6[i];
        }

        internal readonly byte[] GetAddressBytes()
        {
            var b = new byte[16];
            for (int i = 0; i < 16; i++)
                b[i] = _bytes[i];
            return b;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SOCKADDR_IN
    {
        public ADDRESS_FAMILY sin_family;
        public IN_ADDR sin_addr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SOCKADDR_IN6
    {
        public ADDRESS_FAMILY sin6_family;
        public IN6_ADDR sin6_addr;
    }

    /// <summary>SOCKADDR_INET union: the family field overlays both members' family.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct SOCKADDR_INET
    {
        [FieldOffset(0)] public SOCKADDR_IN Ipv4;
        [FieldOffset(0)] public SOCKADDR_IN6 Ipv6;
        [FieldOffset(0)] public ADDRESS_FAMILY si_family;

        /// <summary>The address this union holds, or null when its family is neither IPv4 nor IPv6.</summary>
        internal readonly System.Net.IPAddress? ToIPAddress() => si_family switch
        {
            ADDRESS_FAMILY.AF_INET => new System.Net.IPAddress(Ipv4.sin_addr.GetAddressBytes()),
            ADDRESS_FAMILY.AF_INET6 => new System.Net.IPAddress(Ipv6.sin6_addr.GetAddressBytes()),
            _ => null,
        };
    }
}
