/*
 * Checks the filters that EvvanexWfpSession and its overlays put in the filtering engine, by
 * reading WfpHost.Filters and comparing actions, sublayers, weights and conditions. Install gives
 * a full-tunnel session for a fixed interface LUID with VpnDns locked, and other tests build a
 * WfpInstallSpec directly. Some overlays add filters only while a session is parked in
 * KillSwitchHandover, so the park, hold, drop and release states are walked in order. The startup
 * sweep is checked against filters added through a second engine handle, as another program would
 * add them. Each test leaves the filter list empty or holding only what it added itself.
 */
using System.Net;
using Evvanex.Tunnel;
using Vanara.PInvoke.StandIn;
using static Evvanex.Tests.Tunnel.WfpHost;
using static Vanara.PInvoke.FwpUClnt;

namespace Evvanex.Tests.Tunnel;

[Collection("WfpHost")]
public sealed class KillSwitchTests
{
    private const FWP_ACTION_TYPE Permit = FWP_ACTION_TYPE.FWP_ACTION_PERMIT;
    private const FWP_ACTION_TYPE Block = FWP_ACTION_TYPE.FWP_ACTION_BLOCK;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FullTunnelSpecPermitsTheTunnelLocksDnsAndBlocksTheRest(bool allowLan)
    {
        // The same LUID WfpHost.Install passes, so interface permits can be matched by value.
        const ulong luid = 0x0035000042000000;
        // Disposing the session must remove every filter it added; this is checked after the
        // block.
        using (EvvanexWfpSession session = Install(allowLan))
        {
            var f = Filters;
            // The session's recorded ids must equal the engine's list exactly, with nothing extra
            // or missing.
            Assert.Equal(session.FilterIds.OrderBy(i => i), f.Select(x => x.Id).OrderBy(i => i));
            Assert.Equal(4, f.Count(x => x.Action == Permit && x.Has(FWPM_CONDITION_IP_LOCAL_INTERFACE, luid)));

            // DNS lock: the VPN resolver and loopback on 53/853 over UDP and TCP, everything else on those ports blocked.
            var dns = f.Where(x => x.SubLayerKey == EvvanexWfpSublayerGuids.Dns).ToList();
            // Four permits to the VPN resolver: ports 53 and 853, each over UDP and TCP.
            Assert.Equal(4, dns.Count(x => x.Action == Permit && x.Has(FWPM_CONDITION_IP_REMOTE_ADDRESS, Wire(VpnDns))));
            Assert.Equal(4, dns.Count(x => x.Action == Permit && x.Has(FWPM_CONDITION_IP_REMOTE_ADDRESS, Wire(IPAddress.Loopback))));
            Assert.Equal(8, dns.Count(x => x.Action == Block));
            // Every DNS permit outweighs every DNS block, and a higher weight is evaluated first
            // within a sublayer, so the permits win.
            Assert.True(dns.Where(x => x.Action == Permit).Min(x => x.Weight) > dns.Where(x => x.Action == Block).Max(x => x.Weight));

            // Catch-all blocks on the four ALE layers plus the two native IPv6 blocks, beneath every permit.
            var catchAll = f.Where(x => x.Action == Block && x.Conditions.Count == 0).ToList();
            Assert.Equal(6, catchAll.Count);
            Assert.All(catchAll, x => Assert.Equal(0UL, x.Weight));

            // LanPermits finds 11 filters with LAN allowed and none without.
            Assert.Equal(allowLan ? 11 : 0, LanPermits());
        }

        Assert.Empty(Filters);
    }

    [Fact]
    public void SpecWithoutDnsLockPermitsEndpointsAndSkipsMissingProcesses()
    {
        var logs = new List<string>();
        var server = IPAddress.Parse("127.0.0.9");
        // Protocol 17 (UDP) is permitted with a port; protocol 50 (ESP) has no port.
        using (var session = EvvanexWfpSession.TryInstall(new WfpInstallSpec
        {
            InstallDnsLock = false,
            EndpointPermits = new[] { new WfpEndpointPermit(server, 17, 51820), new WfpEndpointPermit(server, 50) },
            PermitProcessPaths = new[] { "/nonexistent/sing-box.exe" },
        }, logs.Add))
        {
            Assert.NotNull(session);
            Assert.DoesNotContain(Filters, x => x.SubLayerKey == EvvanexWfpSublayerGuids.Dns);
            // The UDP permit yields one filter, while the portless ESP permit yields two, and
            // neither carries a remote-port condition.
            Assert.Single(Filters, x => x.Has(FWPM_CONDITION_IP_PROTOCOL, (byte)17) && x.Has(FWPM_CONDITION_IP_REMOTE_PORT, (ushort)51820));
            var esp = Filters.Where(x => x.Has(FWPM_CONDITION_IP_PROTOCOL, (byte)50)).ToList();
            Assert.Equal(2, esp.Count);
            Assert.All(esp, x => Assert.DoesNotContain(x.Conditions, c => c.FieldKey == FWPM_CONDITION_IP_REMOTE_PORT));
            // A process path that does not exist is skipped with a log line instead of failing the
            // install.
            Assert.Contains(logs, l => l.Contains("Process permit skipped"));
            Assert.Contains(logs, l => l.Contains("DNS lock skipped"));
        }

        // The positional overload with no DNS servers returns null and adds no filters.
        Assert.Null(EvvanexWfpSession.TryInstall(1, Array.Empty<IPAddress>(), false, null));
        Assert.Empty(Filters);
    }

