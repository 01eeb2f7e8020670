using System;
using System.Collections.Generic;
using System.Net;
using Evvanex.Windows;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Transient DNS-only permit scoped to uplink IPv4 servers for the lifetime of
    /// <see cref="Enter"/>'s handle. Active only while the kill switch is parked
    /// (mid-handover).
    /// </summary>
    public static class PreTunnelDnsGuard
    {
        /// <summary>
        /// Returns null when no session is parked, when no uplink IPv4 DNS server is found, or when
        /// installing fails, so callers must handle null.
        /// </summary>
        public static IDisposable? Enter(Action<string>? log = null)
        {
            if (!KillSwitchHandover.HasParked)
                return null;

            IReadOnlyList<IPAddress> uplink = WindowsNetworkFingerprint.GetUplinkIpv4DnsServers();
            // With no servers there is nothing to permit, so no overlay is installed.
            if (uplink.Count == 0)
            {
                log?.Invoke("[WFP] Pre-tunnel DNS: parked kill switch active but no uplink DNS servers found.");
                return null;
            }

            var session = EvvanexWfpSession.TryInstall(new WfpInstallSpec
            {
                UplinkDnsPermitsOnly = true,
                TransientUplinkDnsServers = uplink
            }, log);

            if (session is null)
            {
                log?.Invoke("[WFP] Pre-tunnel DNS: could not install transient uplink DNS permits.");
                return null;
            }

            log?.Invoke($"[WFP] Pre-tunnel DNS: transient uplink DNS permit overlay ({uplink.Count} server(s)).");
            return session;
        }
    }
}
