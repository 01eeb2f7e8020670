using System.Net;
using Evvanex.Core.Security;
using Evvanex.Core.Stealth;
using Evvanex.Core.WgQuick;
using Evvanex.Ipc;
using Evvanex.Tunnel;
using Evvanex.Windows;

namespace Evvanex.Service;

/// <summary>
/// Owns the three separate transport slots:
/// • WireGuard NT — privileged L3 WG + route pins + WFP;
/// • IKEv2 MSCHAPv2 — native RAS + static routes + WFP;
/// • sing-box slot — Stealth (VLESS/Reality or Hysteria2) OR WireGuard-via-sing-box,
///   exactly one active at a time; entering it replaces any prior sing-box process.
/// Replacement is serialized and makes the old owner go away before the new tunnel.
/// Service lifetime/pipe/process teardown are NOT automatic ownership transfer on a
/// split-lease client: the client must make this call and receive success before a
/// new local WFP owner is allowed to become sole authown.
/// </summary>
public sealed class TunnelController : IDisposable
{
    /// <summary>
    /// _lifecycle serializes starts, stops and retirements across awaits. _gate guards only short
    /// field reads and writes and is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly object _gate = new();
    // Tokenized split-capture lifetime owners.  All registration, refresh,
    // bounded lookup, disposal, and restore ordering below happens under _gate.
    private readonly Dictionary<long, (IDisposable Scope, DateTime ExpiresUtc, object Owner)> _dnsScopes = new();
    /// <summary>
    /// Interlocked.Increment hands out 1, 2, 3…, so 0 is never a valid DNS token.
    /// </summary>
    private long _nextDnsToken;

    /// <summary>A local sing-box diagnostic (ICMP-block evidence / first-packet liveness) forwarded
    /// onto the event stream, tagged with the attempt it belongs to.</summary>
    public event Action<SingBoxSignalEvent>? SingBoxSignal;
    public event Action? StateChanged;

    // Config-only WireGuard and IKEv2 are independent transports. A per-pillar
    // driver failure must not mask the other entitled slot; sing-box remains the
    // exception because its contract is one Stealth/WireGuard-sing-box engine.
    public static bool Ikev2Available => RasIkev2Tunnel.IsAvailable();
    public static bool StealthAvailable => SingBoxTunnel.IsAvailable(out _);

    /// <summary>
    /// This is set only after a start succeeds, and cleared when that slot is stopped, retired or
    /// stopped-all.
    /// </summary>
    public ActiveStart? Active { get { lock (_gate) return _active; } }

    private WireGuardNtTunnel? _wg;
    private long _wgHandle;
    private DateTimeOffset? _wgUpSince;
    private bool _wgByService;
    private RasIkev2Tunnel? _ike;
    private long _ikeHandle;
    private DateTimeOffset? _ikeUpSince;
    private bool _ikeByService;
    private SingBoxTunnel? _sb;
    private long _sbHandle;
    private DateTimeOffset? _sbUpSince;
    // What the sing-box process is for: "stealth" or "wireguard" — and the PROBE password.
    // Same password is safe on the wire: the inner TLS 1.3 session is under the SUBSCRIPTION
    // server's certificate, whose key we pinned — the node never holds a usable secret.
    private string _sbMode = "";
    private string _sbProbePassword = "";
    private bool _sbByService;
    private ActiveStart? _active;

    /// Where the transports' diagnostics go. They used to land in a private "vpn.log" that
    /// nothing reads — now they are the engine's own lines on the service's Information
    /// stream, so enabling the service log captures them with no moving part.
    private static Action<string> VpnLog { get; } = m => Serilog.Log.Information("[VPN] {Line}", m);

    /// Read-only kill-switch snapshot for status/UI projection. Stopping a tunnel
    /// while FailClosed is true intentionally means "keep the local lockdown",
    /// not "release all filters": startup/crash recovery may rely either on the
    /// parked rules or on the live owner's block rules.
    public static KillSwitchState KillSwitch => new(
        KillSwitchHandover.FailClosed,
        KillSwitchHandover.HasParked,
        KillSwitchHandover.IsHolding);

    public KillSwitchState SetFailClosed(bool failClosed)
    {
        KillSwitchHandover.FailClosed = failClosed;
        return KillSwitch;
    }

    public KillSwitchState BeginHold()
    {
        KillSwitchHandover.BeginHold();
        return KillSwitch;
    }

    public KillSwitchState EndHold()
    {
        KillSwitchHandover.EndHold();
        return KillSwitch;
    }