    [Fact]
    public void OverlaysInstallOnlyTheirPermitsAndOnlyWhileASessionIsParked()
    {
        // With nothing parked, both overlays return null and add nothing.
        Assert.Null(ParkedKillSwitchIcmpPermit.Enter(IPAddress.Loopback));
        Assert.Null(PreTunnelDnsGuard.Enter());
        Assert.Empty(Filters);

        KillSwitchHandover.Park(Install());
        // Ids of the parked filters, so filters added by an overlay can be told apart.
        var parked = Filters.Select(x => x.Id).ToHashSet();
        try
        {
            // The overlay adds two ICMP (protocol 1) permits to the given address, and disposing
            // it removes just those.
            using (ParkedKillSwitchIcmpPermit.Enter(IPAddress.Loopback))
            {
                var added = Filters.Where(x => !parked.Contains(x.Id)).ToList();
                Assert.Equal(2, added.Count);
                Assert.All(added, x => Assert.True(x.Action == Permit && x.Has(FWPM_CONDITION_IP_PROTOCOL, (byte)1)
                                                   && x.Has(FWPM_CONDITION_IP_REMOTE_ADDRESS, Wire(IPAddress.Loopback))));
            }

            Assert.Equal(parked.Count, Filters.Count);

            var uplinkDns = IPAddress.Parse("127.0.0.53");
            // A session limited to uplink DNS permits adds only port-53 permits for its IPv4
            // servers on top of the parked set.
            using (EvvanexWfpSession.TryInstall(new WfpInstallSpec
                   {
                       UplinkDnsPermitsOnly = true,
                       TransientUplinkDnsServers = new[] { uplinkDns, IPAddress.IPv6Loopback },
                   }, null))
            {
                var added = Filters.Where(x => !parked.Contains(x.Id)).ToList();
                Assert.Equal(4, added.Count); // UDP and TCP in both sublayers; the IPv6 server is skipped
                Assert.All(added, x => Assert.True(x.Action == Permit && x.Has(FWPM_CONDITION_IP_REMOTE_PORT, (ushort)53)
                                                   && x.Has(FWPM_CONDITION_IP_REMOTE_ADDRESS, Wire(uplinkDns))));
            }

            Assert.Equal(parked.Count, Filters.Count);
        }
        finally
        {
            // Runs in finally so a failed assertion still removes the parked filters before the
            // next test, which expects an empty list.
            KillSwitchHandover.DisposeParked();
        }

        Assert.Empty(Filters);
    }

    [Fact]
    public void HandoverHoldsParkedFiltersUntilReleasedOrDropped()
    {
        var first = Install();
        KillSwitchHandover.Park(first);
        Assert.True(KillSwitchHandover.HasParked);
        Assert.Equal(first.FilterIds.Count, Filters.Count);

        // A second park replaces the first, whose filters go.
        var second = Install();
        // The filter list matching only the second session's ids shows that the first session's
        // filters were removed.
        KillSwitchHandover.Park(second);
        Assert.Equal(second.FilterIds.OrderBy(i => i), Filters.Select(x => x.Id).OrderBy(i => i));

        // During a hold, DropAll keeps the parked session for the next transport.
        KillSwitchHandover.BeginHold();
        KillSwitchHandover.DropAll();
        Assert.True(KillSwitchHandover.HasParked);
        Assert.NotEmpty(Filters);

        // ReleaseAll ends the hold and disposes the parked session.
        KillSwitchHandover.ReleaseAll();
        Assert.False(KillSwitchHandover.IsHolding);
        Assert.False(KillSwitchHandover.HasParked);
        Assert.Empty(Filters);

        // Without a hold, DropAll removes the parked filters.
        KillSwitchHandover.Park(Install());
        KillSwitchHandover.DropAll();
        Assert.Empty(Filters);

        // Fail-open: parking disposes at once.
        KillSwitchHandover.FailClosed = false;
        try
        {
            KillSwitchHandover.Park(Install());
            Assert.False(KillSwitchHandover.HasParked);
            Assert.Empty(Filters);
        }
        finally
        {
            KillSwitchHandover.FailClosed = true;
        }
    }

    [Fact]
    public void StartupSweepRemovesOnlyEvvanexFiltersInItsSublayers()
    {
        // Installed and never disposed, as a crashed process would leave its persistent filters.
        EvvanexWfpSession orphan = Install(); // a crashed session's persistent filters
        using var other = OpenEngine();
        var otherSubLayer = new FWPM_SUBLAYER0 { subLayerKey = Guid.NewGuid(), displayData = new FWPM_DISPLAY_DATA0 { name = "Other VPN" } };
        Assert.True(FwpmSubLayerAdd0(other, ref otherSubLayer, default).Succeeded);
        // A foreign filter in our Baseline sublayer must survive, as must our display name in a
        // foreign sublayer; the sweep needs both to match.
        ulong foreignInOurSubLayer = AddFilter(other, EvvanexWfpSublayerGuids.Baseline, "Other VPN");
        ulong ourNameElsewhere = AddFilter(other, otherSubLayer.subLayerKey, "EvvaNex");

        var logs = new List<string>();
        EvvanexWfpStartupSweep.SweepOrphanedFilters(logs.Add);

        Assert.Equal(new[] { foreignInOurSubLayer, ourNameElsewhere }, Filters.Select(x => x.Id).Order());
        // The logged count equals the orphan session's filter count.
        Assert.Contains(logs, l => l.Contains($"removed {orphan.FilterIds.Count} orphaned filter(s)"));

        // The foreign filters and sublayer are deleted through the other handle; the orphan is
        // disposed after the sweep has already removed its filters.
        Assert.True(FwpmFilterDeleteById0(other, foreignInOurSubLayer).Succeeded);
        Assert.True(FwpmFilterDeleteById0(other, ourNameElsewhere).Succeeded);
        Guid key = otherSubLayer.subLayerKey;
        Assert.True(FwpmSubLayerDeleteByKey0(other, ref key).Succeeded);
        orphan.Dispose();
    }
}
