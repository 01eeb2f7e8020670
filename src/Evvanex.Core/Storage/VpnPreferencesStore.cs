using System;

namespace Evvanex.Core.Storage
{
    /// <summary>Rules over <see cref="VpnPreferencesSnapshot"/> shared by every preferences store.</summary>
    public static class VpnPreferencesStore
    {
        /// <summary>The languages the app has copy for; anything else shows English.</summary>
        private static readonly string[] KnownLanguages = { "en", "ru", "fr", "es", "de" };

        /// <summary>True when the last tunnel (config, protocol, endpoint) is still remembered.</summary>
        public static bool HasTunnelSnapshot(VpnPreferencesSnapshot snapshot)
        {
            // One non-empty field is enough. Null and "" count the same.
            return !string.IsNullOrEmpty(snapshot.LastWgConfig)
                   || !string.IsNullOrEmpty(snapshot.LastStealthConfig)
                   || !string.IsNullOrEmpty(snapshot.LastLeaseProtocol)
                   || !string.IsNullOrEmpty(snapshot.LastVpnEndpointHost)
                   || !string.IsNullOrEmpty(snapshot.LastVpnEndpointResolvedIp);
        }

        /// <summary>Forgets the last tunnel so a restart does not offer a lease that is gone.</summary>
        public static void ClearLastTunnelSnapshot(VpnPreferencesSnapshot snapshot)
        {
            // Uses "" rather than null, and afterwards HasTunnelSnapshot returns false.
            snapshot.LastWgConfig = "";
            snapshot.LastStealthConfig = "";
            snapshot.LastLeaseProtocol = "";
            snapshot.LastVpnEndpointHost = "";
            snapshot.LastVpnEndpointResolvedIp = "";
        }

        /// <summary>"DE", " ru-RU " and "fr_CA" map to their language; unknown or empty to "en".</summary>
        public static string NormalizeLanguageCode(string? code)
        {
            var c = (code ?? "").Trim().ToLowerInvariant();
            // "ru-RU" becomes "ru" and "fr_CA" becomes "fr". A leading separator leaves "" and so
            // falls to "en".
            var cut = c.IndexOfAny(new[] { '-', '_' });
            if (cut >= 0)
            {
                c = c.Substring(0, cut);
            }
            // Ordinal match against the lower-case list.
            return Array.IndexOf(KnownLanguages, c) >= 0 ? c : "en";
        }
    }
}