    /// <summary>
    /// Only DropAll and ReleaseAll raise StateChanged. The fail-closed and hold calls just return
    /// the new state.
    /// </summary>
    public KillSwitchState DropAll()
    {
        KillSwitchHandover.DropAll();
        Changed();
        return KillSwitch;
    }

    public KillSwitchState ReleaseAll()
    {
        KillSwitchHandover.ReleaseAll();
        Changed();
        return KillSwitch;
    }

    /// <summary>
    /// Opens a timed Windows pre-tunnel DNS handshake and returns a tokenized
    /// guard before the first ordinary socket may resolve target/subscription/
    /// secondary-authorization names.  The callback writes only a redacted fixed
    /// line to the local service log; no resolver name, address, or protocol
    /// payload is persisted.
    /// </summary>
    public PreTunnelDnsResult BeginPreTunnelDns(object? owner)
    {
        // Expired scopes are removed only here, in EndPreTunnelDnsOf and in Dispose; no timer
        // runs. A forgotten scope stays open past its 60 seconds until one of these runs.
        SweepExpiredDnsScopes();
        var guard = PreTunnelDnsGuard.Enter(VpnLog);
        var token = Interlocked.Increment(ref _nextDnsToken);
        lock (_gate)
        {
            _dnsScopes[token] = (guard, DateTime.UtcNow.AddSeconds(60), owner);
        }
        return new(token);
    }

    public void EndPreTunnelDns(long token)
    {
        IDisposable? guard = null;
        lock (_gate)
        {
            // An unknown or already-ended token does nothing, so ending a scope twice is harmless.
            if (_dnsScopes.Remove(token, out var value)) guard = value.Scope;
        }
        // The guard is disposed outside _gate.
        guard?.Dispose();
    }

    /// <summary>
    /// Restores only the REF that the disconnected caller still owns.
    /// Callers that serialize resolution and PipeConnTask also reset the
    /// sequence after a pre-dial fault, so a timed-out resolver thread cannot
    /// reopen the same handshake later.
    /// </summary>
    public void EndPreTunnelDnsOf(object? owner)
    {
        List<IDisposable?> guards;
        lock (_gate)
        {
            // Owners are matched by reference. A null owner matches every scope opened with null.
            var tokens = _dnsScopes.Where(kv => ReferenceEquals(kv.Value.Owner, owner))
                .Select(kv => kv.Key).ToList();
            guards = tokens.Select(t => _dnsScopes[t].Scope).ToList();
            foreach (var token in tokens) _dnsScopes.Remove(token);
        }
        foreach (var guard in guards) guard?.Dispose();
    }

    /// <summary>
    /// Removes break-glass DNS allowances before inspecting the registry, so an
    /// expired forgotten entry is not preserved by the crash-recovery selector.
    /// This does not remove untimed administrator overrides.
    /// </summary>
    private void SweepExpiredDnsScopes()
    {
        var now = DateTime.UtcNow;
        List<long> expired;
        List<IDisposable?> guards;
        lock (_gate)
        {
            // The comparison is strict, so a scope is removed only after its expiry time has
            // passed, not at it.
            expired = _dnsScopes.Where(kv => kv.Value.ExpiresUtc < now)
                .Select(kv => kv.Key).ToList();
            guards = expired.Select(t => _dnsScopes[t].Scope).ToList();
            foreach (var token in expired) _dnsScopes.Remove(token);
        }
        foreach (var guard in guards) guard?.Dispose();
    }

