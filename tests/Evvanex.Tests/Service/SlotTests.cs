/*
 * Starts real tunnel slots through the harness: WireGuard from a generated config, sing-box
 * Stealth, and WireGuard over sing-box. It checks what status, pushed events and the in-memory WFP
 * filter list report. Keys and client ids are random on each call, and the endpoints are loopback
 * addresses. Tests that kill the engine find its process by executable path, and WaitUntil polls a
 * condition every 50 ms for up to fifteen seconds.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Evvanex.Core;
using Evvanex.Core.Stealth;
using Evvanex.Ipc;
using Evvanex.Service;
using Evvanex.Tunnel;
using Evvanex.Windows;
using Vanara.PInvoke.StandIn;

namespace Evvanex.Tests.Service;

[Collection("Service")]
public sealed class SlotTests
{
    /// <summary>
    /// Returns 32 random bytes in Base64. The private and peer keys are independent of each other.
    /// </summary>
    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Takes the handle first, then wg-quick text with full-tunnel AllowedIPs and a loopback
    /// endpoint; status reports that endpoint's host.
    /// </summary>
    private static WgStartParams Wg(long handle) => new(handle, $"""
        [Interface]
        PrivateKey = {Key()}
        Address = 127.66.0.2/32
        DNS = 127.66.0.1

        [Peer]
        PublicKey = {Key()}
        AllowedIPs = 0.0.0.0/0
        Endpoint = 127.0.0.1:51820
        """, false);

    /// <summary>
    /// The Base64 value is made URL-safe: trailing '=' is trimmed, '+' becomes '-' and '/' becomes
    /// '_'. The transport defaults to Reality.
    /// </summary>
    private static StealthStartParams Stealth(long handle, StealthTransport transport = StealthTransport.Reality) => new(handle, transport,
        new StealthLeaseParams("vpn.test", Guid.NewGuid().ToString(), "hy2-pass", 443,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            "ab12", "sni.test", 8443, "hy2.test"),
        "127.0.0.1", null, false);

    private static async Task WaitUntil(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(50);
        // The check after the loop turns a timeout into a failed assertion.
        Assert.True(condition());
    }

    /// <summary>
    /// Matches a process whose main module is the sing-box executable. A process whose module
    /// cannot be read counts as not ours.
    /// </summary>
    internal static bool IsOurEngine(Process p)
    {
        try { return p.MainModule?.FileName == SingBoxTunnel.ExecutablePath; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    [Fact]
    public async Task Wg_start_and_stop_drive_the_wireguard_slot()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();
        await svc.CallAsync<KillSwitchState>("killSwitch.set", new KillSwitchSetParams(true));

        await svc.CallAsync<Empty>("wg.start", Wg(11));

        var wg = (await svc.CallAsync<ServiceStatus>("status")).Wg;
        Assert.True(wg.Up);
        Assert.Equal((11L, "127.0.0.1", false), (wg.Handle, wg.EndpointHost, wg.StartedByService));
        // Status shows the started handle, the loopback endpoint host and the app-started flag,
        // and the controller's active slot is WireGuard.
        Assert.Equal(TunnelSlot.WireGuard, svc.Tunnels.Active?.Slot);

        // A stop for an older handle leaves the newer tunnel alone.
        await svc.CallAsync<Empty>("wg.stop", new SlotStopParams(10, false));
        Assert.True((await svc.CallAsync<ServiceStatus>("status")).Wg.Up);

        // Stopping with the current handle and without parking takes the tunnel down and leaves no
        // WFP filter.
        await svc.CallAsync<Empty>("wg.stop", new SlotStopParams(11, false));
        Assert.False((await svc.CallAsync<ServiceStatus>("status")).Wg.Up);
        Assert.Empty(InMemoryWfpEngine.ListFilters());
    }

    [Fact]
    public async Task Pre_tunnel_dns_permits_end_on_request_and_when_the_client_goes_away()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();
        await svc.CallAsync<KillSwitchState>("killSwitch.set", new KillSwitchSetParams(true));
        await svc.CallAsync<Empty>("wg.start", Wg(21));
        // Stopping with the second flag true parks the kill switch, so its filters stay in place.
        await svc.CallAsync<Empty>("wg.stop", new SlotStopParams(21, true));
        Assert.True((await svc.CallAsync<ServiceStatus>("status")).KillSwitch.HasParked);
        try
        {
            // Baseline: the number of filters held by the park.
            var parked = InMemoryWfpEngine.ListFilters().Count;
            // UDP and TCP port-53 permits in both sublayers for each uplink server this machine has.
            var overlay = WindowsNetworkFingerprint.GetUplinkIpv4DnsServers().Count * 4;

            // begin adds exactly the overlay, and end with its token removes it again.
            var first = await svc.CallAsync<PreTunnelDnsResult>("dns.preTunnel.begin");
            Assert.Equal(parked + overlay, InMemoryWfpEngine.ListFilters().Count);
            await svc.CallAsync<Empty>("dns.preTunnel.end", new PreTunnelDnsEndParams(first.Token));
            Assert.Equal(parked, InMemoryWfpEngine.ListFilters().Count);

            var second = await svc.CallAsync<PreTunnelDnsResult>("dns.preTunnel.begin");
            // Each begin returns a new token.
            Assert.NotEqual(first.Token, second.Token);
            // The client hangs up while the second permit is open. The service's disconnect
            // cleanup removes it, and the keeper sees no client.
            await svc.DisconnectAsync();
            Assert.Equal(parked, InMemoryWfpEngine.ListFilters().Count);
            Assert.False(svc.Keeper.ClientAttached);
        }
        finally
        {
            // Releases the park so the next test starts with no filters.
            KillSwitchHandover.ReleaseAll();
        }
    }

    // The two UDP legs of the sing-box slot: Hysteria2 Stealth and WireGuard over sing-box with its MTU choice.
    [Theory]
    [InlineData("sb.startStealth", "stealth", 8443)]
    [InlineData("sb.startWireGuard", "wireguard", 51820)]
    public async Task Udp_sing_box_starts_report_mode_probe_password_and_signals(string method, string mode, int port)
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();
        // Sends either a Hysteria2 Stealth request or a WireGuard-over-sing-box request that
        // reuses the Wg text.
        object p = mode == "stealth"
            ? Stealth(41, StealthTransport.Hysteria2)
            : new WgSingBoxStartParams(41, Wg(41).WgQuick, "127.0.0.1", new SplitTunnelSpec(false, true, []), false);

        var started = await svc.CallAsync<SingBoxStartResult>(method, p);

        // Both runs are UDP. The port comes from the params: 8443 is the Hysteria2 port and 51820
        // the WireGuard endpoint. Only WireGuard reports an MTU.
        Assert.Equal((true, port, mode == "wireguard"), (started.IsUdp, started.Port, started.EndpointMtu is > 0));
        var sb = (await svc.CallAsync<ServiceStatus>("status")).Sb;
        Assert.Equal((true, mode, started.ProbePassword), (sb.Up, sb.Mode, sb.ProbePassword));
        // The engine's default-interface change for handle 41 arrives as a SingBoxSignal event.
        var signal = IpcLineChannel.FromElement<SingBoxSignalEvent>(svc.NextEvent(IpcEvents.SingBoxSignal))!;
        Assert.Equal((41L, SingBoxLogSignalKind.DefaultInterfaceChanged), (signal.Handle, signal.Kind));

        await svc.CallAsync<Empty>("sb.stop", new SlotStopParams(41, false));
        Assert.False((await svc.CallAsync<ServiceStatus>("status")).Sb.Up);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_dead_engine_is_reported_and_restarted_only_without_an_attached_app(bool appAttached)
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();
        await svc.CallAsync<KillSwitchState>("killSwitch.set", new KillSwitchSetParams(true));
        // Reality Stealth is not UDP.
        var started = await svc.CallAsync<SingBoxStartResult>("sb.startStealth", Stealth(31));
        Assert.False(started.IsUdp);
        Assert.Equal("stealth", (await svc.CallAsync<ServiceStatus>("status")).Sb.Mode);
        await svc.CallAsync<SessionState>("session.setLease", new SessionLeaseParams("lease-31", "stealth", "Tokyo"));
        // Marks the client as gone in the keeper while the pipe stays open.
        if (!appAttached) svc.Keeper.OnClientDisconnected();

        // Single fails unless exactly one engine process is running.
        using (var engine = Process.GetProcesses().Single(IsOurEngine))
            engine.Kill();

        var lost = IpcLineChannel.FromElement<TunnelLostEvent>(svc.NextEvent(IpcEvents.TunnelLost))!;
        // The lost event names slot 'sb' with held true, and reports reconnected only when no app
        // is attached. The snapshot then shows the slot up and service-started only in that case,
        // still under handle 31.
        Assert.Equal(new TunnelLostEvent("sb", true, !appAttached), lost);
        var sb = svc.Tunnels.Snapshot().Sb;
        Assert.Equal((!appAttached, !appAttached, 31L), (sb.Up, sb.StartedByService, sb.Handle));

        // The stop still matches handle 31 and takes the slot down.
        await svc.CallAsync<Empty>("sb.stop", new SlotStopParams(31, false));
        Assert.False((await svc.CallAsync<ServiceStatus>("status")).Sb.Up);
    }
}
