/*
 * Deletes WFP filters left behind by an earlier run, intended to run at startup.
 * SweepOrphanedFilters opens a filtering-engine session through its own FwpmEngineOpen0 import and
 * enumerates all filters. It deletes each one that IsOurs accepts by display name and sublayer
 * GUID, counting successes for the log. Failures are reported through the optional callback and
 * swallowed, and the engine handle is disposed in finally.
 */
using System;
using System.Runtime.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Removes EvvaNex kill-switch WFP filters left behind by a hard crash.
    /// Filters are PERSISTENT; only a graceful dispose removes them. If the
    /// process dies without disposing (hard kill, bugcheck, power loss), the
    /// next launch sweeps by:
    ///   display name == "EvvaNex"  AND  subLayerKey in {Baseline, Dns}
    /// </summary>
    public static class EvvanexWfpStartupSweep
    {
        /// <summary>
        /// Compared ordinally, so case must match exactly.
        /// </summary>
        private const string FilterDisplayName = "EvvaNex";

        /// <summary>
        /// Best-effort, synchronous. Must run while no EvvaNex WFP session is
        /// open in this process (i.e. before the first tunnel is ever started).
        /// Needs admin + BFE running; if either fails, logs and returns —
        /// leaving the orphans in place, which is the safer failure direction.
        /// </summary>
        public static void SweepOrphanedFilters(Action<string> log = null)
        {
            // Declared outside the try so finally can dispose it whichever step fails.
            SafeHFWPENG? engine = null;
            try
            {
                engine = TryOpenEngine(log);
                // TryOpenEngine has already logged its failure when it returns null; nothing
                // further is attempted.
                if (engine == null || engine.IsInvalid)
                    return;

                // The implicit conversion yields the raw handle the Vanara enum and delete calls
                // take, while the safe handle keeps ownership.
                HFWPENG raw = engine;

                // No enumeration template is passed, so filters from every layer and every owner
                // come back and IsOurs must narrow them.
                var enumError = FwpmFilterEnum0(raw, out SafeFwpmArray<FWPM_FILTER0> filters);
                if (enumError.Failed)
                {
                    log?.Invoke($"[WFP] Startup sweep: FwpmFilterEnum0 failed: {enumError}");
                    return;
                }

                // Disposing the array releases the native memory the enumeration returned.
                using (filters)
                {
                    int removed = 0;
                    foreach (FWPM_FILTER0 filter in filters)
                    {
                        if (!IsOurs(filter)) continue;

                        Guid key = filter.filterKey;
                        // A failed delete is logged and the loop continues, so one stuck filter
                        // does not stop the rest from being removed.
                        var deleteError = FwpmFilterDeleteByKey0(raw, in key);
                        if (deleteError.Succeeded)
                            removed++;
                        else
                            log?.Invoke($"[WFP] Startup sweep: FwpmFilterDeleteByKey0({key}) failed: {deleteError}");
                    }

                    // Logs only when something was deleted, so a start with no orphans stays
                    // silent.
                    if (removed > 0)
                        log?.Invoke(
                            $"[WFP] Startup sweep: removed {removed} orphaned filter(s) from a prior session " +
                            "(network was blocked until relaunch).");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[WFP] Startup sweep failed (non-fatal): {ex.Message}");
            }
            finally
            {
                engine?.Dispose();
            }
        }

        private static bool IsOurs(FWPM_FILTER0 filter)
        {
            // Both tests must pass: a filter named "EvvaNex" in any sublayer other than Baseline
            // or Dns returns false and is left alone.
            if (!string.Equals(filter.displayData.name, FilterDisplayName, StringComparison.Ordinal))
                return false;

            Guid sub = filter.subLayerKey;
            return sub == EvvanexWfpSublayerGuids.Baseline || sub == EvvanexWfpSublayerGuids.Dns;
        }

        /// <summary>
        /// Own declaration using a blittable session struct, returning the raw Win32 code that
        /// TryOpenEngine logs in hex.
        /// </summary>
        [DllImport("fwpuclnt.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "FwpmEngineOpen0")]
        private static extern uint NativeFwpmEngineOpen0(
            string serverName,
            uint authnService,
            nint authIdentity,
            ref FWPM_SESSION0_Native session,
            out nint engineHandle);

        private static SafeHFWPENG? TryOpenEngine(Action<string> log)
        {
            const uint RpcCAuthnWinNt = 10;  // RPC_C_AUTHN_WINNT
            uint result;
            nint engineHandle;

            // The native session struct holds raw string pointers, so the strings are copied to
            // unmanaged memory, needed only for the open call, and freed in finally.
            nint namePtr = Marshal.StringToHGlobalUni("EvvaNex VPN startup sweep");
            nint descPtr = Marshal.StringToHGlobalUni("EvvaNex orphan WFP filter cleanup");
            try
            {
                var session = new FWPM_SESSION0_Native
                {
                    sessionKey = Guid.Empty,
                    displayData = new FWPM_DISPLAY_DATA0_Native
                    {
                        name = namePtr,
                        description = descPtr
                    },
                    flags = 0,
                    txnWaitTimeoutInMSec = uint.MaxValue,  // INFINITE
                    processId = 0,
                    sid = IntPtr.Zero,
                    username = IntPtr.Zero,
                    kernelMode = 0
                };

                result = NativeFwpmEngineOpen0(null, RpcCAuthnWinNt, IntPtr.Zero, ref session, out engineHandle);
                // A nonzero result and a zero handle both count as failure.
                if (result != 0 || engineHandle == IntPtr.Zero)
                {
                    log?.Invoke($"[WFP] Startup sweep: FwpmEngineOpen0 failed: Win32 0x{result:X8}");
                    return null;
                }
            }
            finally
            {
                if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
                if (descPtr != IntPtr.Zero) Marshal.FreeHGlobal(descPtr);
            }

            // ownsHandle: true makes disposing the wrapper close the engine session.
            return new SafeHFWPENG(engineHandle, ownsHandle: true);
        }

        /// <summary>
        /// Holds the display strings as pointers so the struct stays blittable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_DISPLAY_DATA0_Native
        {
            public nint name;
            public nint description;
        }

        /// <summary>
        /// Field order and widths must match the native session structure for the by-ref marshal;
        /// kernelMode is the native 4-byte BOOL.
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
    }
}
