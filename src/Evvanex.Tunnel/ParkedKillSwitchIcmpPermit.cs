using System;
using System.Net;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Temporary ICMP-only permit overlay toward a single target while a
    /// kill-switch session is parked for handover, so pre-tunnel MTU probes
    /// can reach the VPN endpoint.
    /// </summary>
    public static class ParkedKillSwitchIcmpPermit
    {
        /// <summary>
        /// Returns null both when no session is parked and when installing fails. Otherwise the
        /// caller owns the returned session and disposes it to end the overlay.
        /// </summary>
        public static IDisposable? Enter(IPAddress target, Action<string>? log = null)
        {
            if (!KillSwitchHandover.HasParked)
                return null;

            var session = EvvanexWfpSession.TryInstall(new WfpInstallSpec
            {
                IcmpProbePermitsOnly = true,
                IcmpProbeTargets = new[] { target }
            }, log);

            if (session is null)
                log?.Invoke($"[WFP] MTU probe: could not open ICMP to {target} through the parked kill switch.");
            return session;
        }
    }
}
