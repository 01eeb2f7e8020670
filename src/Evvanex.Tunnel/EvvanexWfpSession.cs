/*
 * Installs a Windows Filtering Platform kill-switch policy on a static engine session and removes
 * it on Dispose. TryInstall creates the session and calls InstallInternal, which opens the engine,
 * registers the provider and two sublayers, then takes one of three paths: uplink DNS permits
 * only, ICMP probe permits only, or the full kill switch followed by IPv6 blocking. Every filter
 * goes through AddFilter, which records the engine-assigned ID and pins the condition array it
 * passes. Pinned arrays, app-ID blobs and CoTask blocks are shared session state that filter
 * conditions point into, so they are released only at the end of Dispose, after filters,
 * sublayers, provider and engine handle are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;

namespace Evvanex.Tunnel;

/// <summary>
/// User-mode WFP provider, sublayers, and filters installed while the tunnel is live.
/// </summary>
/// <remarks>
/// Two sublayers are created:
/// <list type="bullet">
/// <item><description><b>Baseline sublayer</b> — weight-based permits for the current process, always-permitted and configured
/// process paths, endpoint permits, the tunnel interface LUID, loopback, DHCP, NDP, optional LAN ranges, and catch-all blocks.</description></item>
/// <item><description><b>DNS sublayer</b> — when <see cref="WfpInstallSpec.InstallDnsLock"/> is true, permit/block pairs use
/// <c>FWPM_CONDITION_IP_PROTOCOL</c>, allowed DNS server IPs, and <c>FWPM_CONDITION_IP_REMOTE_PORT</c> 53 and 853.</description></item>
/// </list>
/// This session opens a <b>static</b> (non-dynamic) engine handle. All objects are therefore
/// persistent: they survive the process and must be torn down explicitly via <see cref="Dispose"/>.
/// </remarks>
internal sealed class EvvanexWfpSession : IDisposable
{
    /// <summary>
    /// Declared against the hand-laid-out session struct so the display strings can be passed as
    /// raw pointers that InstallInternal allocates and frees itself; the return value is a Win32
    /// error code, zero on success.
    /// </summary>
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineOpen0", CharSet = CharSet.Unicode)]
    private static extern uint NativeFwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity, ref FWPM_SESSION0_Native session, out nint engineHandle);

    /// <summary>
    /// Two pointers to UTF-16 strings, in FWPM_DISPLAY_DATA0 order; InstallInternal fills them from
    /// HGlobal allocations.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWPM_DISPLAY_DATA0_Native
    {
        public nint name;
        public nint description;
    }

    /// <summary>
    /// Fields must keep FWPM_SESSION0's order and widths, since the engine reads this struct by
    /// offset; reordering or resizing one misaligns every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWPM_SESSION0_Native
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0_Native displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public nint sid;
        public nint username;
        public int kernelMode;
    }

    /// <summary>
    /// FWP_E_ALREADY_EXISTS as a raw value, compared against the uint form of a Win32Error so an
    /// existing provider or sublayer is reused instead of failing the install.
    /// </summary>
    private const uint FwpEAlreadyExists = 0x80320009;

    /// <summary>
    /// IANA protocol numbers, matched against FWPM_CONDITION_IP_PROTOCOL as FWP_UINT8 values.
    /// </summary>
    private const byte IPPROTO_ICMP = 1;
    private const byte IPPROTO_TCP = 6;
    private const byte IPPROTO_UDP = 17;
    private const byte IPPROTO_ICMPV6 = 58;

    /// <summary>
    /// Fixed key, so each session registers the same provider and later sessions get
    /// FwpEAlreadyExists instead of a second provider.
    /// </summary>
    private static readonly Guid ProviderKey = new("c8f3a1b2-9d4e-4f5a-8b7c-6d5e4f3a2b1c");
    /// <summary>
    /// Remote ports covered by the DNS lock and the in-tunnel DNS permit: 53 for plain DNS, 853 for
    /// DNS over TLS.
    /// </summary>
    private static readonly ushort[] DnsLockRemotePorts = { 53, 853 };

    /// <summary>
    /// Engine-assigned filter IDs in the order they were added; Dispose deletes them newest first.
    /// </summary>
    private readonly List<ulong> _filterIds = new();
    /// <summary>
    /// Pinned app-ID byte arrays; FWP_BYTE_BLOB conditions hold raw pointers into them, so they
    /// stay pinned until Dispose.
    /// </summary>
    private readonly List<GCHandle> _pinnedAppIds = new();
    /// <summary>
    /// Pinned clones of each condition array handed to FwpmFilterAdd0, kept alive for the whole
    /// session.
    /// </summary>
    private readonly List<GCHandle> _pinnedFilterConditionArrays = new();
    /// <summary>
    /// CoTask blocks holding FWP_RANGE0 values that range conditions point to; Dispose frees them.
    /// </summary>
    private readonly List<nint> _allocFwpRanges = new();
    /// <summary>
    /// Eight-byte CoTask block holding the tunnel LUID; allocated at most once and pointed to by
    /// _tunnelLuidConditionValue.
    /// </summary>
    private nint _tunnelLuidCoTask;
    private FWP_CONDITION_VALUE0 _tunnelLuidConditionValue;
    internal IReadOnlyCollection<ulong> FilterIds => _filterIds;
    private Vanara.PInvoke.FwpUClnt.SafeHFWPENG? _engine;
    /// <summary>
    /// These flags are set only when this session created the object, so Dispose never deletes a
    /// sublayer or provider that already existed.
    /// </summary>
    private bool _subLayerBaselineAdded;
    private bool _subLayerDnsAdded;
    private bool _providerAddedNew;
    private bool _disposed;

    /// <summary>
    /// Installs the policy, returning null (and logging) instead of throwing on any failure.
    /// </summary>
    public static EvvanexWfpSession? TryInstall(ulong tunnelLuidValue, IReadOnlyList<IPAddress>? vpnDnsServers, bool allowLan, Action<string>? log)
    {
        // With no VPN DNS servers nothing is installed and null is returned; otherwise the
        // arguments go into a spec whose other fields keep their initializer values.
        if (vpnDnsServers is not { Count: > 0 }) return null;
        return TryInstall(new WfpInstallSpec { TunnelLuidValue = tunnelLuidValue, VpnDnsServers = vpnDnsServers, AllowLan = allowLan }, log);
    }

    public static EvvanexWfpSession? TryInstall(WfpInstallSpec spec, Action<string>? log)
    {
        EvvanexWfpSession? session = null;
        try
        {
            // If InstallInternal throws partway, the catch below disposes the session, which
            // deletes every filter already recorded and any sublayer or provider it created, so
            // callers get a fully installed session or null.
            session = new EvvanexWfpSession();
            session.InstallInternal(spec, log);
            return session;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[WFP] Policy install failed (VPN continues without WFP): {ex.Message}");
            // The null-conditional covers a constructor that throws before session is assigned.
            session?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Order matters: the engine handle must exist before any add call, the provider before the
    /// sublayers that name it, and both sublayers before any filter that references their keys.
    /// </summary>
    private void InstallInternal(WfpInstallSpec spec, Action<string>? log)
    {
        // Non-dynamic session handle (see class remarks): non-transient objects, cleanup is explicit in Dispose().
        nint pName = Marshal.StringToHGlobalUni("EvvaNex VPN");
        nint pDesc = Marshal.StringToHGlobalUni("EvvaNex WFP session (wireguard-windows-compatible sublayers)");
        try
        {
            // flags 0 makes the session non-dynamic; a txnWaitTimeoutInMSec of uint.MaxValue is
            // INFINITE, so the engine waits indefinitely for its transaction lock instead of
            // timing out.
            var nativeSession = new FWPM_SESSION0_Native
            {
                sessionKey = Guid.Empty,
                displayData = new FWPM_DISPLAY_DATA0_Native { name = pName, description = pDesc },
                flags = 0,
                txnWaitTimeoutInMSec = uint.MaxValue,
                processId = 0,
                sid = IntPtr.Zero,
                username = IntPtr.Zero,
                kernelMode = 0
            };
            // RPC_C_AUTHN_WINNT, the standard Windows authentication service for a local engine
            // connection (serverName null).
            const uint RPC_C_AUTHN_WINNT = 10;
            uint engOpen = NativeFwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, ref nativeSession, out nint pEng);

            // A non-zero error or a null handle both count as failure; the exception reaches
            // TryInstall's catch, which logs and returns null.
            if (engOpen != 0 || pEng == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"FwpmEngineOpen0 failed: Win32 0x{engOpen:X8} ({engOpen}). Is the app running as Administrator?");
            }

            // The safe handle owns the raw handle (true), so disposing it in Dispose closes the
            // engine session.
            _engine = new Vanara.PInvoke.FwpUClnt.SafeHFWPENG(pEng, true);
            log?.Invoke($"[WFP] BFE session opened (handle=0x{pEng.ToInt64():X}, non-dynamic).");
        }
        finally
        {
            if (pName != IntPtr.Zero) Marshal.FreeHGlobal(pName);
            if (pDesc != IntPtr.Zero) Marshal.FreeHGlobal(pDesc);
        }

        // _engine is non-null here because every failure path above throws.
        var eng = (HFWPENG)_engine!;

        var provider = new FWPM_PROVIDER0
        {
            providerKey = ProviderKey,
            displayData = new FWPM_DISPLAY_DATA0 { name = "EvvaNex VPN", description = "EvvaNex WFP (kill switch / DNS)" }
        };
        Win32Error addProvErr = FwpmProviderAdd0(eng, ref provider, default(PSECURITY_DESCRIPTOR));
        // An existing provider is reused and left unowned, so _providerAddedNew stays false and
        // Dispose will not delete it; any other failure throws, and success marks the provider as
        // created here.
        if ((uint)addProvErr != FwpEAlreadyExists)
        {
            if (addProvErr.Failed)
                throw new InvalidOperationException($"FwpmProviderAdd0 failed: {addProvErr}");
            _providerAddedNew = true;
        }

        // GuidPtr puts the provider key in unmanaged memory for the sublayer's providerKey pointer
        // field; it is freed once both sublayer adds have returned, whether they succeeded or not.
        var giProvider = new GuidPtr(ProviderKey);
        try
        {
            foreach (var (key, name) in new[]
            {
                (EvvanexWfpSublayerGuids.Baseline, "EvvaNex baseline"),
                (EvvanexWfpSublayerGuids.Dns, "EvvaNex DNS")
            })
            {
                // 65535 is the largest sublayer weight, so both sublayers share the top rank among
                // sublayers.
                var subLayer = new FWPM_SUBLAYER0
                {
                    subLayerKey = key,
                    displayData = new FWPM_DISPLAY_DATA0 { name = name, description = "EvvaNex VPN" },
                    flags = 0,
                    weight = 65535,
                    providerKey = giProvider
                };
                Win32Error subErr = FwpmSubLayerAdd0(eng, ref subLayer, default(PSECURITY_DESCRIPTOR));
                // A reused sublayer still receives this session's filters, but its flag stays
                // false so Dispose leaves the sublayer in place.
                if ((uint)subErr == FwpEAlreadyExists)
                {
                    log?.Invoke($"[WFP] Sublayer \"{name}\" already present (reusing).");
                    continue;
                }
                if (subErr.Failed)
                    throw new InvalidOperationException($"FwpmSubLayerAdd0 ({name}) failed: {subErr}");
                if (key == EvvanexWfpSublayerGuids.Baseline)
                    _subLayerBaselineAdded = true;
                else
                    _subLayerDnsAdded = true;
            }
        }
        finally
        {
            giProvider.Free();
        }

        // The two early-return modes only add permits: they install no catch-all blocks, DNS lock
        // or IPv6 rules.
        if (spec.UplinkDnsPermitsOnly)
        {
            AddUplinkDnsPermits(eng, spec.TransientUplinkDnsServers ?? Array.Empty<IPAddress>());
            log?.Invoke($"[WFP] Installed {_filterIds.Count} uplink DNS permit filter(s).");
            return;
        }

        if (spec.IcmpProbePermitsOnly)
        {
            AddIcmpProbePermits(eng, spec.IcmpProbeTargets ?? Array.Empty<IPAddress>());
            log?.Invoke($"[WFP] Installed {_filterIds.Count} ICMP probe permit filter(s).");
            return;
        }

        AddFullTunnelKillSwitch(eng, spec, log);
        // Test switch: when set, the IPv6 loopback, ICMPv6, DHCPv6 and IPv4-mapped permits and the
        // IPv6 blocks are not installed.
        if (!spec.TestSkipIpv6Blocks)
            AddBlockAllIpv6(eng, log);

        // Logs only when at least one filter was added.
        if (_filterIds.Count > 0)
            log?.Invoke($"[WFP] Installed {_filterIds.Count} filter(s).");
    }

    /// <summary>
    /// Full-tunnel kill switch: permits, optional DNS lock, then catch-all blocks.
    /// </summary>
    private void AddFullTunnelKillSwitch(HFWPENG eng, WfpInstallSpec spec, Action<string>? log)
    {
        // Within the baseline sublayer filters are evaluated from highest weight down and the
        // first terminating action decides, so each permit here outranks the catch-all blocks at
        // weight 0. Ranking: process 0xF00, loopback 0xC00, endpoints from 0xB80, tunnel 0xB00,
        // DHCP/NDP 0xA00, LAN from 0x900.
        const ulong wPermitSystem = 0xF00;
        AddPermitCurrentProcess(eng, wPermitSystem, log);
        // Always-permitted paths and caller paths share the current process's weight; a missing
        // executable is skipped with a log line instead of failing the install.
        foreach (string path in KillSwitchHandover.AlwaysPermittedProcessPaths)
            AddPermitProcessPath(eng, path, wPermitSystem, log);
        if (spec.PermitProcessPaths is { Count: > 0 })
        {
            foreach (string path in spec.PermitProcessPaths)
                AddPermitProcessPath(eng, path, wPermitSystem, log);
        }

        if (spec.EndpointPermits is { Count: > 0 })
        {
            // Each IPv4 endpoint consumes two weights, so 64 endpoints use 0xB80 down to 0xB01 and
            // stay above the tunnel permit at 0xB00.
            const ulong wEndpoint = 0xB80;
            AddPermitEndpoints(eng, spec.EndpointPermits, wEndpoint, log);
        }

        if (spec.TunnelLuidValue != 0)
        {
            // Must run before any CondTunnelLuid call, because that condition points at the block
            // allocated here.
            InitTunnelLuidConditionValue(spec.TunnelLuidValue);
            const ulong wPermitTunnelInterface = 0xB00;
            AddPermitTunnelInterface(eng, wPermitTunnelInterface);
        }

        const ulong wPermitLocal = 0xC00;
        AddPermitLoopback(eng, wPermitLocal);
        const ulong wPermitFirewall = 0xA00;
        AddPermitDhcpV4(eng, wPermitFirewall);
        AddPermitDhcpV6(eng, wPermitFirewall);
        AddPermitNdp(eng, wPermitFirewall);
        // LAN permits start at 0x900 and drop by one per range, staying below DHCP/NDP and above
        // the weight-0 blocks.
        if (spec.AllowLan)
            AddPermitLanIpv4(eng, 0x900);

        if (spec.InstallDnsLock)
        {
            // The ordinal set removes duplicate address text, so a server listed as both VPN and
            // uplink DNS gets one set of permits; loopback is always allowed so local resolvers
            // keep ports 53 and 853.
            var allow = new HashSet<string>(StringComparer.Ordinal) { "127.0.0.1", "::1" };
            if (spec.VpnDnsServers is { Count: > 0 })
            {
                foreach (IPAddress a in spec.VpnDnsServers)
                    allow.Add(a.ToString());
            }

            if (spec.TransientUplinkDnsServers is { Count: > 0 })
            {
                foreach (IPAddress a in spec.TransientUplinkDnsServers)
                    allow.Add(a.ToString());
            }

            // DNS sublayer weights: allows count down from 0xE00 and blocks sit at 0xD00. Example:
            // with the in-tunnel permit, its four filters take 0xE00 and three allowed addresses
            // take 12 weights, 0xDFF down to 0xDF4.
            ulong wAllow = 0xE00;
            if (spec.PermitDnsViaTunnel && spec.TunnelLuidValue != 0)
                AddDnsPermitViaTunnel(eng, wAllow--);

            const ulong wBlock = 0xD00;
            AddDnsBlockWithAllowList(eng, allow, wAllow, wBlock);
        }

        // Test switch: when set, no catch-all blocks are added, so nothing is blocked outside the
        // DNS lock and IPv6 rules.
        if (!spec.TestSkipBlockAll)
        {
            const ulong wBlockAll = 0;
            // Weight 0 is the lowest value, so every permit in the baseline sublayer is evaluated
            // before these blocks.
            AddBlockAllAle(eng, wBlockAll);
        }

        log?.Invoke(
            $"[WFP] Full-tunnel kill-switch installed: all non-tunnel traffic blocked except tunnel/loopback/DHCP/NDP/EvvaNex" +
            $"{(spec.EndpointPermits is { Count: > 0 } ? $"/{spec.EndpointPermits.Count} endpoint permit(s)" : "")}" +
            $"{(spec.InstallDnsLock ? "; DNS (ports 53/853) locked" : "; DNS lock skipped")}{(spec.PermitDnsViaTunnel ? " (in-tunnel DNS permitted)" : "")}" +
            $"{(spec.AllowLan ? ". LAN destinations (RFC1918/link-local/multicast/broadcast) permitted." : ".")}");
    }

    /// <summary>
    /// Each IPv4 server gets UDP and TCP port-53 permits in both sublayers, because WFP arbitrates
    /// each sublayer separately and a permit only answers for the sublayer it is in. Example: two
    /// servers use 0xEFF–0xEFC in the DNS sublayer and 0xBFF–0xBFC in the baseline sublayer.
    /// </summary>
    private void AddUplinkDnsPermits(HFWPENG eng, IReadOnlyList<IPAddress> servers)
    {
        const ulong wUplinkDns = 0xEFF;
        const ulong wUplinkDnsBaseline = 0xBFF;
        ulong wPerm = wUplinkDns;
        ulong wPermBaseline = wUplinkDnsBaseline;
        foreach (IPAddress addr in servers)
        {
            // Only IPv4 servers are handled; other address families are skipped without a log
            // line.
            if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
            uint ipWire = BinaryPrimitives.ReadUInt32BigEndian(addr.GetAddressBytes());
            foreach (byte proto in new byte[] { IPPROTO_UDP, IPPROTO_TCP })
            {
                AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wPerm--,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, proto),
                    Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)53),
                    Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
                AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wPermBaseline--,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, proto),
                    Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)53),
                    Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
            }
        }
    }

    /// <summary>
    /// Each IPv4 target gets an ICMP permit on both the connect and the receive-accept layer,
    /// counting down from 0xBEF: two targets use 0xBEF to 0xBEC.
    /// </summary>
    private void AddIcmpProbePermits(HFWPENG eng, IReadOnlyList<IPAddress> targets)
    {
        const ulong wIcmpProbe = 0xBEF;
        ulong wPerm = wIcmpProbe;
        foreach (IPAddress target in targets)
        {
            if (target.AddressFamily != AddressFamily.InterNetwork) continue;
            uint ipWire = BinaryPrimitives.ReadUInt32BigEndian(target.GetAddressBytes());
            foreach (Guid layer in new[] { FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 })
            {
                AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wPerm--,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_ICMP),
                    Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
            }
        }
    }

    private void AddPermitEndpoints(HFWPENG eng, IReadOnlyList<WfpEndpointPermit> permits, ulong weight, Action<string>? log)
    {
        ulong w = weight;
        foreach (WfpEndpointPermit permit in permits)
        {
            if (permit.Ip.AddressFamily != AddressFamily.InterNetwork) continue;
            uint ipWire = BinaryPrimitives.ReadUInt32BigEndian(permit.Ip.GetAddressBytes());
            // A RemotePort of 0 means any port, so that connect filter omits the port condition.
            if (permit.RemotePort > 0)
            {
                AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w--,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, permit.IpProtocol),
                    Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire),
                    Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, permit.RemotePort));
            }
            else
            {
                AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w--,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, permit.IpProtocol),
                    Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
            }

            // The inbound permit never carries a port condition, so it matches the protocol and
            // address on any port.
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w--,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, permit.IpProtocol),
                Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
            log?.Invoke($"[WFP] Endpoint permit: proto {permit.IpProtocol} → {permit.Ip}{(permit.RemotePort > 0 ? $":{permit.RemotePort}" : "")} (physical NIC).");
        }
    }

    private void AddPermitProcessPath(HFWPENG eng, string exePath, ulong weight, Action<string>? log)
    {
        // A blank or missing path is logged and skipped, so one bad entry does not abort the whole
        // install.
        if (string.IsNullOrWhiteSpace(exePath) || !System.IO.File.Exists(exePath))
        {
            log?.Invoke($"[WFP] Process permit skipped — executable not found: {exePath}");
            return;
        }

        if (!TryGetAppIdBlob(exePath, out FWP_BYTE_BLOB blob, out GCHandle appIdPin))
        {
            log?.Invoke($"[WFP] Process permit failed — could not derive app id: {exePath}");
            return;
        }

        // The pin is recorded before the filters are added because the blob's data pointer refers
        // to the pinned array; Dispose frees it.
        _pinnedAppIds.Add(appIdPin);
        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        foreach (Guid layer in layers)
        {
            // One weight for all four v4/v6 connect and accept layers, matching the app ID alone.
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight, CondAppId(blob));
        }

        log?.Invoke($"[WFP] Process permit: {System.IO.Path.GetFileName(exePath)}");
    }

    /// <summary>
    /// Adds four IPv4 connect permits (ports 53 and 853, UDP and TCP) that match only traffic whose
    /// local interface is the tunnel LUID, so DNS to any server through the tunnel passes before
    /// the 0xD00 blocks.
    /// </summary>
    private void AddDnsPermitViaTunnel(HFWPENG eng, ulong weight)
    {
        foreach (ushort remPort in DnsLockRemotePorts)
        {
            foreach (byte proto in new byte[] { IPPROTO_UDP, IPPROTO_TCP })
            {
                AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
                    Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, proto),
                    Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort),
                    CondTunnelLuid());
            }
        }
    }

    private void AddPermitLanIpv4(HFWPENG eng, ulong weight)
    {
        (uint low, uint high)[] ranges =
        {
            (0x0A000000u, 0x0AFFFFFFu), // 10/8
            (0xAC100000u, 0xAC1FFFFFu), // 172.16/12
            (0xC0A80000u, 0xC0A8FFFFu), // 192.168/16
            (0xA9FE0000u, 0xA9FEFFFFu), // 169.254/16
            (0xE0000000u, 0xEFFFFFFFu)  // 224/4
        };

        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4
        };

        ulong w = weight;
        foreach ((uint low, uint high) in ranges)
        {
            // One range condition serves both layers, so one CoTask block backs two filters.
            FWPM_FILTER_CONDITION0 cond = CondV4RemoteRange(low, high);
            foreach (Guid layer in layers)
                AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w, cond);
            // The weight drops once per range, not per filter: five ranges use 0x900 to 0x8FC and
            // the broadcast permit gets 0x8FB.
            w--;
        }

        // Limited broadcast (255.255.255.255).
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w,
            Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, 0xFFFFFFFFu));
    }

    /// <summary>
    /// The FWP_RANGE0 is copied into CoTask memory and recorded in _allocFwpRanges so it outlives
    /// this call; the SafeCoTaskMemStruct is created non-owning (false), leaving Dispose as the
    /// only place that frees the block.
    /// </summary>
    private FWPM_FILTER_CONDITION0 CondV4RemoteRange(uint low, uint high)
    {
        var fwp = new FWP_RANGE0
        {
            valueLow = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT32, uint32 = low },
            valueHigh = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT32, uint32 = high }
        };
        int structSize = Marshal.SizeOf(fwp);
        nint mem = Marshal.AllocCoTaskMem(structSize);
        Marshal.StructureToPtr(fwp, mem, false);
        _allocFwpRanges.Add(mem);
        var rangeMem = new SafeCoTaskMemStruct<FWP_RANGE0>(mem, false, structSize);
        return new FWPM_FILTER_CONDITION0
        {
            fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_RANGE_TYPE, rangeValue = rangeMem },
        };
    }

    private void AddPermitCurrentProcess(HFWPENG eng, ulong weight, Action<string>? log)
    {
        string? exe = null;
        try
        {
            // Environment.ProcessPath first, then the main module; any exception from the fallback
            // leaves exe null, and the method logs and returns without adding filters.
            exe = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
        catch
        {
            // ignore
        }

        if (string.IsNullOrWhiteSpace(exe) || !System.IO.File.Exists(exe))
        {
            log?.Invoke("[WFP] Could not resolve current process path; encapsulated WireGuard UDP may need an explicit permit.");
            return;
        }

        // If no app ID can be derived, no permit is added and nothing is logged.
        if (!TryGetAppIdBlob(exe, out FWP_BYTE_BLOB blob, out GCHandle appIdPin))
            return;
        _pinnedAppIds.Add(appIdPin);
        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        foreach (Guid layer in layers)
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight, CondAppId(blob));
    }

    private void AddPermitTunnelInterface(HFWPENG eng, ulong weight)
    {
        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        // All four layers use the same LUID equality condition on
        // FWPM_CONDITION_IP_LOCAL_INTERFACE.
        foreach (Guid layer in layers)
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight, CondTunnelLuid());
    }

    private void AddPermitLoopback(HFWPENG eng, ulong weight)
    {
        // FLAGS_ALL_SET matches when the IS_LOOPBACK bit is set in the connection's flags,
        // whatever the addresses are.
        var condLoopback = new FWPM_FILTER_CONDITION0
        {
            fieldKey = FWPM_CONDITION_FLAGS,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT32, uint32 = (uint)FWP_CONDITION_FLAG.FWP_CONDITION_FLAG_IS_LOOPBACK }
        };

        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        foreach (Guid layer in layers)
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight, condLoopback);
    }

    /// <summary>DHCPv4 permit: UDP client↔server on v4 ALE only.</summary>
    private void AddPermitDhcpV4(HFWPENG eng, ulong weight)
    {
        // Outbound DHCPv4 must come from client port 68 to server port 67 at the limited broadcast
        // address; the inbound filter below drops the address condition so a reply from any server
        // address is accepted.
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)68),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)67),
            Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, 0xFFFFFFFFu)); // IPv4 broadcast DHCP discover
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)68),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)67));
    }

    private void AddPermitDhcpV6(HFWPENG eng, ulong weight)
    {
        // DHCPv6 client port 546 to server port 547 in both directions, with no address condition.
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)546),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)547));
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)546),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)547));
    }

    private void AddPermitNdp(HFWPENG eng, ulong weight)
    {
        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        // Permits all ICMPv6 on the v6 layers, not only neighbor discovery message types.
        foreach (Guid layer in layers)
        {
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, weight,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_ICMPV6));
        }
    }

    private void AddDnsBlockWithAllowList(HFWPENG eng, HashSet<string> allow, ulong wAllow, ulong wBlock)
    {
        foreach (string a in allow)
        {
            // Strings that do not parse are skipped; every entry comes from IPAddress.ToString or
            // a literal.
            if (!IPAddress.TryParse(a, out IPAddress? ipa)) continue;
            foreach (ushort remPort in DnsLockRemotePorts)
            {
                if (ipa.AddressFamily == AddressFamily.InterNetwork)
                {
                    byte[] b = ipa.GetAddressBytes();
                    // IPv4 addresses always give four bytes; anything else is skipped and no
                    // filter is added.
                    if (b.Length != 4) continue;
                    uint ipWire = BinaryPrimitives.ReadUInt32BigEndian(b);
                    AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wAllow--,
                        Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
                        Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort),
                        Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
                    AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wAllow--,
                        Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_TCP),
                        Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort),
                        Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_DATA_TYPE.FWP_UINT32, ipWire));
                }
                else if (ipa.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // The 16 address bytes are carried by value inside the condition, so no extra
                    // allocation is needed.
                    var ip6 = new FWP_BYTE_ARRAY16 { byteArray16 = ipa.GetAddressBytes() };
                    AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wAllow--,
                        Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
                        Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort),
                        CondV6(FWPM_CONDITION_IP_REMOTE_ADDRESS, ip6));
                    AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wAllow--,
                        Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_TCP),
                        Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort),
                        CondV6(FWPM_CONDITION_IP_REMOTE_ADDRESS, ip6));
                }
            }
        }

        // Eight blocks at one weight: UDP and TCP, IPv4 and IPv6, ports 53 and 853. Each allowed
        // address uses four weights below 0xE00, so 64 addresses would bring the allows down to
        // 0xD00, the block weight.
        foreach (ushort remPort in DnsLockRemotePorts)
        {
            AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlock,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort));
            AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V4, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlock,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_TCP),
                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort));
            AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlock,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort));
            AddFilter(eng, EvvanexWfpSublayerGuids.Dns, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlock,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_TCP),
                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, remPort));
        }
    }

    /// <summary>Catch-all blocks beneath the permits.</summary>
    private void AddBlockAllAle(HFWPENG eng, ulong weight)
    {
        Guid[] layers =
        {
            FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
            FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
        };

        foreach (Guid layer in layers)
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, weight);
    }

    /// <summary>
    /// These IPv6 permits use weights near the top of the 64-bit range, so within the baseline
    /// sublayer they are evaluated before every other permit; the closing blocks use weight 0.
    /// </summary>
    private void AddBlockAllIpv6(HFWPENG eng, Action<string>? log)
    {
        var condLoopback = new FWPM_FILTER_CONDITION0
        {
            fieldKey = FWPM_CONDITION_FLAGS,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT32, uint32 = (uint)FWP_CONDITION_FLAG.FWP_CONDITION_FLAG_IS_LOOPBACK }
        };

        Guid[] layersV6 = { FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 };
        const ulong wPermAllow = 0xFFFFFFFFFFFFFF00;

        foreach (Guid layer in layersV6)
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wPermAllow, condLoopback);

        const ulong wIcmpv6 = 0xFFFFFFFFFFFFFE00;
        foreach (Guid layer in layersV6)
        {
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wIcmpv6,
                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_ICMPV6));
        }

        const ulong wDhcpv6 = 0xFFFFFFFFFFFFFD00;
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wDhcpv6,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)546),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)547));
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, wDhcpv6,
            Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_DATA_TYPE.FWP_UINT8, IPPROTO_UDP),
            Cond(FWPM_CONDITION_IP_LOCAL_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)546),
            Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_DATA_TYPE.FWP_UINT16, (ushort)547));

        // IPv4-mapped (::ffff:0.0.0.0/96): do NOT blanket-block — Chrome dual-stack sockets would stall on the v6 ALE layer.
        const ulong wPermitIpv4MappedAle = 0xFFFFFFFFFFFFFBF0;
        // Four permits counting down from 0xFFFFFFFFFFFFFBF0: the remote-address and local-address
        // forms on each of the two IPv6 layers.
        AddPermitIpv4MappedIpv6Ale(eng, wPermitIpv4MappedAle);

        const ulong wBlockV6 = 0;
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlockV6);
        AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6, FWP_ACTION_TYPE.FWP_ACTION_BLOCK, wBlockV6);

        log?.Invoke(
            "[WFP] IPv6 disabled: native IPv6 off-box connect/accept blocked (loopback, ICMPv6, DHCPv6, ::ffff/96 IPv4-mapped exempt). " +
            "Mapped v6 permits avoid Chrome dual-stack sockets stalling on the v6 ALE layer.");
    }

    /// <summary>Permit remote/local ::ffff:0.0.0.0/96 on ALE v6 so Chrome dual-stack sockets do not stall.</summary>
    private void AddPermitIpv4MappedIpv6Ale(HFWPENG eng, ulong weight)
    {
        var binLo = new FWP_BYTE_ARRAY16 { byteArray16 = IPAddress.Parse("::ffff:0.0.0.0").GetAddressBytes() };
        var binHi = new FWP_BYTE_ARRAY16 { byteArray16 = IPAddress.Parse("::ffff:255.255.255.255").GetAddressBytes() };
        var range = new FWP_RANGE0
        {
            valueLow = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE, byteArray16 = binLo },
            valueHigh = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE, byteArray16 = binHi }
        };
        int structSize = Marshal.SizeOf<FWP_RANGE0>();
        nint mem = Marshal.AllocCoTaskMem(structSize);
        Marshal.StructureToPtr(range, mem, false);
        _allocFwpRanges.Add(mem);
        // This one non-owning range block backs all four conditions below and is freed in Dispose.
        var rangeMem = new SafeCoTaskMemStruct<FWP_RANGE0>(mem, false, structSize);

        ulong w = weight;
        foreach (Guid layer in new[] { FWPM_LAYER_ALE_AUTH_CONNECT_V6, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 })
        {
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w--,
                CondIpv6RemoteOrLocalMappedRange(rangeMem, FWPM_CONDITION_IP_REMOTE_ADDRESS));
            AddFilter(eng, EvvanexWfpSublayerGuids.Baseline, layer, FWP_ACTION_TYPE.FWP_ACTION_PERMIT, w--,
                CondIpv6RemoteOrLocalMappedRange(rangeMem, FWPM_CONDITION_IP_LOCAL_ADDRESS));
        }
    }

    /// <summary>
    /// The same range can target either the remote or the local address field.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 CondIpv6RemoteOrLocalMappedRange(SafeCoTaskMemStruct<FWP_RANGE0> rangeMem, Guid fieldKey) =>
        new()
        {
            fieldKey = fieldKey,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_RANGE_TYPE, rangeValue = rangeMem }
        };

    private void InitTunnelLuidConditionValue(ulong tunnelLuidValue)
    {
        // Idempotent: a second call keeps the first LUID and allocates nothing.
        if (_tunnelLuidCoTask != IntPtr.Zero) return;
        _tunnelLuidCoTask = Marshal.AllocCoTaskMem(8);
        // The unchecked cast keeps all 64 bits, so a LUID above long.MaxValue is written
        // unchanged.
        Marshal.WriteInt64(_tunnelLuidCoTask, unchecked((long)tunnelLuidValue));
        _tunnelLuidConditionValue = new FWP_CONDITION_VALUE0
        {
            type = FWP_DATA_TYPE.FWP_UINT64,
            uint64 = new SafeCoTaskMemStruct<ulong>(_tunnelLuidCoTask, false, 8)
        };
    }

    /// <summary>
    /// Copies the condition value, which points at the shared eight-byte block; before
    /// InitTunnelLuidConditionValue that value is still default.
    /// </summary>
    private FWPM_FILTER_CONDITION0 CondTunnelLuid() =>
        new()
        {
            fieldKey = FWPM_CONDITION_IP_LOCAL_INTERFACE,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = _tunnelLuidConditionValue
        };

    /// <summary>
    /// On failure both outputs stay default and nothing is pinned. On success the caller owns the
    /// pinned handle and must keep it until the filters using the blob are deleted, then free it.
    /// </summary>
    private static bool TryGetAppIdBlob(string fullPath, out FWP_BYTE_BLOB blob, out GCHandle pinHandle)
    {
        blob = default;
        pinHandle = default;
        Win32Error err = FwpmGetAppIdFromFileName0(fullPath, out byte[]? bytes);
        if (err.Failed || bytes == null || bytes.Length == 0)
            return false;

        pinHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        blob = new FWP_BYTE_BLOB
        {
            size = (uint)bytes.Length,
            data = pinHandle.AddrOfPinnedObject()
        };
        return true;
    }

    private void AddFilter(HFWPENG eng, Guid subLayerKey, Guid layerKey, FWP_ACTION_TYPE action, ulong weight, params FWPM_FILTER_CONDITION0[] conditions)
    {
        nint condPtr;
        if (conditions is { Length: > 0 })
        {
            // The clone is pinned and kept until Dispose, so the array the filter points to stays
            // in place. Pointers inside the conditions to blobs, ranges and the LUID block must
            // also outlive the call.
            var clone = (FWPM_FILTER_CONDITION0[])conditions.Clone();
            var arrayPin = GCHandle.Alloc(clone, GCHandleType.Pinned);
            _pinnedFilterConditionArrays.Add(arrayPin);
            condPtr = arrayPin.AddrOfPinnedObject();
        }
        else
        {
            condPtr = IntPtr.Zero;
        }

        var filter = new FWPM_FILTER0
        {
            filterKey = Guid.NewGuid(),
            displayData = new FWPM_DISPLAY_DATA0 { name = "EvvaNex", description = "EvvaNex VPN" },
            layerKey = layerKey,
            subLayerKey = subLayerKey,
            action = new FWPM_ACTION0 { type = action },
            weight = new FWP_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT64, uint64 = weight },
            numFilterConditions = (uint)(conditions?.Length ?? 0),
            filterCondition = condPtr
        };

        ulong id = 0;
        Win32Error err = FwpmFilterAdd0(eng, ref filter, default(PSECURITY_DESCRIPTOR), ref id);
        // The error names the layer, action, weight and condition count. Filters added before this
        // one stay in _filterIds, so Dispose still removes them.
        if (err.Failed)
        {
            string detail =
                $"FwpmFilterAdd0 failed on {DescribeLayer(layerKey)} ({action}, weight=0x{weight:X}, conds={(conditions?.Length ?? 0)}): {err}";
            throw new InvalidOperationException(detail);
        }

        _filterIds.Add(id);
    }

    /// <summary>
    /// Readable names for the four ALE layers in error messages; any other layer is shown as its
    /// GUID.
    /// </summary>
    private static string DescribeLayer(Guid layer)
    {
        if (layer == FWPM_LAYER_ALE_AUTH_CONNECT_V4)
            return "ALE_AUTH_CONNECT_V4";
        if (layer == FWPM_LAYER_ALE_AUTH_CONNECT_V6)
            return "ALE_AUTH_CONNECT_V6";
        if (layer == FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4)
            return "ALE_AUTH_RECV_ACCEPT_V4";
        if (layer == FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6)
            return "ALE_AUTH_RECV_ACCEPT_V6";
        return layer.ToString();
    }

    /// <summary>
    /// The FWP_DATA_TYPE argument must match the overload, because the overload decides which union
    /// member is written and the type decides which one the engine reads. Port arguments carry a
    /// ushort cast because an uncast constant such as 53 binds to this byte overload.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 Cond(Guid field, FWP_DATA_TYPE type, byte v) =>
        new()
        {
            fieldKey = field,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new FWP_CONDITION_VALUE0 { type = type, uint8 = v }
        };

    private static FWPM_FILTER_CONDITION0 Cond(Guid field, FWP_DATA_TYPE type, ushort v) =>
        new()
        {
            fieldKey = field,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new FWP_CONDITION_VALUE0 { type = type, uint16 = v }
        };

    private static FWPM_FILTER_CONDITION0 Cond(Guid field, FWP_DATA_TYPE type, uint v) =>
        new()
        {
            fieldKey = field,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new FWP_CONDITION_VALUE0 { type = type, uint32 = v }
        };

    /// <summary>
    /// Equality on a 16-byte IPv6 address, carried in the condition by value.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 CondV6(Guid field, FWP_BYTE_ARRAY16 addr) =>
        new()
        {
            fieldKey = field,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE, byteArray16 = addr }
        };

    /// <summary>
    /// Equality on the app ID; the blob's pointer must refer to an array that is still pinned.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 CondAppId(FWP_BYTE_BLOB blob) =>
        new()
        {
            fieldKey = FWPM_CONDITION_ALE_APP_ID,
            matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE, byteBlob = blob }
        };

    /// <summary>
    /// Teardown runs in dependency order: filters, then the sublayers that held them, then the
    /// provider, then the engine handle. Only after that is the memory that conditions pointed into
    /// released. Delete results are ignored, so one failed delete does not stop the rest; with no
    /// valid engine handle, only the memory cleanup runs.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_engine is { IsInvalid: false })
        {
            var eng = (HFWPENG)_engine;
            // Newest first, the reverse of the order in which the filters were added.
            foreach (ulong id in _filterIds.AsEnumerable().Reverse())
                FwpmFilterDeleteById0(eng, id);
            _filterIds.Clear();

            // Only sublayers this session created are deleted; reused ones stay.
            if (_subLayerDnsAdded)
            {
                Guid gi = EvvanexWfpSublayerGuids.Dns;
                FwpmSubLayerDeleteByKey0(eng, ref gi);
                _subLayerDnsAdded = false;
            }

            if (_subLayerBaselineAdded)
            {
                Guid gi = EvvanexWfpSublayerGuids.Baseline;
                FwpmSubLayerDeleteByKey0(eng, ref gi);
                _subLayerBaselineAdded = false;
            }

            if (_providerAddedNew)
            {
                var gi = ProviderKey;
                FwpmProviderDeleteByKey0(eng, ref gi);
                _providerAddedNew = false;
            }
        }

        // Closes the engine session; with a static session this does not remove objects that were
        // not deleted above.
        _engine?.Dispose();
        _engine = null;

        // The pinned condition arrays are freed only now, after every filter referring to them has
        // been deleted.
        foreach (GCHandle pin in _pinnedFilterConditionArrays)
        {
            if (pin.IsAllocated)
                pin.Free();
        }

        _pinnedFilterConditionArrays.Clear();

        // Frees the range blocks used by the LAN and IPv4-mapped conditions.
        foreach (nint mem in _allocFwpRanges)
        {
            if (mem != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mem);
        }

        _allocFwpRanges.Clear();

        // Resetting the pointer lets a later check see that no LUID block remains.
        if (_tunnelLuidCoTask != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_tunnelLuidCoTask);
            _tunnelLuidCoTask = IntPtr.Zero;
        }

        // App-ID pins are freed last, after the process-permit filters that used them are gone.
        foreach (GCHandle pin in _pinnedAppIds)
        {
            if (pin.IsAllocated)
                pin.Free();
        }

        _pinnedAppIds.Clear();
    }
}
