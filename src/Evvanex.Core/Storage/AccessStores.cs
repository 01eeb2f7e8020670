/*
 * Holds stored VPN state: a cached region list record, an ordinal comparison of region list
 * contents, a store that clears the last tunnel snapshot through an injected preferences store,
 * and the mutable preferences snapshot with its defaults. Clearing loads the whole preferences
 * snapshot, checks it for a tunnel snapshot and saves it back only when one was present, so an
 * already clear snapshot is not rewritten.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evvanex.Core.Storage
{
    /// <summary>
    /// RegionListEquality.Same takes the region list and nearest region, not the record, so
    /// SavedAtEpochMs never takes part in a content comparison.
    /// </summary>
    public sealed record CachedRegionList(
        IReadOnlyList<string> Regions,
        string? NearestRegion,
        long SavedAtEpochMs);

    /// <summary>Pure equality of cached list content. Regions are compared
    /// in order; NearestRegion is normalized.</summary>
    public static class RegionListEquality
    {
        public static bool Same(
            IReadOnlyList<string>? a, string? nearestA,
            IReadOnlyList<string>? b, string? nearestB)
        {
            // The nearest regions are compared first, after trimming; null, "" and "  " all count
            // as equal, " us " equals "us", but "US" differs from "us" because the comparison is
            // ordinal.
            if (!string.Equals(Normalize(nearestA), Normalize(nearestB), StringComparison.Ordinal))
            {
                return false;
            }
            // A null list equals only another null list; an empty list is not the same as null.
            if (a is null || b is null)
            {
                return a is null && b is null;
            }
            // Checking counts first keeps b[i] in range inside the loop.
            if (a.Count != b.Count)
            {
                return false;
            }
            for (var i = 0; i < a.Count; i++)
            {
                // Order and case both matter: ["a","b"] against ["b","a"] gives false.
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Trims the value and maps null, empty or whitespace-only input to null, so every kind of
        /// blank compares equal.
        /// </summary>
        private static string? Normalize(string? s)
        {
            var t = s?.Trim();
            return string.IsNullOrEmpty(t) ? null : t;
        }
    }

    public sealed class PreferencesTunnelSnapshotStore : ITunnelSnapshotStore
    {
        private readonly IVpnPreferencesStore _prefs;

        public PreferencesTunnelSnapshotStore(IVpnPreferencesStore prefs)
        {
            _prefs = prefs;
        }

        /// <summary>
        /// The token is passed to both load and save; returns without saving when no tunnel
        /// snapshot exists.
        /// </summary>
        public async Task ClearTunnelSnapshotAsync(CancellationToken cancellationToken = default)
        {
            var snap = await _prefs.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (!VpnPreferencesStore.HasTunnelSnapshot(snap))
            {
                return;
            }
            // Clears the fields on the loaded object in place, and the whole snapshot is saved, so
            // the other preferences are written back as they were loaded.
            VpnPreferencesStore.ClearLastTunnelSnapshot(snap);
            await _prefs.SaveAsync(snap, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Defaults turn kill switch, LAN access, dark mode, distance sort and split-tunnel bypass mode
    /// on, with language "en" and protocol "auto"; strings default to empty rather than null,
    /// except PauseKind.
    /// </summary>
    public sealed class VpnPreferencesSnapshot
    {
        public bool KillSwitch { get; set; } = true;
        public bool AllowLan { get; set; } = true;
        public bool DarkMode { get; set; } = true;
        public string AppLanguage { get; set; } = "en";
        public bool AutoConnect { get; set; }
        public bool NeverAskBatteryOptimizationPrompt { get; set; }
        public string LastWgConfig { get; set; } = "";
        public string LastRegion { get; set; } = "";
        public bool SaveIpEnabled { get; set; }
        public string SaveIpRegion { get; set; } = "";
        public string SaveIpNodeKey { get; set; } = "";
        public bool PortForwardingEnabled { get; set; }
        /// <summary>
        /// Region keys here ignore case, so "EU" and "eu" share one entry; AutoLadderVerdicts and
        /// WgMtuOverrideByPath use ordinal, case-sensitive keys.
        /// </summary>
        public Dictionary<string, string> SaveIpNodeByRegion { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string LastLeaseNodeRegion { get; set; } = "";
        public string LastLeaseNodeKey { get; set; } = "";
        public string LastVpnEndpointResolvedIp { get; set; } = "";
        public string LastVpnEndpointHost { get; set; } = "";
        public bool KillSwitchSystemHintShown { get; set; }
        public string VpnProtocol { get; set; } = "auto";
        public string LastLeaseProtocol { get; set; } = "";
        public string LastStealthConfig { get; set; } = "";
        public string AutoLadderBucketSalt { get; set; } = "";
        public Dictionary<string, string> AutoLadderVerdicts { get; set; } = new(StringComparer.Ordinal);
        public List<string> FavoriteRegionLabels { get; set; } = new();
        public bool RegionListSortByDistance { get; set; } = true;
        public string? PauseKind { get; set; }
        public long PauseUntilEpochMs { get; set; }
        public string InstalledVersion { get; set; } = "";
        public string InstalledReleasedAt { get; set; } = "";
        public string LastDismissedUpdateVersion { get; set; } = "";
        public int NotificationPromptAppVersion { get; set; }
        public long ResumeConnectionAfterUpdateEpochMs { get; set; }

        public Dictionary<string, int> WgMtuOverrideByPath { get; set; } = new(StringComparer.Ordinal);

        public bool SplitTunnelEnabled { get; set; }
        public bool SplitTunnelBypassMode { get; set; } = true;
        public List<string> SplitTunnelAppPaths { get; set; } = new();
        public List<string> SplitTunnelBypassAppPaths { get; set; } = new();
        public List<string> SplitTunnelIncludeAppPaths { get; set; } = new();
    }
}
