using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Evvanex.Windows;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Pre-handshake path MTU measurement toward the VPN endpoint.
    ///
    /// No VPN packet flows until the tunnel is up, so measure with ICMP echo
    /// requests (DF = on) *before* engine start. If ICMP is filtered outright
    /// the caller keeps the safe 1280 MTU.
    ///
    /// While a kill switch is parked it would swallow the probe, so the probe
    /// runs inside a narrow ICMP-only permit overlay.
    /// </summary>
    public static class PathMtuProbe
    {
        /// <summary>IPv4 + UDP + WireGuard encapsulation overhead in bytes.</summary>
        public const int WireGuardIpv4Overhead = 60;

        /// <summary>Tunnel MTU used when the path cannot be measured.</summary>
        public const int SafeFallbackWireGuardMtu = 1280;

        /// <summary>
        /// The Ping API sizes only the payload, so payload = total - 28. A 1340-byte probe sends
        /// 1312 payload bytes.
        /// </summary>
        private const int IcmpHeader = 28;      // 20 IP + 8 ICMP
        private const int PerPingTimeoutMs = 800;

        // Last successful measurement per (network fingerprint, VPN endpoint);
        // reused for up to LastMeasuredTtl when a later probe yields nothing.
        private static readonly TimeSpan LastMeasuredTtl = TimeSpan.FromHours(6);
        /// <summary>
        /// Static and shared by every connect, so it is only touched under lock. Entries are
        /// overwritten, never removed; the TTL is checked on read.
        /// </summary>
        private static readonly Dictionary<(string Network, string Endpoint), (int Total, DateTime When)> LastMeasured = new();

        /// <summary>
        /// Largest ICMP-payload size (IPv4 header + ICMP + payload, the Ping API
        /// convention) with a successful DF=on echo round trip toward
        /// <paramref name="target"/>, found by bisection within
        /// [<paramref name="minTotal"/>, <paramref name="maxTotal"/>].
        ///
        /// Probes the endpoint, not some public host: the question is whether our
        /// own ISP's path to *this* VPN server is clean.
        /// </summary>
        public static async Task<int?> ProbeIpv4Async(IPAddress target, int minTotal, int maxTotal, Action<string>? log, CancellationToken cancellationToken)
        {
            if (target.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            // Probe totals are never below 576; a smaller minTotal is raised to it.
            if (minTotal < 576) minTotal = 576;           // RFC 791 minimum IP reassembly
            // With no room between floor and ceiling there is nothing to bisect.
            if (maxTotal <= minTotal) return null;

            using var ping = new Ping();
            var options = new PingOptions(ttl: 64, dontFragment: true);

            // One DF=on echo round trip; null = no answer (timeout or ping failure).
            async Task<bool?> EchoWorksAsync(int total)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The payload is sized so the IP packet on the wire is exactly total bytes with DF
                // set.
                var payload = new byte[total - IcmpHeader];
                try
                {
                    var reply = await ping.SendPingAsync(target, PerPingTimeoutMs, payload, options).ConfigureAwait(false);
                    // Only Success proves a size fits. Any other status counts as a failure, and a
                    // timeout reports no answer.
                    return reply.Status switch
                    {
                        IPStatus.Success => true,
                        IPStatus.PacketTooBig => false,
                        IPStatus.TimedOut => null,
                        _ => false,
                    };
                }
                catch (PingException)
                {
                    return null;  // Socket allocation / permissions failure, not an MTU answer.
                }
            }

            // Fast path: unclamped MTU already passes — genuinely clean path.
            bool? atMax = await EchoWorksAsync(maxTotal).ConfigureAwait(false);
            // A timeout at the ceiling is not proof of a clean path, so it falls through to the
            // floor check.
            if (atMax == true)
            {
                log?.Invoke($"[MTU] Path to {target}: {maxTotal} bytes OK (no reduction needed).");
                return maxTotal;
            }

            // The floor must answer; otherwise ICMP is filtered and bisection
            // would learn nothing.
            bool? atFloor = await EchoWorksAsync(minTotal).ConfigureAwait(false);
            // False and null both end the probe: without a working floor there is no known-good
            // lower bound.
            if (atFloor != true)
            {
                log?.Invoke($"[MTU] Path to {target}: no echo reply at {minTotal} bytes — ICMP filtered, using safe fallback.");
                return null;
            }

            int lo = minTotal;
            int hi = maxTotal;
            // Invariant: lo has answered and hi has not. The loop ends at hi = lo + 1, so
            // 1340..1480 takes about 8 probes.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                bool? result = await EchoWorksAsync(mid).ConfigureAwait(false);
                // A timeout moves hi down like PacketTooBig, so lo only rises on a confirmed echo.
                if (result == true) lo = mid; else hi = mid;
            }
            log?.Invoke($"[MTU] Path to {target}: {lo} bytes (probe found {hi} too big).");
            return lo;
        }

        /// <summary>
        /// Chooses the WireGuard tunnel MTU for this connection, between
        /// <see cref="SafeFallbackWireGuardMtu"/> and <paramref name="preferredMtu"/>,
        /// by measuring the path to <paramref name="serverIp"/> first.
        /// </summary>
        /// <param name="serverIp">
        /// The VPN server's address — the actual endpoint OUR traffic must reach.
        /// </param>
        /// <param name="preferredMtu">WireGuard's preferred tunnel MTU.</param>
        public static async Task<int> ChooseWireGuardMtuAsync(IPAddress serverIp, int preferredMtu, Action<string>? log, CancellationToken cancellationToken)
        {
            // For example, preferred 1420 + 60 gives a 1480-byte path ceiling.
            int realisticMax = preferredMtu + WireGuardIpv4Overhead;

            // 1340 - 60 = 1280, the fallback MTU, so the floor probe tests exactly the fallback
            // size.
            int minTotal = 1340;
            // Reached only when preferredMtu <= 1280; it is returned unchanged with no probe.
            if (realisticMax <= minTotal)
                return preferredMtu;

            // Cached per network and endpoint, so a measurement on one network is never reused on
            // another.
            var cacheKey = (WindowsNetworkFingerprint.Collect(), serverIp.ToString());
            int? path;
            try
            {
                // Must bypass our own kill switch to open ICMP to the server
                // (see class comment) — narrowed to ICMP permits only, so
                // nothing else can leak during a probe.
                using (ParkedKillSwitchIcmpPermit.Enter(serverIp, log))
                {
                    path = await ProbeIpv4Async(serverIp, minTotal, realisticMax, log, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // User cancelled the connect attempt — surface it instead of
                // silently falling back and continuing to handshake.
                throw;
            }
            catch (Exception ex)
            {
                // Fail-safe: never let a probe error abort a connection.
                log?.Invoke($"[MTU] Probe failed ({ex.GetType().Name}); using safe fallback.");
                // Leaves the decision to the cache below, then to the fallback.
                path = null;
            }

            // Remember a fresh measurement; reuse a recent one when the probe gave nothing.
            string source = "probe";
            lock (LastMeasured)
            {
                if (path is int fresh)
                {
                    // Only a fresh probe writes the cache, so a reused value never renews its own
                    // timestamp.
                    LastMeasured[cacheKey] = (fresh, DateTime.UtcNow);
                }
                else if (LastMeasured.TryGetValue(cacheKey, out var cached) &&
                         DateTime.UtcNow - cached.When < LastMeasuredTtl)
                {
                    path = cached.Total;
                    source = $"last measured {(int)(DateTime.UtcNow - cached.When).TotalMinutes} min ago on this network";
                }
            }

            // preferredMtu > 1280 here (see the early return), so Clamp's bounds are ordered. Path
            // 1452 gives 1392; path 1480 with preferred 1420 gives 1420.
            int tunnelMtu = path is int total
                ? Math.Clamp(total - WireGuardIpv4Overhead, SafeFallbackWireGuardMtu, preferredMtu)
                : SafeFallbackWireGuardMtu;

            log?.Invoke($"[MTU] WireGuard endpoint MTU = {tunnelMtu} (preferred {preferredMtu}, " +
                        $"path {path?.ToString() ?? "unknown"}" +
                        (path.HasValue && source != "probe" ? ", " + source : "") + ").");
            return tunnelMtu;
        }
    }
}
