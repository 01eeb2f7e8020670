using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Evvanex.Core.Routing;
using Evvanex.Core.WgQuick;
using Evvanex.Windows;
using Vanara.PInvoke;
using WireGuardNT_PInvoke;
using static Vanara.PInvoke.IpHlpApi;
using WgCfg = WireGuardNT_PInvoke.WireGuard.WgConfig;
using WgPeer = WireGuardNT_PInvoke.WireGuard.WGPeer;
using WgAddressFamily = WireGuardNT_PInvoke.WireGuard.Win32.ADDRESS_FAMILY;

namespace Evvanex.Tunnel;

/// <summary>
/// WireGuardNT tunnel manager using WireGuardNT-PInvoke.
///
/// When <c>native/x64/</c> sits beside the executable, the process PATH is prefixed with it so the
/// bundled amd64 wintun.dll and wireguard.dll are loaded instead of
/// <c>C:\Windows\System32\wintun.dll</c> (WireGuardNT-PInvoke P/Invokes wintun by name).
/// </summary>
public sealed class WireGuardNtTunnel : IDisposable
{
    /// <summary>
    /// Also invoked from background work after connect; WgDiag swallows its exceptions.
    /// </summary>
    public Action<string>? WireGuardLog { get; set; }

    /// <summary>
    /// wg-quick text actually written to the configuration file on the most recent
    /// <see cref="StartAsync"/>. Set inside the same lock that commits the tunnel and cleared again
    /// when the native bring-up fails.
    /// </summary>
    public string? LastPreparedWgQuick
    {
        // Read under _gate because StartAsync sets it and Stop clears it from other threads.
        get { lock (_gate) return _lastPreparedWgQuick; }
    }

    /// <summary>
    /// The current WireGuard <b>peer</b> (endpoint) IP as a literal string, taken from the prepared
    /// wg-quick text's <c>Endpoint</c> line. Returns <c>false</c> when not connected or when the
    /// endpoint is not an IP literal.
    /// </summary>
    public bool TryGetPreparedPeerEndpointIpLiteral([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? ipLiteral)
    {
        ipLiteral = null;
        string? prepared;
        // Copied under the lock; parsing runs outside it.
        lock (_gate) prepared = _lastPreparedWgQuick;
        if (string.IsNullOrWhiteSpace(prepared))
        {
            return false;
        }

        string host = WgQuickConfigParse.ParseEndpointHost(prepared);
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (!System.Net.IPAddress.TryParse(host.Trim(), out var ip))
        {
            return false;
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        ipLiteral = ip.ToString();
        return true;
    }

    /// <summary>Best-effort snapshot of the last native search root (UI/debug). Empty if never started.</summary>
    public static string? LastResolvedNativeRoot { get; private set; }

    /// <summary>Call once from the UI thread during init if <c>native/x64/</c> might be beside a <i>.exe</i> (reduces wrong DLL load).</summary>
    public static void EnsureNativeLibrariesOnPath(string? applicationBaseDirectory = null)
    {
        // PATH must be set before the first P/Invoke into wintun or wireguard; once a DLL is
        // loaded, a later PATH change does not swap it.
        string root = ResolveNativeSearchRoot(applicationBaseDirectory);
        LastResolvedNativeRoot = root;
        PrependNativePath(root);
    }

    /// <summary>Always uses native/x64 wintun+wireguard; never loads System32 wintun.</summary>
    public WireGuardNtTunnel(string? nativeLibraryDirectory = null)
    {
        // The override root wins only when it holds both DLLs; otherwise the usual candidates
        // follow.
        _nativeSearchPath = ResolveNativeSearchRoot(nativeLibraryDirectory);
        LastResolvedNativeRoot = _nativeSearchPath;
        PrependNativePath(_nativeSearchPath);
    }

    private static IEnumerable<string> EnumerateNativeRootCandidates(string? preferredFirst)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in GetRawNativeRootCandidates(preferredFirst))
        {
            // Blank, unresolvable and duplicate candidates are dropped; duplicates compare
            // case-insensitively, as Windows paths do.
            if (string.IsNullOrWhiteSpace(raw) || !TryGetFullPath(raw.Trim(), out string full) || !seen.Add(full))
            {
                continue;
            }

            yield return full;
        }
    }

