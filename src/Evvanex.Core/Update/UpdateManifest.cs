/*
 * Maps a channel name to its manifest address, parses the manifest JSON into valid releases sorted
 * newest first, picks newer or critical releases, and checks a downloaded installer. Because Parse
 * sorts, NewestNewerThan's first match is the newest newer release. MatchesManifest requires an
 * installable entry, then checks the exact file length and the SHA-256. IsAcceptableVersion then
 * checks the installer's file version against the manifest version and the installed one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Core.Update
{
    /// <summary>
    /// Release manifest: channel selection, parsing and picking of newer releases.
    /// </summary>
    public static class UpdateManifest
    {
        public const string StableChannel = "stable";
        public const string BetaChannel = "beta";
        public const string StableManifestUrl = "https://updates.example/vpn-win64.json";
        public const string BetaManifestUrl = "https://updates.example/vpn-win64-beta.json";

        /// <summary>
        /// Property names match regardless of case; null values are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Only "beta", trimmed and in any case, selects beta; null, empty or any other name such
        /// as "nightly" falls back to stable.
        /// </summary>
        public static string NormalizeChannel(string? channel)
        {
            return string.Equals(channel?.Trim(), BetaChannel, StringComparison.OrdinalIgnoreCase)
                ? BetaChannel
                : StableChannel;
        }

        public static string ManifestUrlFor(string? channel)
        {
            return NormalizeChannel(channel) == BetaChannel ? BetaManifestUrl : StableManifestUrl;
        }

        /// <summary>
        /// Parses the manifest, keeping only entries with a parseable version
        /// and an absolute https url, newest first.
        /// </summary>
        public static IReadOnlyList<UpdateRelease> Parse(string json)
        {
            // Malformed JSON throws JsonException; the JSON literal null gives a null manifest and
            // so an empty result.
            var manifest = JsonSerializer.Deserialize<ManifestDto>(json, JsonOptions);
            var candidates = new List<(Version Version, UpdateRelease Release)>();
            foreach (var entry in manifest?.Releases ?? new List<UpdateRelease>())
            {
                // Null entries and entries with a blank version or url are dropped silently.
                if (entry is null || string.IsNullOrWhiteSpace(entry.Version) || string.IsNullOrWhiteSpace(entry.Url))
                {
                    continue;
                }
                if (!EvvanexVersion.TryParse(entry.Version, out var version))
                {
                    continue;
                }
                // Relative URLs and any scheme other than https, including http, are dropped.
                if (!Uri.TryCreate(entry.Url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                {
                    continue;
                }
                // The kept copy carries the trimmed version and the parsed Uri's string form, not
                // the raw manifest text.
                candidates.Add((version, entry with { Version = entry.Version.Trim(), Url = uri.ToString() }));
            }
            // Sorts descending by parsed Version; List.Sort is unstable, so duplicate versions may
            // come out in either order.
            candidates.Sort((a, b) => b.Version.CompareTo(a.Version));
            return candidates.Select(x => x.Release).ToList();
        }

        public static UpdateRelease? NewestNewerThan(IReadOnlyList<UpdateRelease> releases, string currentVersion)
        {
            // Relies on Parse's newest-first order; on an unsorted list it returns the first newer
            // entry, which need not be the newest. Returns null when nothing is newer.
            return releases.FirstOrDefault(r => EvvanexVersion.IsNewer(r.Version, currentVersion));
        }

        public static bool AnyCriticalNewerThan(IReadOnlyList<UpdateRelease> releases, string currentVersion)
        {
            // Scans every release, so a critical release below the newest still counts if it is
            // newer than the current version.
            return releases.Any(r => r.IsCritical && EvvanexVersion.IsNewer(r.Version, currentVersion));
        }

        private sealed class ManifestDto
        {
            [JsonPropertyName("releases")]
            public List<UpdateRelease>? Releases { get; set; }
        }
    }

    public sealed record UpdateRelease(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("releasedAt")] string? ReleasedAt = null,
        [property: JsonPropertyName("sha256")] string? Sha256 = null,
        [property: JsonPropertyName("size")] long? Size = null,
        [property: JsonPropertyName("critical")] bool? Critical = null)
    {
        /// <summary>
        /// A missing "critical" field counts as not critical.
        /// </summary>
        public bool IsCritical => Critical.GetValueOrDefault();

        /// <summary>A release can be installed only with a positive size and a 64-char hex SHA-256.</summary>
        public bool IsInstallable =>
            Size is > 0
            && Sha256 is { Length: 64 } hash
            && hash.All(Uri.IsHexDigit);
    }

    /// <summary>Checks a downloaded installer against its manifest entry.</summary>
    public static class UpdatePackageCheck
    {
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes; the long suffix keeps the product in 64-bit
        /// arithmetic.
        /// </summary>
        public const long MaxInstallerBytes = 512L * 1024 * 1024;

        public static bool MatchesManifest(string path, UpdateRelease release, out string reason)
        {
            if (!release.IsInstallable)
            {
                reason = "manifest entry has no sha256/size";
                return false;
            }
            var info = new FileInfo(path);
            // The length must equal the manifest size exactly; a missing file is reported as size
            // -1.
            if (!info.Exists || info.Length != release.Size)
            {
                reason = $"size {(info.Exists ? info.Length : -1L)} != manifest {release.Size}";
                return false;
            }
            using var stream = File.OpenRead(path);
            // ToHexString yields uppercase hex, so the case-insensitive comparison also accepts
            // lowercase manifest hashes.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = "SHA-256 does not match the manifest";
                return false;
            }
            reason = "";
            return true;
        }

        public static bool IsAcceptableVersion(Version installerFileVersion, string manifestVersion,
            string currentVersion, out string reason)
        {
            // If either version string fails to parse, the installer is rejected.
            if (!EvvanexVersion.TryParse(manifestVersion, out var manifest)
                || !EvvanexVersion.TryParse(currentVersion, out var current))
            {
                reason = "unparseable version";
                return false;
            }
            var installer = new Version(installerFileVersion.Major, installerFileVersion.Minor,
                Math.Max(installerFileVersion.Build, 0));
            if (installer != manifest)
            {
                reason = $"installer is {installer}, manifest says {manifest}";
                return false;
            }
            // It must be strictly newer; an installer equal to or older than the installed version
            // is rejected.
            if (installer <= current)
            {
                reason = $"installer {installer} is not newer than installed {current}";
                return false;
            }
            reason = "";
            return true;
        }
    }
}
