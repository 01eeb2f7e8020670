/*
 * Shared helpers for the serial WfpHost collection. They read the engine's current filter list,
 * match conditions, and convert IPv4 addresses to the integers conditions store. They also count
 * LAN permits, install a standard full-tunnel session, and act as another program by opening a
 * second engine handle and adding a block filter.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using Evvanex.Tunnel;
using Vanara.PInvoke;
using Vanara.PInvoke.StandIn;
using static Vanara.PInvoke.FwpUClnt;

namespace Evvanex.Tests.Tunnel;

// The filtering engine, IP helper and KillSwitchHandover are process-wide: these tests run one at a time.
[CollectionDefinition("WfpHost", DisableParallelization = true)]
public sealed class WfpHostCollection
{
}

internal static class WfpHost
{
    /// <summary>
    /// Used as the tunnel DNS server by both the kill-switch and WireGuard tests.
    /// </summary>
    public static readonly IPAddress VpnDns = IPAddress.Parse("127.66.0.1");

    public static IReadOnlyList<WfpFilterEntry> Filters => InMemoryWfpEngine.ListFilters();

    /// <summary>
    /// Values are compared with Equals on boxed objects, so types must match exactly: a boxed byte
    /// 17 does not equal an int 17, which is why callers cast.
    /// </summary>
    public static bool Has(this WfpFilterEntry f, Guid field, object value) =>
        f.Conditions.Any(c => c.FieldKey == field && Equals(c.Value, value));

    public static uint Wire(IPAddress ip) => BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());

    /// <summary>IPv4 LAN permits: one range condition each, plus the limited-broadcast permit.</summary>
    public static int LanPermits() => Filters.Count(f => f.Conditions.Count == 1 &&
        (f.Conditions[0].Value is WfpRange { Low: uint } || Equals(f.Conditions[0].Value, 0xFFFFFFFFu)));

    /// <summary>
    /// Throws instead of returning null, so tests can use the session directly.
    /// </summary>
    public static EvvanexWfpSession Install(bool allowLan = false) =>
        EvvanexWfpSession.TryInstall(0x0035000042000000, new[] { VpnDns }, allowLan, null)
        ?? throw new InvalidOperationException("install failed");

    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineOpen0", CharSet = CharSet.Unicode)]
    private static extern uint NativeOpen(string? serverName, uint authnService, nint authIdentity, nint session, out nint engine);

    /// <summary>An engine session of some other program.</summary>
    public static SafeHFWPENG OpenEngine()
    {
        // A zero return means success, and the SafeHFWPENG is created to own and close the handle.
        Assert.Equal(0u, NativeOpen(null, 10, 0, 0, out nint h));
        return new SafeHFWPENG(h, true);
    }

    /// <summary>
    /// Adds a weight-1 block on the IPv4 ALE connect layer in the given sublayer under the given
    /// display name, and returns the engine-assigned id.
    /// </summary>
    public static ulong AddFilter(SafeHFWPENG engine, Guid subLayer, string name)
    {
        var filter = new FWPM_FILTER0
        {
            displayData = new FWPM_DISPLAY_DATA0 { name = name, description = "other software" },
            layerKey = FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            subLayerKey = subLayer,
            action = new FWPM_ACTION0 { type = FWP_ACTION_TYPE.FWP_ACTION_BLOCK },
            weight = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT64, uint64 = 1 },
        };
        ulong id = 0;
        Assert.True(FwpmFilterAdd0(engine, ref filter, default, ref id).Succeeded);
        return id;
    }
}
