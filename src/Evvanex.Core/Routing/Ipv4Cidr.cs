namespace Evvanex.Core.Routing;

/// <summary>
/// An IPv4 prefix with the address in host byte order. Host bits below the prefix are cleared,
/// so two spellings of one prefix compare equal.
/// </summary>
public readonly record struct Ipv4Cidr
{
    public Ipv4Cidr(uint address, byte prefixLength)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLength, (byte)32);
        Network = address & Mask(prefixLength);
        PrefixLength = prefixLength;
    }

    public uint Network { get; }

    public byte PrefixLength { get; }

    /// <summary>The network address in network byte order, as IN_ADDR wants it.</summary>
    public byte[] NetworkBytes() =>
        [(byte)(Network >> 24), (byte)(Network >> 16), (byte)(Network >> 8), (byte)Network];

    internal bool Contains(uint address) => (address & Mask(PrefixLength)) == Network;

    /// <summary>
    /// /0 is special-cased because a uint shift uses only the low five bits of the count, so
    /// shifting by 32 would leave all ones instead of zero.
    /// </summary>
    internal static uint Mask(int prefixLength) =>
        prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);

    public override string ToString() => $"{new System.Net.IPAddress(NetworkBytes())}/{PrefixLength}";
}
