using System;
using System.Collections.Generic;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Hands the armed kill-switch WFP filter set from a disconnecting OpenVPN
    /// session over to the next WireGuard / IKEv2 / L2TP tunnel.
    ///
    /// Flow:
    ///   1. VpnConnection calls <see cref="BeginHold"/> at the start of Disconnect().
    ///   2. OpenvpnBackend.Dispose parks its WFP session instead of closing it.
    ///   3. The next tunnel calls <see cref="DisposeParked"/> once its transport
    ///      is up — the old filters are removed there and the next backend
    ///      installs its own set.
    /// </summary>
    public static class KillSwitchHandover
    {
        /// <summary>
        /// Gate guards only _parked. The two flags are volatile and read without it.
        /// </summary>
        private static readonly object Gate = new();
        private static EvvanexWfpSession? _parked;
        private static volatile bool _holding;
        /// <summary>
        /// Defaults to true, so Park keeps the outgoing filters unless a caller opts out.
        /// </summary>
        private static volatile bool _failClosed = true;

        /// <summary>
        /// When true, a session handed to <see cref="Park"/> stays parked;
        /// when false it is disposed right away.
        /// </summary>
        public static bool FailClosed
        {
            get => _failClosed;
            set => _failClosed = value;
        }

        /// <summary>True while a parked OpenVPN session is waiting for handoff.</summary>
        public static bool HasParked
        {
            get { lock (Gate) return _parked != null; }
        }

        /// <summary>True while <see cref="BeginHold"/> has armed a handover window.</summary>
        public static bool IsHolding => _holding;

        /// <summary>
        /// Paths of executables (typically <c>wireguard.exe</c>) whose outbound ICMP is
        /// permitted through the armed kill switch. Empty by default.
        /// </summary>
        public static IReadOnlyList<string> AlwaysPermittedProcessPaths { get; set; } = Array.Empty<string>();

        /// <summary>Arm the handover window before tearing down the outgoing backend.</summary>
        public static void BeginHold()
        {
            _holding = true;
        }

        /// <summary>Clear the window after the incoming backend has installed enforcement.</summary>
        public static void EndHold()
        {
            _holding = false;
        }

        /// <summary>Called by the outgoing backend's Dispose during a handover hold.</summary>
        internal static void Park(EvvanexWfpSession? session)
        {
            if (session is null) return;

            // Read once so the swap below and the dispose after it follow the same decision.
            bool hold = FailClosed;

            EvvanexWfpSession? replaced;
            lock (Gate)
            {
                replaced = _parked;
                _parked = hold ? session : null;
            }
            // At most one session is parked. A previously parked one is disposed here, outside the
            // lock, so WFP teardown never holds Gate.
            replaced?.Dispose();

            if (!hold)
                session.Dispose();
        }

        /// <summary>
        /// Called by the replacement tunnel once its transport is up.
        /// </summary>
        internal static void DisposeParked()
        {
            EvvanexWfpSession? session;
            lock (Gate)
            {
                session = _parked;
                // Taking and clearing under the lock means concurrent callers dispose any parked
                // session only once.
                _parked = null;
            }
            session?.Dispose();
            // This runs even when nothing was parked.
            RasIkev2Tunnel.ReleaseHandedOverEntry();
        }

        /// <summary>
        /// Disconnect without a replacement transport (Stop, backend failure).
        /// A handover window (<see cref="BeginHold"/>) intentionally keeps the
        /// parked session pending for the next backend.
        /// </summary>
        public static void DropAll()
        {
            // During a hold this is a no-op; ReleaseAll or EndHold must clear the hold first.
            if (_holding) return;
            DisposeParked();
        }

        /// <summary>Stop holding and release the parked enforcement.</summary>
        public static void ReleaseAll()
        {
            _holding = false;
            DisposeParked();
        }
    }
}