    public async Task StartWireGuardAsync(WgStartParams p, CancellationToken ct, bool byService = false)
    {
        // Input is validated before waiting on _lifecycle, so a bad request fails without queueing
        // behind a running start.
        ServiceRequestValidator.ValidateWgQuick(p.WgQuick);
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The previous WireGuard tunnel is retired with its kill switch kept, so filters stay
            // in place across the swap.
            await RetireAsync(TunnelSlot.WireGuard).ConfigureAwait(false);

            // VpnLog feeds the service's own log; the engine's refusal reasons go through
            // the same Action<string>, so a boot-time "authown already held" lands on its
            // stream instead of a vacuum.
            var wg = new WireGuardNtTunnel(null) { WireGuardLog = VpnLog, AllowLan = p.AllowLan };
            // The slot is published with no up-since time while starting. If StartAsync throws,
            // the instance stays in the slot without an up-since time and Active is not set, until
            // the next start or a stop with this handle removes it.
            lock (_gate) { _wg = wg; _wgHandle = p.Handle; _wgUpSince = null; _wgByService = byService; }
            await wg.StartAsync(p.WgQuick, ct).ConfigureAwait(false);
            lock (_gate) { _wgUpSince = DateTimeOffset.UtcNow; _active = new(TunnelSlot.WireGuard, p); }
        }
        finally { _lifecycle.Release(); Changed(); }
    }

    public async Task StartIkev2Async(Ikev2StartDto p, CancellationToken ct, bool byService = false)
    {
        ServiceRequestValidator.ValidateIkev2ServerAddress(p.ServerAddress);
        var resolved = ServiceRequestValidator.ParseIpList(
            p.ResolvedServerIps, "IKEv2 server address", 16, true);
        // At most 16 addresses are accepted, at least one is required, and each must be IPv4.
        if (resolved.Count == 0)
            throw new ArgumentException("The IKEv2 server has no resolved address.");
        foreach (var ip in resolved)
            ServiceRequestValidator.ParseServerIpv4(ip.ToString(), "IKEv2 server address");
        ServiceRequestValidator.ValidateText(p.Username, "IKEv2 username", true, 256);
        ServiceRequestValidator.ValidateText(p.Password, "IKEv2 password", true, 256);
        ServiceRequestValidator.ValidateText(
            p.ExpectedVpnIp, "lease VPN address", false, 64);
        var dns = ServiceRequestValidator.ParseIpList(
            p.DnsServers, "IKEv2 DNS server", 4, false);
        // The parsed certificate is disposed at once; only the validation is needed here.
        using (ServiceRequestValidator.ValidateIkev2Certificate(
            p.ServerCertificatePem, p.ServerAddress)) { }

        // The uplink DNS servers are read before the gate is taken, so before the old IKEv2 tunnel
        // is retired.
        var ikeParams = new Ikev2StartParams
        {
            ServerAddress = p.ServerAddress.Trim(),
            ResolvedServerIps = resolved,
            Username = p.Username,
            Password = p.Password,
            ServerCertificatePem = p.ServerCertificatePem,
            DnsServers = dns,
            ExpectedVpnIp = p.ExpectedVpnIp ?? "",
            AllowLan = p.AllowLan,
            UplinkDnsServers = WindowsNetworkFingerprint.GetUplinkIpv4DnsServers(),
        };

        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RetireAsync(TunnelSlot.Ikev2).ConfigureAwait(false);
            var ike = new RasIkev2Tunnel { Log = VpnLog };
            lock (_gate) { _ike = ike; _ikeHandle = p.Handle; _ikeUpSince = null; _ikeByService = byService; }
            await ike.StartAsync(ikeParams, ct).ConfigureAwait(false);
            lock (_gate) { _ikeUpSince = DateTimeOffset.UtcNow; _active = new(TunnelSlot.Ikev2, p); }
        }
        finally { _lifecycle.Release(); Changed(); }
    }

    public async Task<SingBoxStartResult> StartStealthAsync(StealthStartParams p,
        CancellationToken ct, bool byService = false)
    {
        ServiceRequestValidator.ValidateStealthLease(p.Lease);
        ServiceRequestValidator.ValidateSplit(p.Split);
        if (!Enum.IsDefined(p.Transport))
            throw new ArgumentException("Unknown Stealth transport.");
        var ip = ServiceRequestValidator.ParseServerIpv4(p.ServerIp, "Stealth server address");
        // Every start gets a new probe password. It is returned to the caller and exposed in the
        // slot status.
        var probePassword = StealthConfigBuilder.NewProbePassword();
        var config = StealthConfigBuilder.Build(p.Transport, p.Lease, ip.ToString(),
            probePassword, split: p.Split);
        // Hysteria2 runs over UDP on the lease's Hysteria2 port. The other transport uses the
        // Reality port.
        var isUdp = p.Transport == StealthTransport.Hysteria2;
        var port = isUdp ? p.Lease.Hysteria2Port : p.Lease.RealityPort;
        await StartSingBoxAsync(p.Handle, "stealth", config, ip, port, isUdp,
            p.AllowLan, probePassword, byService, new(TunnelSlot.SingBox, p), ct)
            .ConfigureAwait(false);
        return new SingBoxStartResult(probePassword, ip.ToString(), port, isUdp, null);
    }

    public async Task<SingBoxStartResult> StartWireGuardViaSingBoxAsync(
        WgSingBoxStartParams p, CancellationToken ct, bool byService = false)
    {
        ServiceRequestValidator.ValidateWgQuick(p.WgQuick);
        ServiceRequestValidator.ValidateSplit(p.Split);
        var ip = ServiceRequestValidator.ParseServerIpv4(p.ServerIp, "WireGuard server address");
        var profile = WireGuardSingBoxConfigBuilder.ParseWgQuick(p.WgQuick);
        ServiceRequestValidator.ValidatePort(profile.EndpointPort, "WireGuard endpoint port");
        // The gate is held only for the MTU probe and released before StartSingBoxAsync takes it
        // again, so it is not held across both steps.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        int endpointMtu;
        string config;
        try
        {
            // A profile MTU that is missing or not positive falls back to 1420. For example, an
            // Mtu of 1380 is passed as 1380, and null is passed as 1420.
            endpointMtu = await PathMtuProbe.ChooseWireGuardMtuAsync(
                ip, profile.Mtu is int mtu && mtu > 0 ? mtu : 1420, VpnLog, ct).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }

        var probePassword = StealthConfigBuilder.NewProbePassword();
        config = WireGuardSingBoxConfigBuilder.Build(profile, ip, probePassword, p.Split,
            endpointMtu: endpointMtu);
        await StartSingBoxAsync(p.Handle, "wireguard", config, ip, profile.EndpointPort,
            true, p.AllowLan, probePassword, byService, new(TunnelSlot.SingBox, p), ct)
            .ConfigureAwait(false);
        return new SingBoxStartResult(probePassword, ip.ToString(), profile.EndpointPort,
            true, endpointMtu);
    }

    /// The single sing-box slot, shared by Stealth and WireGuard-via-sing-box. Entering it retires
    /// whatever was in it — it is one process at a time by construction, not by
    /// a promise the UI can forget to keep.
    ///
    /// Under <paramref name="ct"/> like the other two pillars: the await
    /// below runs the sing-box acquire + the UDP-capability proof, which blocks for seconds. A
    /// LocalOnly cancel must reach it as an exception so the contract's "local claims are never
    /// rehydrated as user intent" holds on the IPC edge the way it already does for WireGuard
    /// (whose acquire is bounded) and IKEv2.
    private async Task StartSingBoxAsync(long handle, string mode, string configJson,
        System.Net.IPAddress ip, int port, bool isUdp, bool allowLan,
        string probePassword, bool byService, ActiveStart active, CancellationToken ct)
    {
        // The gate wait uses ct, so a cancel while another lifecycle step runs ends this start
        // with an exception.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RetireAsync(TunnelSlot.SingBox).ConfigureAwait(false);
            var sb = new SingBoxTunnel { Log = VpnLog };
            // Zero behavioural overhead — this RE-FORWARDS the engine's own
            // edge-triggered, bounded log diagnostics (one line per driver event on its single
            // LockBus worker, never per packet) it already runs; it adds NO packet path, NO timer and
            // NO second reader. It is NOT a keepalive: the half-open observer is edge-triggered and
            // block-time-only, never a cadence.
            sb.Signal = signal =>
            {
                // Only FirstOutbound signals are checked. They count as verified only on a
                // hardware interface, and every other kind is passed on as verified.
                var verified = signal.Kind != SingBoxLogSignalKind.FirstOutbound ||
                               UplinkInterfaces.IsHardwareInterface(signal.InterfaceIndex);
                // The handle captured from this start tags the signal, so it can be matched to its
                // attempt.
                SingBoxSignal?.Invoke(new SingBoxSignalEvent(
                    handle, signal.Kind, signal.InterfaceName, signal.InterfaceIndex, verified));
            };
            lock (_gate)
            {
                // Clearing the up-since time marks the slot as starting until StartAsync returns.
                _sb = sb; _sbHandle = handle; _sbUpSince = null;
                _sbMode = mode; _sbProbePassword = probePassword; _sbByService = byService;
            }
            await sb.StartAsync(configJson, ip, (ushort)port, isUdp, allowLan, ct)
                .ConfigureAwait(false);
            lock (_gate) { _sbUpSince = DateTimeOffset.UtcNow; _active = active; }
        }
        finally { _lifecycle.Release(); Changed(); }
    }

    /// Instance+handle-specific: a late Stop waiter must not detach or kill a tunnel that the
    /// client subsequently connected under a newer session handle. The removed owner is disposed
    /// only after the lifecycle gate, never after a replacement session has publicly succeeded.
    public async Task StopAsync(TunnelSlot slot, long handle, bool keepKillSwitch)
    {
        // An empty slot stores handle 0, so a stop for handle 0 could never match and returns at
        // once.
        if (handle == 0) return;
        // There is no token here, so a queued stop cannot be cancelled.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            IDisposable? instance;
            lock (_gate)
            {
                instance = TakeLocked(slot, handle);
                // Active is cleared only if it belongs to the slot being stopped.
                if (instance is not null && _active?.Slot == slot) _active = null;
            }
            if (instance is not null)
                await Task.Run(() => StopInstance(instance, keepKillSwitch)).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); Changed(); }
    }

    /// Explicit full teardown: every tunnel AND active state.
    /// <paramref name="keepKillSwitch"/> false releases all filters.
    public async Task StopAllAsync(bool keepKillSwitch)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            var instances = new List<IDisposable>();
            lock (_gate)
            {
                foreach (var slot in Enum.GetValues<TunnelSlot>())
                {
                    // A null handle takes each slot whatever handle it holds.
                    var taken = TakeLocked(slot, null);
                    if (taken is not null) instances.Add(taken);
                }
                _active = null;
            }
            await Task.Run(() =>
            {
                foreach (var instance in instances) StopInstance(instance, keepKillSwitch);
            }).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); Changed(); }
    }

    /// Removes the current slot owner and makes it UNREACHABLE before the replacement dials.
    /// Retirement never waits for the replacement secret acquire, and the detached owner is
    /// disposed outside both locks.
    private async Task RetireAsync(TunnelSlot slot)
    {
        IDisposable? instance;
        lock (_gate)
        {
            // A forced take: the current owner goes regardless of handle, and its kill switch is
            // kept for the replacement.
            instance = TakeLocked(slot, null);
            if (instance is not null && _active?.Slot == slot) _active = null;
        }
        if (instance is not null)
            await Task.Run(() => StopInstance(instance, keepKillSwitch: true)).ConfigureAwait(false);
    }

    /// A null handle means "force this slot" (replacement); a concrete handle removes the slot only
    /// if it still belongs to that client session. An absent/newer slot is deliberately unchanged.
    private IDisposable? TakeLocked(TunnelSlot slot, long? handle)
    {
        switch (slot)
        {
            case TunnelSlot.WireGuard when _wg is not null &&
                (!handle.HasValue || handle.Value == _wgHandle):
                var w = _wg; _wg = null; _wgHandle = 0; _wgUpSince = null; return w;
            case TunnelSlot.Ikev2 when _ike is not null &&
                (!handle.HasValue || handle.Value == _ikeHandle):
                var i = _ike; _ike = null; _ikeHandle = 0; _ikeUpSince = null; return i;
            case TunnelSlot.SingBox when _sb is not null &&
                (!handle.HasValue || handle.Value == _sbHandle):
                var s = _sb; _sb = null; _sbHandle = 0; _sbUpSince = null;
                // The mode and probe password are cleared with the sing-box owner, so status never
                // reports them for an empty slot.
                _sbMode = ""; _sbProbePassword = ""; return s;
            default:
                return null;
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so one failing transport does not stop StopAllAsync from
    /// tearing down the rest.
    /// </summary>
    private static void StopInstance(IDisposable instance, bool keepKillSwitch)
    {
        try
        {
            switch (instance)
            {
                case WireGuardNtTunnel wg:
                    // WireGuard keeps its filters through a separate call before Dispose. The
                    // other two take the flag in Stop.
                    if (keepKillSwitch) wg.StopKeepingKillSwitch();
                    wg.Dispose();
                    break;
                case RasIkev2Tunnel ike:
                    ike.Stop(keepKillSwitch);
                    ike.Dispose();
                    break;
                case SingBoxTunnel sb:
                    sb.Stop(keepKillSwitch);
                    sb.Dispose();
                    break;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Transport teardown failed");
        }
    }

    public (SlotStatus Wg, SlotStatus Ikev2, SlotStatus Sb) Snapshot()
    {
        WireGuardNtTunnel? w;
        RasIkev2Tunnel? ike;
        SingBoxTunnel? sb;
        long wgHandle, ikeHandle, sbHandle;
        DateTimeOffset? wgUp, ikeUp, sbUp;
        bool wgSvc, ikeSvc, sbSvc;
        string mode, probe;
        // Fields are copied under _gate and the drivers are queried outside it, so a slow status
        // query never holds the lock.
        lock (_gate)
        {
            w = _wg; wgHandle = _wgHandle; wgUp = _wgUpSince; wgSvc = _wgByService;
            ike = _ike; ikeHandle = _ikeHandle; ikeUp = _ikeUpSince; ikeSvc = _ikeByService;
            sb = _sb; sbHandle = _sbHandle; sbUp = _sbUpSince; sbSvc = _sbByService;
            mode = _sbMode; probe = _sbProbePassword;
        }
        return (WgStatus(w, wgHandle, wgUp, wgSvc), IkeStatus(ike, ikeHandle, ikeUp, ikeSvc),
                SbStatus(sb, sbHandle, sbUp, sbSvc, mode, probe));
    }

    private static SlotStatus WgStatus(WireGuardNtTunnel? t, long handle,
        DateTimeOffset? upSince, bool bySvc)
    {
        // An empty slot reports a default status, with handle 0 and not up.
        if (t is null) return new SlotStatus();
        try
        {
            var up = t.IsUp;
            var has = t.TryGetPeerTraffic(out var tx, out var rx);
            // No second Windows look-up or endpoint-wire divergence: the driver
            // publishes the exact hostname that was normalized and prepared.
            var host = t.TryGetPreparedPeerEndpointIpLiteral(out var endpointLiteral)
                ? endpointLiteral
                // Preparer rejected this profile, so no device/endpoint exists;
                // retain the same validator shape as the helper-only escape hatch.
                : t.LastPreparedWgQuick is { } text
                    ? WgQuickConfigParse.ParseEndpointHost(text)
                    : null;
            return new SlotStatus
            {
                Handle = handle, Up = up, HasTraffic = has, TxBytes = tx, RxBytes = rx,
                PeerTrafficProof = up && t.HasPeerTrafficProof(),
                EndpointHost = host, UpSinceUtc = upSince, StartedByService = bySvc,
            };
        }
        catch { return new SlotStatus { Handle = handle, UpSinceUtc = upSince, StartedByService = bySvc }; }
    }

    private static SlotStatus IkeStatus(RasIkev2Tunnel? t, long handle,
        DateTimeOffset? upSince, bool bySvc)
    {
        if (t is null) return new SlotStatus();
        try
        {
            var has = t.TryGetTraffic(out var tx, out var rx);
            // The RAS-classified inner address: freezes only with `Up`.
            return new SlotStatus
            {
                Handle = handle, Up = t.IsUp, HasTraffic = has, TxBytes = tx, RxBytes = rx,
                AssignedInnerIpv4 = t.AssignedInnerIpv4,
                UpSinceUtc = upSince, StartedByService = bySvc,
            };
        }
        catch { return new SlotStatus { Handle = handle, UpSinceUtc = upSince, StartedByService = bySvc }; }
    }

    private static SlotStatus SbStatus(SingBoxTunnel? t, long handle,
        DateTimeOffset? upSince, bool bySvc, string mode, string probe)
    {
        if (t is null) return new SlotStatus();
        try
        {
            var has = t.TryGetTraffic(out var tx, out var rx);
            return new SlotStatus
            {
                Handle = handle, Up = t.IsUp, HasTraffic = has, TxBytes = tx, RxBytes = rx,
                Mode = mode, ProbePassword = probe,
                UpSinceUtc = upSince, StartedByService = bySvc,
            };
        }
        catch { return new SlotStatus { Handle = handle, Mode = mode, UpSinceUtc = upSince, StartedByService = bySvc }; }
    }

    /// Fires the engine-death edge towards the event stream. The service itself reacts the same
    /// way (re-report instead of clear, then re-engage fail-closed); this is how the CLIENT finds
    /// out within a second instead of at its 5-second poll.
    private void Changed()
    {
        // This is called from finally blocks, so subscribers also hear about failed or cancelled
        // starts.
        try { StateChanged?.Invoke(); }
        // One throwing subscriber must not starve the session loop of every later edge.
        catch (Exception ex) { Serilog.Log.Warning(ex, "State-change subscriber failed"); }
    }

    public void Dispose()
    {
        List<IDisposable?> dnsGuards;
        lock (_gate)
        {
            // The guards are collected under _gate and disposed outside it, the same order as the
            // other DNS paths.
            dnsGuards = _dnsScopes.Values.Select(v => v.Scope).ToList();
            _dnsScopes.Clear();
        }
        foreach (var guard in dnsGuards) guard?.Dispose();
        _lifecycle.Dispose();
    }
}
