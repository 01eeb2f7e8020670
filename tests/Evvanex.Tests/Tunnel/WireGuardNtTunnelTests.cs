/*
 * Takes WireGuardNtTunnel through start, policy reapply, plain stop and stop-keeping-kill-switch.
 * It then inspects InMemoryIpHelper's interfaces, routes and addresses alongside the WFP filter
 * list. Each start gets a fresh wg-quick config with random keys, a loopback endpoint and VpnDns
 * as resolver, so the DNS lock and kill switch are installed. AssertNothingLeftBehind defines what
 * a full stop must remove. PathMtuProbe is also checked while a kill switch is parked.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Evvanex.Core.Routing;
using Evvanex.Tunnel;
using Vanara.PInvoke.StandIn;
using static Evvanex.Tests.Tunnel.WfpHost;
using static Vanara.PInvoke.FwpUClnt;

namespace Evvanex.Tests.Tunnel;

[Collection("WfpHost")]
public sealed class WireGuardNtTunnelTests
{
    private const string Endpoint = "127.0.0.1";

    /// <summary>
    /// A new random 32-byte key in base64, so each WgQuick call has its own key pair.
    /// </summary>
    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string WgQuick() => $"""
        [Interface]
        PrivateKey = {Key()}
        Address = 127.66.0.2/32
        DNS = {VpnDns}
        MTU = 1380

        [Peer]
        PublicKey = {Key()}
        AllowedIPs = 0.0.0.0/0, ::/0
        Endpoint = {Endpoint}:51820
        PersistentKeepalive = 25
        """;

    /// <summary>
    /// Finds the adapter by its default alias; SingleOrDefault fails if more than one adapter
    /// matches.
    /// </summary>
    private static IpInterfaceEntry? TunnelInterface() =>
        InMemoryIpHelper.ListInterfaces().SingleOrDefault(i => i.Alias == WireGuardNtTunnel.DefaultAdapterName);

    private static void AssertNothingLeftBehind()
    {
        Assert.Null(TunnelInterface());
        Assert.Empty(InMemoryIpHelper.ListRoutes());
        Assert.Empty(InMemoryIpHelper.ListUnicastAddresses());
        Assert.Empty(Filters);
    }

    [Fact]
    public async Task StartGoesThroughEveryStepAndStopLeavesNothingBehind()
    {
        var log = new ConcurrentQueue<string>();
        // Appends the temp folder to PATH before the tunnel is constructed, so the assertion after
        // construction can check the earlier value became the tail.
        string path = Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator + Path.GetTempPath();
        Environment.SetEnvironmentVariable("PATH", path);
        using var tunnel = new WireGuardNtTunnel { WireGuardLog = log.Enqueue };
        Assert.EndsWith(path, Environment.GetEnvironmentVariable("PATH")); // native folders go in front of the rest
        await tunnel.StartAsync(WgQuick());

        Assert.True(tunnel.IsUp);
        Assert.True(tunnel.TryGetPreparedPeerEndpointIpLiteral(out string? endpoint));
        Assert.Equal(Endpoint, endpoint);
        Assert.True(tunnel.TryGetPeerTraffic(out ulong tx, out ulong rx));
        Assert.Equal(0UL, tx + rx);
        Assert.False(tunnel.HasPeerTrafficProof());

        // FindIndex takes the first line for each step; comparing the list with its sorted copy
        // proves the steps were logged in this order.
        string[] steps = { "Prepare/resolve", "creating Wintun adapter", "LAN bypass", "Routes/addr/tune", "WFP install", "SetInterfaceDnsSettings:", "Interface up", "SetConfiguration+SetStateUp" };
        var lines = log.ToList();
        var at = steps.Select(s => lines.FindIndex(l => l.Contains(s))).ToList();
        Assert.DoesNotContain(-1, at);
        Assert.Equal(at.Order(), at);

        var tunnelIf = TunnelInterface()!;
        var routes = InMemoryIpHelper.ListRoutes().Where(r => r.Luid.Equals(tunnelIf.Luid)).Select(r => $"{r.Destination}/{r.PrefixLength}");
        var expected = Ipv4LanBypassRoutes.BuildTunnelRoutes(new[] { new Ipv4Cidr(0, 0) }, new[] { VpnDns }).Select(c => c.ToString());
        Assert.Equal(expected.Order(), routes.Order());
        Assert.Contains($"{VpnDns}/32", routes);
        Assert.DoesNotContain("0.0.0.0/0", routes);

        var address = Assert.Single(InMemoryIpHelper.ListUnicastAddresses());
        Assert.Equal((IPAddress.Parse("127.66.0.2"), (byte)32), (address.Address, address.OnLinkPrefixLength));
        // The MTU from the config is applied to the tunnel's IPv4 interface.
        Assert.Equal(1380u, InMemoryIpHelper.FindIpInterface(tunnelIf.Luid, Vanara.PInvoke.Ws2_32.ADDRESS_FAMILY.AF_INET)!.Value.NlMtu);
        // Four filters carry the tunnel interface LUID.
        Assert.Equal(4, Filters.Count(f => f.Has(FWPM_CONDITION_IP_LOCAL_INTERFACE, tunnelIf.Luid.Value)));
        Assert.Equal(11, LanPermits()); // AllowLan defaults on

        tunnel.Stop();
        Assert.False(tunnel.IsUp);
        Assert.False(tunnel.TryGetPreparedPeerEndpointIpLiteral(out _));
        AssertNothingLeftBehind();
    }

    [Fact]
    public async Task ReapplySwapsThePolicyAndStopKeepingKillSwitchParksItForTheNextStart()
    {
        using var tunnel = new WireGuardNtTunnel();
        await tunnel.StartAsync(WgQuick());
        var first = Filters.Select(f => f.Id).ToHashSet();

        // Reapplying with LAN off replaces every filter with new ids and no LAN permits.
        tunnel.ReapplyFirewallPolicy(false);
        Assert.Equal(0, LanPermits());
        Assert.DoesNotContain(Filters, f => first.Contains(f.Id));
        int policy = Filters.Count;

        // The tunnel goes down and its routes are removed, but the same number of filters stays
        // parked.
        tunnel.StopKeepingKillSwitch();
        Assert.False(tunnel.IsUp);
        Assert.True(KillSwitchHandover.HasParked);
        Assert.Equal(policy, Filters.Count);
        Assert.Empty(InMemoryIpHelper.ListRoutes());
        var parked = Filters.Select(f => f.Id).ToHashSet();

        // The next start installs its own policy first, then removes the parked one.
        await tunnel.StartAsync(WgQuick());
        // The new start took over and removed the parked filters, so the total count is unchanged.
        Assert.False(KillSwitchHandover.HasParked);
        Assert.Equal(policy, Filters.Count);
        Assert.DoesNotContain(Filters, f => parked.Contains(f.Id));

        // A start whose own kill switch is not installed (no DNS to lock) leaves the parked one up.
        tunnel.StopKeepingKillSwitch();
        await tunnel.StartAsync(WgQuick().Replace($"DNS = {VpnDns}\n", "").Replace("127.66.0.2", "127.66.0.1"));
        Assert.True(KillSwitchHandover.HasParked);
        // Disposed by hand, because this start did not take over the parked session.
        KillSwitchHandover.DisposeParked();

        tunnel.Stop();
        AssertNothingLeftBehind();
    }

    [Fact]
    public async Task MtuProbeMeasuresLoopbackThroughTheParkedKillSwitch()
    {
        KillSwitchHandover.Park(Install());
        int parked = Filters.Count;
        var logs = new List<string>();
        try
        {
            // Probing loopback through the parked kill switch keeps 1420 and adds no lasting
            // filters.
            Assert.Equal(1420, await PathMtuProbe.ChooseWireGuardMtuAsync(IPAddress.Loopback, 1420, logs.Add, CancellationToken.None));
            Assert.Contains(logs, l => l.Contains("no reduction needed"));
            Assert.Equal(parked, Filters.Count);

            // Too small to be worth a probe: returned as is.
            logs.Clear();
            // At 1280 the value is returned without probing or logging.
            Assert.Equal(1280, await PathMtuProbe.ChooseWireGuardMtuAsync(IPAddress.Loopback, 1280, logs.Add, CancellationToken.None));
            Assert.Empty(logs);
        }
        finally
        {
            KillSwitchHandover.DisposeParked();
        }
    }
}