    private static bool TryGetFullPath(string path, out string full)
    {
        full = "";
        try
        {
            // GetFullPath throws on malformed paths; such a candidate is skipped, never fatal.
            full = Path.GetFullPath(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Priority: optional override → app base → startup exe folder → current directory.
    /// <b>Publish/single-file</b>: <see cref="AppContext.BaseDirectory"/> may point to a temp folder where <c>native/x64</c>
    /// is not there; the startup executable path is the reliable location to put <c>native/x64</c> beside <c>Evvanex.exe</c>.
    /// </summary>
    private static IEnumerable<string?> GetRawNativeRootCandidates(string? preferredFirst)
    {
        if (!string.IsNullOrWhiteSpace(preferredFirst))
        {
            yield return preferredFirst;
        }

        yield return AppContext.BaseDirectory;
        string? exeDir = SafeGetProcessDirectory();
        if (exeDir is not null)
        {
            yield return exeDir;
        }

        // Last, since the current directory depends on how the process was started.
        yield return Directory.GetCurrentDirectory();
    }

    private static string? SafeGetProcessDirectory()
    {
        try
        {
            string? path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            return Path.GetDirectoryName(path);
        }
        catch
        {
            return null;
        }
    }

    private static bool HasNativeDllPair(string root)
    {
        try
        {
            // A root with only one of the two DLLs counts as having neither.
            return File.Exists(Path.Combine(root, "x64", "wireguard.dll"))
                   && File.Exists(Path.Combine(root, "x64", "wintun.dll"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>First root that has both <c>x64\wireguard.dll</c> and <c>x64\wintun.dll</c>; else the first candidate (for error text).</summary>
    private static string ResolveNativeSearchRoot(string? preferredFirst)
    {
        string? first = null;
        foreach (string r in EnumerateNativeRootCandidates(preferredFirst))
        {
            // The first valid candidate is kept for the error message when no root has the pair.
            first ??= r;
            if (HasNativeDllPair(r))
            {
                return r;
            }
        }

        // No candidate at all: fall back to the app base directory so a path is always returned.
        return first ?? Path.GetFullPath(AppContext.BaseDirectory);
    }

    /// <summary>Human-readable list of x64 paths we probed (for the missing-binaries message).</summary>
    private static string FormatNativeDllSearchList()
    {
        // Same order as resolution, without the override.
        var lines = EnumerateNativeRootCandidates(null)
            .Select(r => Path.Combine(r, "x64"))
            .ToArray();
        return lines.Length == 0 ? "(none)" : string.Join("\n  ", lines);
    }

    /// <summary>
    /// Fixed so every bring-up requests the same adapter GUID; the DNS settings address the adapter
    /// by it too.
    /// </summary>
    private readonly Guid _adapterGuid = Guid.Parse("{deadc001-beef-babe-0123-456789abcdef}");
    /// <summary>
    /// WindowsNetworkFingerprint matches this name to keep the adapter out of the uplinks.
    /// </summary>
    public const string DefaultAdapterName = "EvvaNex VPN";

    /// <summary>
    /// Bounds only the logged wait; StartAsync has already returned and does not fail on a missing
    /// handshake.
    /// </summary>
    private const int WgHandshakeTimeoutMs = 10000;

    private readonly string _nativeSearchPath;
    /// <summary>
    /// Only rows the stack accepted are recorded; StopLocked deletes them in reverse order.
    /// </summary>
    private readonly List<MIB_IPFORWARD_ROW2> _addedRoutes = new();
    private readonly List<MIB_UNICASTIPADDRESS_ROW> _addedUnicast = new();
    /// <summary>
    /// Guards the adapter, its config, the WFP session, the DNS policy objects and the prepared
    /// text.
    /// </summary>
    private readonly object _gate = new();

    private Adapter? _adapter;
    private WgCfg? _wgConfig;
    private EvvanexWfpSession? _wfp;
    private WindowsDnsMultihomedMitigation? _dnsMultihomedMitigation;
    private WindowsChromiumSecureDnsPolicy? _chromiumSecureDns;

    /// <summary>The wg-quick text actually written to the configuration file. Surfaced via
    /// <see cref="LastPreparedWgQuick"/>.</summary>
    private string? _lastPreparedWgQuick;

    /// <summary>WFP condition value for the tunnel adapter and the DNS servers last handed to
    /// <see cref="EvvanexWfpSession.TryInstall"/>. Retained so the Allow-LAN toggle can re-arm the policy
    /// live without a full Stop/StartAsync cycle — see <see cref="ReapplyFirewallPolicy"/>. Only meaningful while
    /// <c>_wfp</c> is non-null.</summary>
    private ulong _wfpTunnelLuidValue;
    private System.Net.IPAddress[]? _wfpDnsServers;

    /// <summary>Allow LAN: permit private/link-local destinations to bypass the WFP kill-switch and egress on the physical interface.</summary>
    public bool AllowLan { get; set; } = true;

    public bool IsUp
    {
        get { lock (_gate) return _adapter is not null; }
    }

    /// <summary>True once any peer has completed a handshake or received bytes.</summary>
    public bool HasPeerTrafficProof()
    {
        lock (_gate)
        {
            if (_adapter is null)
            {
                return false;
            }

            try
            {
                foreach (WgPeer peer in _adapter.GetConfiguration().Peers ?? Array.Empty<WgPeer>())
                {
                    // A handshake time before 2000 is taken as never; received bytes count as
                    // proof as well.
                    if (peer.LastHandshake.Year >= 2000 || peer.RxBytes > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // diagnostics-only
            }

            return false;
        }
    }

    /// <summary>Sums the in-kernel tx/rx counters over all peers of the current adapter.</summary>
    public bool TryGetPeerTraffic(out ulong txBytes, out ulong rxBytes)
    {
        txBytes = 0;
        rxBytes = 0;
        lock (_gate)
        {
            if (_adapter is null)
            {
                return false;
            }

            try
            {
                WgPeer[] peers = _adapter.GetConfiguration().Peers ?? Array.Empty<WgPeer>();
                foreach (WgPeer peer in peers)
                {
                    txBytes += peer.TxBytes;
                    rxBytes += peer.RxBytes;
                }

                // No peers means false, so zero totals from an empty config are not reported as
                // real counters.
                return peers.Length != 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Polls the peer's <c>LastHandshake</c> until it's set (<c>Year &gt;= 2000</c>) or the handshake timeout
    /// elapses; logs the outcome.
    /// </summary>
    private async Task WaitForInitialHandshakeAsync(CancellationToken cancellationToken)
    {
        var startedUtc = DateTime.UtcNow;
        DateTime deadlineUtc = startedUtc.AddMilliseconds(WgHandshakeTimeoutMs);
        // -1 in the timeout message means no peer was read.
        long lastTx = -1, lastRx = -1;
        while (DateTime.UtcNow < deadlineUtc)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Taken per poll and released during the delay, so Stop is never held up for long.
            lock (_gate)
            {
                if (_adapter is null)
                {
                    return;
                }

                try
                {
                    WgCfg cfg = _adapter.GetConfiguration();
                    foreach (WgPeer peer in cfg.Peers ?? Array.Empty<WgPeer>())
                    {
                        if (peer.LastHandshake.Year >= 2000)
                        {
                            double ms = (DateTime.UtcNow - startedUtc).TotalMilliseconds;
                            WgDiag($"[WG] Handshake OK after ~{ms:F0}ms (last {peer.LastHandshake:O}, Tx={peer.TxBytes}, Rx={peer.RxBytes}).");
                            return;
                        }

                        // With several peers, the last one's counters are the ones logged.
                        lastTx = (long)peer.TxBytes;
                        lastRx = (long)peer.RxBytes;
                    }
                }
                catch (Exception ex)
                {
                    WgDiag("[WG] GetConfiguration while waiting for handshake: " + ex.Message);
                }
            }

            // Polls every 50 ms until the 10 s deadline.
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }

        WgDiag(
            $"[WG] HANDSHAKE NOT ESTABLISHED within {WgHandshakeTimeoutMs / 1000}s (Tx={lastTx}, Rx={lastRx}). " +
            "The VPN tunnel is NOT carrying traffic until this clears. " +
            "Likely causes: UDP to the VPN endpoint blocked (ISP, router, Windows Firewall), incorrect peer/keys, " +
            "or mismatched amd64 wireguard.dll / wintun.dll. Tx>0 with Rx=0 ⇒ outbound leaves but server never replies (unreachable or filtered). " +
            "Tx=0 ⇒ WireGuard daemon never tried — check WireGuardNT driver install.");
    }

    public async Task StartAsync(string wgQuickText, CancellationToken cancellationToken = default)
    {
        var totalSw = Stopwatch.StartNew();
        // Tears down any previous tunnel, its kill switch and DNS policies first, so two adapters
        // or sessions never stack.
        Stop();
        // File.WriteAllText does not create folders; RunDirectory must exist first.
        EvvanexDataPaths.EnsureRootExists();

        // Name resolution and native bring-up block, so they run off the caller's thread.
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            string wgQuickPrepared = WgQuickWindowsTransforms.PrepareForWindowsNt(wgQuickText);
            // Resolved before any adapter exists; the guard's scope ends before native bring-up
            // starts.
            using (PreTunnelDnsGuard.Enter(WgDiag))
            {
                wgQuickPrepared = WgQuickResolveEndpointHostnames.ResolveAllHostnames(wgQuickPrepared, cancellationToken);
            }

            WgDiag($"[WG] Prepare/resolve: {totalSw.ElapsedMilliseconds}ms");

            cancellationToken.ThrowIfCancellationRequested();

            string filePath = ConfFilePath;
            var sw = Stopwatch.StartNew();
            try
            {
                // The file holds the private key; the finally deletes it whether bring-up succeeds
                // or not.
                File.WriteAllText(filePath, wgQuickPrepared, Encoding.UTF8);

                // The text is published and the tunnel committed under one lock, so readers never
                // see text for a bring-up that failed.
                lock (_gate)
                {
                    _lastPreparedWgQuick = wgQuickPrepared;
                    try
                    {
                        // The original text is passed for its [Interface] Address, read before the
                        // Windows transforms.
                        StartFromConfFile(filePath, wgQuickText, cancellationToken);
                    }
                    catch
                    {
                        // Cleared so a failed bring-up reports no endpoint.
                        _lastPreparedWgQuick = null;
                        throw;
                    }
                }
            }
            finally
            {
                TryDeleteConfFile(filePath);
            }

            WgDiag($"[WG] Native bring-up: {sw.ElapsedMilliseconds}ms (total {totalSw.ElapsedMilliseconds}ms)");
        }, cancellationToken).ConfigureAwait(false);

        // Post-connect DNS policy and the handshake wait run detached from the returned task.
        _ = Task.Run(() => RunPostConnectBackgroundWorkAsync(CancellationToken.None), CancellationToken.None);
    }

    /// <summary>
    /// Strictly post-connect: Windows SMHNR policy + resolver cache flush when the tunnel pins DNS,
    /// then the handshake wait, then the Chromium Secure-DNS policy. Runs unawaited after
    /// <see cref="StartAsync"/> has committed the tunnel.
    /// </summary>
    private async Task RunPostConnectBackgroundWorkAsync(CancellationToken cancellationToken)
    {
        try
        {
            bool pinnedDns;
            lock (_gate)
            {
                // DNS policies are only needed when the tunnel pins resolvers.
                pinnedDns = _adapter is not null && _wgConfig?.DnsAddresses is { Length: > 0 };
            }

            if (pinnedDns)
            {
                var mitigation = new WindowsDnsMultihomedMitigation();
                // Registry writes run outside _gate; the lock is taken only to hand ownership
                // over.
                try { mitigation.Apply(WgDiag); }
                catch (Exception ex) { WgDiag("[DNS] SMHNR policy: " + ex.Message); }

                lock (_gate)
                {
                    if (_adapter is null)
                    {
                        // Stop() happened while Apply() ran — revert so no machine-global SMHNR override
                        // is left behind with no owner to remove it.
                        mitigation.Revert(WgDiag);
                    }
                    else
                    {
                        _dnsMultihomedMitigation = mitigation;
                    }
                }

                // Flushed after the policy change so answers cached from the uplink are not
                // reused.
                FlushWindowsDnsCache();
            }

            // Returns on handshake, timeout or stop; the Chromium policy is applied in every case
            // and reverted at once if stopped.
            await WaitForInitialHandshakeAsync(cancellationToken).ConfigureAwait(false);

            var chromium = new WindowsChromiumSecureDnsPolicy();
            try { chromium.Apply(WgDiag); }
            catch (Exception ex) { WgDiag("[DNS] Chromium Secure DNS policy: " + ex.Message); }

            lock (_gate)
            {
                if (_adapter is null)
                {
                    // Stop() happened while Apply() ran — revert, same reasoning as the SMHNR mitigation above.
                    chromium.Revert(WgDiag);
                }
                else
                {
                    _chromiumSecureDns = chromium;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Benign: the handshake wait was cancelled.
        }
        catch (Exception ex)
        {
            WgDiag("[WG] Post-connect bookkeeping failed: " + ex.Message);
        }
    }

    private void WgDiag(string message)
    {
        try { WireGuardLog?.Invoke(message); } catch { /* diagnostics-only */ }
    }

    /// <summary>
    /// WireGuardNT <i>error</i> channel. <c>OpenAdapter</c> fails with ERROR_NOT_FOUND (1168) or
    /// ERROR_FILE_NOT_FOUND (2) on first bring-up because no adapter with that name exists yet —
    /// WireGuardNT then creates it, so that case is logged as normal. Other errors surface verbatim.
    /// </summary>
    private void OnAdapterErrorMessage(object? sender, WireGuardNT_PInvoke.WireGuard.WireGuardErrorEventArg arg)
    {
        string msg = arg.Message ?? "";
        int win32 = arg.Win32ErrorNum;

        // Only this message with these two codes is normal on first bring-up; anything else is
        // logged as an error.
        if (msg.Contains("OpenAdapter Fail", StringComparison.OrdinalIgnoreCase)
            && (win32 == (int)Win32Error.ERROR_NOT_FOUND || win32 == (int)Win32Error.ERROR_FILE_NOT_FOUND))
        {
            WgDiag($"[WG] OpenAdapter: no existing adapter (Win32 {win32}); creating Wintun adapter (normal).");
            return;
        }

        WgDiag($"[WG-ERR] {msg}{win32}");
    }

    private static void PrependNativePath(string baseDir)
    {
        string x64 = Path.Combine(baseDir, "x64");
        string x86 = Path.Combine(baseDir, "x86");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // x64 goes before x86, both ahead of the old PATH; missing folders are left out. Example:
        // C:\App with only x64 gives "C:\App\x64;" followed by the old PATH.
        Environment.SetEnvironmentVariable(
            "PATH",
            string.Join(Path.PathSeparator, new[] { x64, x86 }.Where(Directory.Exists).Append(path)));
    }

    private static string ConfFilePath
    {
        get
        {
            return Path.Combine(EvvanexDataPaths.RunDirectory, "evvanex.conf");
        }
    }

    private static void TryDeleteConfFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort; the next connect overwrites the file.
        }
    }

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern int DnsFlushResolverCache();

    /// <summary>
    /// Flush the Windows DNS client's resolver cache so subsequent queries use the freshly configured
    /// adapter DNS instead of records cached before the tunnel came up. Non-fatal by design.
    /// </summary>
    private static void FlushWindowsDnsCache()
    {
        // The return value is ignored; a failed flush only leaves older cache entries in place.
        try { DnsFlushResolverCache(); }
        catch { /* non-fatal */ }
    }

    private void StartFromConfFile(string confPath, string originalWgQuickForInterfaceAddress,
        CancellationToken cancellationToken)
    {
        // Checked again here because ResolveNativeSearchRoot may have returned a root without the
        // pair, kept only for the error text.
        string wgDllPath = Path.Combine(_nativeSearchPath, "x64", "wireguard.dll");
        string wintunDllPath = Path.Combine(_nativeSearchPath, "x64", "wintun.dll");

        if (!File.Exists(wgDllPath) || !File.Exists(wintunDllPath))
        {
            throw new InvalidOperationException(
                "Missing native WireGuard binaries. Both files are required under an x64 folder next to the app.\n" +
                $"  Expected (first match wins): {wgDllPath}\n  and: {wintunDllPath}\n" +
                "Searched these x64 locations:\n  " + FormatNativeDllSearchList() + "\n" +
                "Use 64-bit (amd64) builds from " +
                "https://download.wireguard.com/wireguard-nt/ and https://www.wintun.net/ " +
                "(see win64/packaging/NATIVE_BINARIES.txt). Rebuild after placing DLLs in win64/native/x64.");
        }

        // Validate PE machine types before the CLR's LoadLibrary gives a confusing
        // BadImageFormatException / TypeInitializationException.
        NativePeMachine.AssertIsAmd64OrThrow(wgDllPath);
        NativePeMachine.AssertIsAmd64OrThrow(wintunDllPath);

        // Extract DNS from the prepared wg-quick lines and strip it, since ParseConfFile rejects DNS=.
        var allLines = File.ReadAllLines(confPath).ToList();
        // Removes the DNS lines from allLines itself, so the array built next has none.
        var dnsFromAllLines = WgQuickDnsLineExtractor.ExtractDnsAndStripFromLines(allLines);
        string[] wireGuardLines = allLines.ToArray();

        cancellationToken.ThrowIfCancellationRequested();

        Adapter adapter;
        try
        {
            adapter = new Adapter(DefaultAdapterName, "Wintun");
        }
        catch (BadImageFormatException ex)
        {
            throw WrapNativeLoadFailure(ex);
        }
        catch (TypeInitializationException ex) when (ex.InnerException is BadImageFormatException bad)
        {
            throw WrapNativeLoadFailure(bad);
        }

        // Stored before Init and parsing, so any later failure leaves the adapter where a later
        // Stop finds and disposes it.
        _adapter = adapter;

        adapter.EventErrorMessage += OnAdapterErrorMessage;
        adapter.EventInfoMessage += (_, arg) => WgDiag("[WG] " + arg.Message);

        Guid requestedGuid = _adapterGuid;
        // luid identifies the adapter for routes, address, interface tuning and the WFP session.
        adapter.Init(ref requestedGuid, out NET_LUID luid);

        cancellationToken.ThrowIfCancellationRequested();

        WgCfg wgConfig;
        try
        {
            if (!adapter.ParseConfFile(wireGuardLines, out wgConfig))
            {
                throw new InvalidOperationException("Invalid WireGuard configuration (parse reported errors).");
            }
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // The parser resolves the Endpoint itself; a hostname that does not resolve surfaces here.
            throw new IOException(
                "WireGuard configuration references a hostname that could not be resolved (DNS). " +
                "Check internet, DNS, and firewall. If you use a custom DNS on this PC, try a public resolver temporarily. " +
                "Detail: " + ex.Message,
                ex);
        }

        _wgConfig = wgConfig;

        // Apply the DNS harvested from the prepared text.
        if (dnsFromAllLines is { Length: > 0 })
        {
            // The parser never saw DNS lines, so the harvested list is the only configured source.
            wgConfig.DnsAddresses = dnsFromAllLines;
        }

        if (!WgQuickInterfaceHostParser.TryGetPrimaryAddressHostAndPrefix(
                originalWgQuickForInterfaceAddress, out var interfaceHost, out byte interfacePrefix)
            || interfaceHost is null)
        {
            interfaceHost = wgConfig.InterfaceNetwork.Network;
            interfacePrefix = wgConfig.InterfaceNetwork.Cidr;
            WgDiag("[WG] Could not read [Interface] Address from lease; using WireGuard parser values.");
        }
        else
        {
            WgDiag($"[WG] Tunnel IPv4/IPv6 address from lease: {interfaceHost}/{interfacePrefix}");
        }

        if (wgConfig.DnsAddresses is not { Length: > 0 })
        {
            // Only when neither the config nor the harvested lines name a resolver.
            var inferredDns = WgQuickGuessInternalDns.FromTunnelIpv4Host(interfaceHost, interfacePrefix);
            if (inferredDns is not null)
            {
                wgConfig.DnsAddresses = new[] { inferredDns };
                WgDiag(
                    $"[WG] No Interface DNS in config; using inferred resolver {inferredDns} from tunnel address {interfaceHost}/{interfacePrefix}.");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        var routesSw = Stopwatch.StartNew();
        // Route failures are only logged, but AddInterfaceAddress throws, ending bring-up.
        AddRoutesForPeers(luid, wgConfig);
        AddInterfaceAddress(luid, interfaceHost, interfacePrefix);
        TuneInterface(luid, wgConfig, interfaceHost);
        WgDiag($"[WG] Routes/addr/tune: {routesSw.ElapsedMilliseconds}ms");

        cancellationToken.ThrowIfCancellationRequested();

        // Kill-switch: install a WFP session bound to this tunnel's LUID, then release any session
        // parked during a handover. A failed install keeps the parked one.
        var wfpSw = Stopwatch.StartNew();
        _wfp?.Dispose();
        // Kept so ReapplyFirewallPolicy can rebuild the session without a new bring-up.
        _wfpTunnelLuidValue = luid.Value;
        _wfpDnsServers = wgConfig.DnsAddresses is { Length: > 0 } ? wgConfig.DnsAddresses : null;
        // A null result does not stop bring-up; a parked session then stays in force.
        _wfp = EvvanexWfpSession.TryInstall(_wfpTunnelLuidValue, _wfpDnsServers, AllowLan, WgDiag);
        if (_wfp is not null) KillSwitchHandover.DisposeParked();
        WgDiag($"[WG] WFP install: {wfpSw.ElapsedMilliseconds}ms");

        var dnsSw = Stopwatch.StartNew();

        if (wgConfig.DnsAddresses is { Length: > 0 })
        {
            // true turns DNS registration off on the tunnel adapter.
            WindowsInterfaceDnsSettings.Apply(
                _adapterGuid, wgConfig.DnsAddresses, null, WgDiag, true);
        }

        WgDiag($"[WG] SetInterfaceDnsSettings: {dnsSw.ElapsedMilliseconds}ms");

        var stateSw = Stopwatch.StartNew();

        // The adapter goes up only after routes, address, kill switch and DNS are in place, so
        // traffic starts with the whole policy in force.
        adapter.SetConfiguration(wgConfig);
        if (!adapter.SetStateUp())
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WireGuard SetStateUp failed.");
        }

        WgDiag($"[WG] SetConfiguration+SetStateUp: {stateSw.ElapsedMilliseconds}ms");
    }

    private void AddRoutesForPeers(NET_LUID luid, WgCfg wgConfig)
    {
        var allowedIps = new List<Ipv4Cidr>();
        foreach (var peerCfg in wgConfig.LoctlWireGuardConfig.WgPeerConfigs)
        {
            var allowedIp = peerCfg.allowdIp;
            if (allowedIp.AddressFamily == WgAddressFamily.AF_INET)
            {
                var addrBytes = allowedIp.V4.Addr.GetAddressBytes();
                var addr = (uint)addrBytes[0] << 24 | (uint)addrBytes[1] << 16 | (uint)addrBytes[2] << 8 | addrBytes[3];
                allowedIps.Add(new Ipv4Cidr(addr, allowedIp.Cidr));
                continue;
            }

            if (allowedIp.AddressFamily == WgAddressFamily.AF_INET6)
            {
                WgDiag("[WG] Skipping IPv6 AllowedIPs route (IPv4-only build; WFP drops all off-box IPv6).");
                continue;
            }
        }

        // Keep this host's LAN off the tunnel; IPv4 DNS servers are pinned into the tunnel routes.
        var dnsAddressesForRouting = wgConfig.DnsAddresses is { Length: > 0 }
            ? wgConfig.DnsAddresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            : (IEnumerable<System.Net.IPAddress>)Array.Empty<System.Net.IPAddress>();

        IReadOnlyList<Ipv4Cidr> routesToAdd = Ipv4LanBypassRoutes.BuildTunnelRoutes(allowedIps, dnsAddressesForRouting);

        // Only mention the LAN-bypass behaviour when it actually changed something.
        if (!routesToAdd.SequenceEqual(allowedIps))
        {
            WgDiag(
                $"[WG] LAN bypass: default route expanded to {routesToAdd.Count} tunnel prefix(es) incl. DNS /32 pin(s); " +
                "10/8, 172.16/12, 192.168/16, 169.254/16, 224/4 and broadcast stay on the physical interface.");
        }

        // A failed route is logged and skipped; the others are still added.
        foreach (var route in routesToAdd)
        {
            Win32Error routeResult = AddIpv4Route(luid, route);
            if (routeResult.Failed)
            {
                WgDiag($"CreateIpForwardEntry2 {route} failed: {routeResult}");
            }
        }
    }

    private Win32Error AddIpv4Route(NET_LUID luid, Ipv4Cidr route)
    {
        InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 forwardRow);
        forwardRow.InterfaceLuid = luid;
        // The effective metric adds the interface metric, which TuneInterface sets to 0.
        forwardRow.Metric = 1;
        forwardRow.DestinationPrefix.Prefix.Ipv4.sin_addr = new Ws2_32.IN_ADDR(route.NetworkBytes());
        forwardRow.DestinationPrefix.Prefix.si_family = Ws2_32.ADDRESS_FAMILY.AF_INET;
        forwardRow.DestinationPrefix.PrefixLength = route.PrefixLength;
        forwardRow.Protocol = MIB_IPFORWARD_PROTO.MIB_IPPROTO_LOCAL;
        forwardRow.NextHop.Ipv4.sin_addr = Ws2_32.IN_ADDR.INADDR_ANY;
        forwardRow.NextHop.si_family = Ws2_32.ADDRESS_FAMILY.AF_INET;

        var result = CreateIpForwardEntry2(ref forwardRow);
        if (result.Succeeded)
        {
            // Recorded on success only, so Stop never deletes a route this instance did not add.
            _addedRoutes.Add(forwardRow);
        }

        return result;
    }

    private void AddInterfaceAddress(NET_LUID luid, System.Net.IPAddress host, byte onLinkPrefixLength)
    {
        InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW unicastRow);
        unicastRow.InterfaceLuid = luid;

        if (host.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            unicastRow.Address.Ipv4.sin_addr = new Ws2_32.IN_ADDR(host.GetAddressBytes());
            unicastRow.Address.Ipv4.sin_family = Ws2_32.ADDRESS_FAMILY.AF_INET;
            unicastRow.OnLinkPrefixLength = onLinkPrefixLength;
        }
        else
        {
            byte[] v6 = host.GetAddressBytes();
            unicastRow.Address.Ipv6.sin6_addr = new Ws2_32.IN6_ADDR(v6);
            unicastRow.Address.Ipv6.sin6_family = Ws2_32.ADDRESS_FAMILY.AF_INET6;
            unicastRow.OnLinkPrefixLength = onLinkPrefixLength;
        }

        // Preferred at once, without waiting on duplicate address detection; DadTransmits is also
        // set to 0 later.
        unicastRow.DadState = NL_DAD_STATE.IpDadStatePreferred;
        var r = CreateUnicastIpAddressEntry(ref unicastRow);
        if (r.Failed)
        {
            throw new Win32Exception("CreateUnicastIpAddressEntry failed: " + r.ToString());
        }

        _addedUnicast.Add(unicastRow);
    }

    private void TuneInterface(NET_LUID luid, WgCfg wgConfig, System.Net.IPAddress interfaceHost)
    {
        ushort mtu = wgConfig.InterfaceMtu;
        if (mtu == 0)
        {
            // 1420 when the config gives no MTU.
            mtu = 1420;
        }

        void Tune(Ws2_32.ADDRESS_FAMILY family)
        {
            InitializeIpInterfaceEntry(out MIB_IPINTERFACE_ROW ipif);
            ipif.InterfaceLuid = luid;
            ipif.Family = family;

            // Read first so the fields not set below keep the stack's values when written back.
            var getRes = GetIpInterfaceEntry(ref ipif);
            if (getRes.Failed)
            {
                WgDiag($"GetIpInterfaceEntry({family}) failed: {getRes}");
                return;
            }

            ipif.ForwardingEnabled = false;
            ipif.RouterDiscoveryBehavior = NL_ROUTER_DISCOVERY_BEHAVIOR.RouterDiscoveryDisabled;
            ipif.DadTransmits = 0;
            ipif.ManagedAddressConfigurationSupported = false;
            ipif.OtherStatefulConfigurationSupported = false;
            // Fixed metric 0 keeps this interface ahead of uplinks with a higher interface metric.
            ipif.UseAutomaticMetric = false;
            ipif.Metric = 0;
            ipif.NlMtu = mtu;
            ipif.SitePrefixLength = 0;

            var setRes = SetIpInterfaceEntry(ref ipif);
            if (setRes.Failed)
            {
                WgDiag($"SetIpInterfaceEntry({family}): {setRes}");
                return;
            }

            WgDiag($"Tuned Wintun ({family}): Forwarding=off Metric=0 MTU={mtu} RouterDisc=off DAD=0");
        }

        // The family of the interface address is always tuned; the other only when a peer has
        // AllowedIPs in it.
        if (interfaceHost.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            Tune(Ws2_32.ADDRESS_FAMILY.AF_INET);
            if (HasPeerRouteFamily(wgConfig, Ws2_32.ADDRESS_FAMILY.AF_INET6))
            {
                Tune(Ws2_32.ADDRESS_FAMILY.AF_INET6);
            }
        }
        else
        {
            Tune(Ws2_32.ADDRESS_FAMILY.AF_INET6);
            if (HasPeerRouteFamily(wgConfig, Ws2_32.ADDRESS_FAMILY.AF_INET))
            {
                Tune(Ws2_32.ADDRESS_FAMILY.AF_INET);
            }
        }
    }

    private static bool HasPeerRouteFamily(WgCfg wgConfig, Ws2_32.ADDRESS_FAMILY family)
    {
        foreach (var peerCfg in wgConfig.LoctlWireGuardConfig.WgPeerConfigs)
        {
            // Compared as ints because the two enums come from different bindings.
            if ((int)peerCfg.allowdIp.AddressFamily == (int)family)
            {
                return true;
            }
        }

        return false;
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    /// <summary>
    /// Tear down routes/adapter for a new session, but park EvvaNex's WFP kill-switch session instead of
    /// disposing it. The replacement session installs first and then calls
    /// <see cref="KillSwitchHandover.DisposeParked"/>, so the kill-switch is never lowered during a handover.
    /// </summary>
    public void StopKeepingKillSwitch()
    {
        lock (_gate)
        {
            StopLocked(keepKillSwitch: true);
        }
    }

    private void StopLocked(bool keepKillSwitch = false)
    {
        // Revert never throws, so the rest of teardown always runs.
        _chromiumSecureDns?.Revert(WgDiag);
        _chromiumSecureDns = null;

        _dnsMultihomedMitigation?.Revert(WgDiag);
        _dnsMultihomedMitigation = null;

        _lastPreparedWgQuick = null;

        // The on-disk staging file must not outlive this session.
        TryDeleteConfFile(ConfFilePath);

        // During a handover the kill-switch session is parked instead of disposed; the replacement
        // StartFromConfFile installs first and only then calls KillSwitchHandover.DisposeParked().
        if (keepKillSwitch && _wfp is not null)
        {
            KillSwitchHandover.Park(_wfp);
        }
        else
        {
            _wfp?.Dispose();
        }

        _wfp = null;
        // Cleared so ReapplyFirewallPolicy does nothing until the next bring-up.
        _wfpTunnelLuidValue = 0;
        _wfpDnsServers = null;

        // No adapter: the policy, staging file and WFP cleanup above have run even so.
        if (_adapter is null)
        {
            return;
        }

        try
        {
            _adapter.SetStateDown();
        }
        catch
        {
            // Errors already reported via native log callback instance.
        }

        // Deleted in reverse order of creation.
        foreach (var route in _addedRoutes.AsEnumerable().Reverse())
        {
            var row = route;
            // The result is ignored; a row the stack already dropped does not stop the rest of
            // teardown.
            DeleteIpForwardEntry2(ref row);
        }

        _addedRoutes.Clear();

        foreach (var unicast in _addedUnicast.AsEnumerable().Reverse())
        {
            var row = unicast;
            DeleteUnicastIpAddressEntry(ref row);
        }

        _addedUnicast.Clear();

        try
        {
            _adapter.Dispose();
        }
        catch (BadImageFormatException)
        {
            // The 32-bit PE is already rejected during connect with a clear message;
            // Stop can still run after a failed connect.
        }
        catch (DllNotFoundException)
        {
        }

        _adapter = null;
        _wgConfig = null;
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Allow-LAN toggle: record the new value for the next connect and, while a tunnel is committed,
    /// replace the WFP policy without tearing the adapter down. The replacement session is built first;
    /// the old one is disposed only on success, so the kill-switch never disappears on a failed install.
    /// </summary>
    public void ReapplyFirewallPolicy(bool allowLan)
    {
        lock (_gate)
        {
            // Stored before the check, so a stopped tunnel still takes the value on its next
            // connect.
            AllowLan = allowLan;

            if (_adapter is null || _wfp is null)
            {
                // Nothing committed yet or already stopped — the next connect picks up the new value.
                return;
            }

            // Built while the old session still enforces, so the two overlap briefly and there is
            // no gap.
            var replacement = EvvanexWfpSession.TryInstall(
                _wfpTunnelLuidValue, _wfpDnsServers, allowLan, WgDiag);
            if (replacement is null)
            {
                WgDiag("[WFP] Allow-LAN re-apply failed; keeping existing policy.");
                return; // keep the committed session — kill-switch must not disappear on a failed install
            }

            _wfp.Dispose();
            _wfp = replacement;
            WgDiag($"[WFP] Policy re-applied live (AllowLan={allowLan}).");
        }
    }

    private static InvalidOperationException WrapNativeLoadFailure(Exception ex)
    {
        return new InvalidOperationException(
            "Native WireGuard DLL failed to load (wrong CPU architecture or corrupted file). " +
            "This app is x64-only — use amd64 wireguard.dll from " +
            "https://download.wireguard.com/wireguard-nt/ and amd64 wintun.dll from https://www.wintun.net/ in the " +
            "x64 folder. Detail: " + ex.Message,
            ex);
    }
}
