/*
 * Runs SingBoxTunnel against a live engine process and checks how it starts, fails and stops. Each
 * start test builds a stealth or WireGuard config with the production builders, moves the "mixed"
 * probe inbound to a free loopback port, and passes that JSON to StartAsync. The live test then
 * speaks SOCKS5 through the probe port so the engine opens an outbound connection, and waits for
 * the Signal callback to report FirstOutbound. Other tests force a timeout, a rejected config and
 * a cancellation, and check that no engine process and no parked kill switch is left behind. The
 * ParseLine tests feed log lines in directly to see which ones become signals.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Evvanex.Core;
using Evvanex.Core.Stealth;
using Evvanex.Tunnel;
using Evvanex.Windows;

namespace Evvanex.Tests.Slots;

/// <summary>
/// Runs in the non-parallel WfpHost collection because starts and stops change KillSwitchHandover,
/// which is process-wide state these tests assert on.
/// </summary>
[Collection("WfpHost")]
public sealed class SingBoxSlotTests
{
    /// <summary>
    /// wg-quick text passed to ParseWgQuick in WireGuard mode; its loopback endpoint port 51820 is
    /// the server port the kill-switch test passes to StartAsync.
    /// </summary>
    private const string WgQuick = """
        [Interface]
        PrivateKey = yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=
        Address = 10.64.0.2/32
        DNS = 10.64.0.1
        [Peer]
        PublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=
        AllowedIPs = 0.0.0.0/0
        Endpoint = 127.0.0.1:51820
        """;

    private static readonly SplitTunnelSpec NoSplit = new(false, false, Array.Empty<string>());

    /// The builders' config with the probe inbound moved to a free loopback port, so runs on one
    /// machine do not collide on 17890.
    private static (string Json, int ProbePort) Config(string mode)
    {
        // Any mode other than "stealth" falls through to the WireGuard builder. Every stealth
        // build gets a fresh Guid, and both builders receive the password "pw" that the SOCKS
        // login below sends.
        string json = mode == "stealth"
            ? StealthConfigBuilder.Build(StealthTransport.Reality,
                new StealthLeaseParams("vpn.test", Guid.NewGuid().ToString(), "hy2", 443, "pub", "ab", "sni.test", 8443, "hy2.test"),
                "127.0.0.1", "pw", NoSplit)
            : WireGuardSingBoxConfigBuilder.Build(WireGuardSingBoxConfigBuilder.ParseWgQuick(WgQuick),
                IPAddress.Loopback, "pw", NoSplit);
        var root = JsonNode.Parse(json)!;
        // The listener is stopped before the port is used, so the engine can bind the same port
        // later.
        int port = FreePort();
        // Only inbounds of type "mixed" are rewritten. The start test then expects the engine's
        // startup log to name exactly this port.
        foreach (var inbound in root["inbounds"]!.AsArray())
            if ((string?)inbound!["type"] == "mixed") inbound["listen_port"] = port;
        return (root.ToJsonString(), port);
    }

    /// <summary>
    /// Binding port 0 makes the OS pick an unused loopback port, which is read back from
    /// LocalEndpoint.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms for up to 10 seconds, then asserts once more. A condition that never holds
    /// fails the test instead of hanging it, and one that turns true at the deadline still passes.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Stealth runs over TCP and WireGuard over UDP, and the isUdp argument passed to StartAsync
    /// follows that.
    /// </summary>
    [Theory]
    [InlineData("stealth", false)]
    [InlineData("wireguard", true)]
    public async Task Start_runs_the_engine_with_its_config_and_a_probe_connection_raises_first_outbound(string mode, bool isUdp)
    {
        var (json, probePort) = Config(mode);
        var lines = new List<string>();
        var signals = new List<SingBoxLogSignal>();
        // Both lists are locked on every write and every later read, so callback output that
        // arrives while the test is reading does not race the read.
        using var sb = new SingBoxTunnel
        {
            Log = l => { lock (lines) lines.Add(l); },
            Signal = s => { lock (signals) signals.Add(s); },
        };

        // StartAsync returns once the engine is up, which is why IsUp is asserted straight after
        // it.
        await sb.StartAsync(json, IPAddress.Loopback, 443, isUdp, allowLan: true, CancellationToken.None);

        Assert.True(sb.IsUp);
        // After the start, the config must not be left as sing-box.json in the run directory.
        Assert.False(File.Exists(Path.Combine(EvvanexDataPaths.RunDirectory, "sing-box.json")));
        // The engine's own startup line must name the rewritten probe port, which shows the tunnel
        // handed over this JSON.
        lock (lines) Assert.Contains(lines, l => l.Contains($"tcp server started at 127.0.0.1:{probePort}"));

        // The engine's probe inbound relays a connection; the engine logs its first outbound.
        var target = new TcpListener(IPAddress.Loopback, 0);
        // Destination for the SOCKS CONNECT. It is never accepted from; it only has to be
        // listening so the engine's connect succeeds.
        target.Start();
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, probePort);
            var s = client.GetStream();
            // SOCKS5 greeting: version 5, one method offered, method 2 (username/password). The
            // two-byte reply is read but not checked.
            await s.WriteAsync(new byte[] { 5, 1, 2 });
            await s.ReadExactlyAsync(new byte[2]);
            // Username/password sub-negotiation: version 1, then a length-prefixed user "probe" (5
            // bytes) and password "pw" (2 bytes).
            await s.WriteAsync(new byte[] { 1, 5, (byte)'p', (byte)'r', (byte)'o', (byte)'b', (byte)'e', 2, (byte)'p', (byte)'w' });
            await s.ReadExactlyAsync(new byte[2]);
            int port = ((IPEndPoint)target.LocalEndpoint).Port;
            await s.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port });
            var reply = new byte[10];
            await s.ReadExactlyAsync(reply);
            // Byte 1 of the ten-byte IPv4 reply is the status, and zero means the engine reached
            // the target.
            Assert.Equal(0, reply[1]);
        }
        target.Stop();
        // FirstOutbound comes from the engine's log and can arrive after the SOCKS reply, so the
        // test polls for it.
        await WaitUntil(() => { lock (signals) return signals.Any(x => x.Kind == SingBoxLogSignalKind.FirstOutbound); });

        sb.Stop(keepKillSwitch: false);
        Assert.False(sb.IsUp);
        Assert.False(KillSwitchHandover.HasParked);
    }

    /// <summary>
    /// Every case is preceded by an Ethernet, index 12 default-interface line. Cases that name no
    /// interface of their own, including the one mentioning eth1, report that remembered interface.
    /// </summary>
    [Theory]
    [InlineData("network: updated default interface Wi-Fi 2, index 17", SingBoxLogSignalKind.DefaultInterfaceChanged, "Wi-Fi 2", 17u)]
    [InlineData("WARN endpoint/wireguard[wg-ep]: endpoint socket closed, rebinding on eth1", SingBoxLogSignalKind.EndpointSocketClosed, "Ethernet", 12u)]
    [InlineData("INFO [42 3ms] outbound/vless[proxy]: outbound connection to 1.1.1.1:443", SingBoxLogSignalKind.FirstOutbound, "Ethernet", 12u)]
    [InlineData("INFO [42 3ms] endpoint/wireguard[wg-ep]: outbound packet connection to 10.64.0.1:53", SingBoxLogSignalKind.FirstOutbound, "Ethernet", 12u)]
    public void Log_lines_become_signals_naming_the_interface(string line, SingBoxLogSignalKind kind, string name, uint index)
    {
        var sb = new SingBoxTunnel();
        // Primes the remembered default interface; what this call returns is ignored.
        sb.ParseLine("+0000 2026-01-01 10:00:00 INFO network: updated default interface Ethernet, index 12");

        // The timestamp prefix is prepended to each case, so ParseLine has to find the message
        // after it.
        Assert.Equal(new SingBoxLogSignal(kind, name, index), sb.ParseLine("+0000 2026-01-01 10:00:01 " + line));
    }

    [Fact]
    public void Only_the_first_outbound_is_a_signal_and_other_lines_are_none()
    {
        var sb = new SingBoxTunnel();
        // The first outbound line yields a signal and an identical second one yields null, so
        // FirstOutbound fires once per tunnel instance.
        Assert.NotNull(sb.ParseLine("INFO [1 0ms] outbound/direct[direct]: outbound connection to 127.0.0.1:80"));
        Assert.Null(sb.ParseLine("INFO [2 0ms] outbound/direct[direct]: outbound connection to 127.0.0.1:80"));
        // Inbound connections and the started line are never signals.
        Assert.Null(sb.ParseLine("INFO [3 0ms] inbound/mixed[probe-in]: inbound connection to 127.0.0.1:80"));
        Assert.Null(sb.ParseLine("INFO sing-box started (0.05s)"));
    }

    [Fact]
    public async Task An_engine_that_never_reports_started_times_out_and_is_killed()
    {
        var (json, _) = Config("stealth");
        var root = JsonNode.Parse(json)!;
        // Only warnings are logged, so the started line never reaches the tunnel.
        root["log"]!["level"] = "warn";
        // A one-second timeout keeps the test short.
        using var sb = new SingBoxTunnel { StartTimeout = TimeSpan.FromSeconds(1) };

        await Assert.ThrowsAsync<SingBoxStartTimeoutException>(() =>
            sb.StartAsync(root.ToJsonString(), IPAddress.Loopback, 443, false, true, CancellationToken.None));

        // The timed-out engine must have been killed, not left running.
        Assert.DoesNotContain(Process.GetProcesses(), Service.SlotTests.IsOurEngine);
        Assert.False(KillSwitchHandover.HasParked);
    }

    [Fact]
    public async Task A_config_the_engine_rejects_fails_the_start()
    {
        var (json, _) = Config("stealth");
        var root = JsonNode.Parse(json)!;
        // With listen_port removed from every inbound, the engine rejects the config and exits
        // before it reports started.
        foreach (var inbound in root["inbounds"]!.AsArray())
            inbound!.AsObject().Remove("listen_port");
        using var sb = new SingBoxTunnel();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sb.StartAsync(root.ToJsonString(), IPAddress.Loopback, 443, false, true, CancellationToken.None));
        Assert.Contains("exited during start", ex.Message);
    }

    [Fact]
    public async Task Stop_keeping_the_kill_switch_parks_it_and_a_dead_engine_reports_down()
    {
        var (json, _) = Config("wireguard");
        using var sb = new SingBoxTunnel();
        // WireGuard over UDP to port 51820 with allowLan off.
        await sb.StartAsync(json, IPAddress.Loopback, 51820, true, false, CancellationToken.None);

        // Single also asserts that exactly one engine of ours is running; it is then killed from
        // outside the tunnel.
        using (var engine = Process.GetProcesses().Single(Service.SlotTests.IsOurEngine))
            engine.Kill();
        // IsUp must notice the dead process without any call into the tunnel.
        await WaitUntil(() => !sb.IsUp);

        // Keeping the kill switch still parks it even though the engine is already gone.
        sb.Stop(keepKillSwitch: true);
        Assert.True(KillSwitchHandover.HasParked);
        // Released so later tests start with nothing parked.
        KillSwitchHandover.ReleaseAll();
        Assert.False(KillSwitchHandover.HasParked);
    }

    [Fact]
    public async Task Cancelling_the_start_kills_the_engine()
    {
        var (json, _) = Config("stealth");
        using var cts = new CancellationTokenSource();
        // Cancels from inside the Log callback once a line contains "Started", so the cancellation
        // lands mid-start after the engine process exists.
        using var sb = new SingBoxTunnel { Log = l => { if (l.Contains("Started")) cts.Cancel(); } };

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            sb.StartAsync(json, IPAddress.Loopback, 443, false, true, cts.Token));
        Assert.DoesNotContain(Process.GetProcesses(), Service.SlotTests.IsOurEngine);
        Assert.False(sb.IsUp);
    }
}
