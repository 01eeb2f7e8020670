/*
 * Downloads a JSON release list, keeps the entries with a parseable version and a URL, orders them
 * newest first and finds the entry matching the running version. CheckAsync fetches and
 * deserializes the list, filters and sorts it through NormalizeReleases and TryParseMajorMinor,
 * then picks the installed and latest entries. IsNewerThan reuses the same major.minor parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Evvanex.App;

/// <summary>Fetches the remote release manifest and compares versions.</summary>
internal static class UpdateChecker
{
    public const string ManifestUrl = "https://updates.example/vpn-win64.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed record ReleaseEntry(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("releasedAt")] string ReleasedAt);

    public sealed record Result(IReadOnlyList<ReleaseEntry> Releases, ReleaseEntry Installed, ReleaseEntry Latest);

    private sealed class ManifestDto
    {
        [JsonPropertyName("releases")]
        public List<ReleaseEntry> Releases { get; set; }
    }

    /// <summary>
    /// Returns null on a failed request, a non-success status or unreadable JSON. It returns a
    /// Result with no releases and null Installed and Latest when no entry is usable.
    /// </summary>
    public static async Task<Result> CheckAsync(HttpClient http, string currentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(ManifestUrl, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Update manifest HTTP {Status} from {Url}", (int)response.StatusCode, ManifestUrl);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            var manifest = await JsonSerializer.DeserializeAsync<ManifestDto>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            // A null body or a missing releases array becomes an empty list.
            var releases = NormalizeReleases(manifest?.Releases);

            if (releases.Count == 0)
            {
                Log.Warning("Update manifest from {Url} contained no releases", ManifestUrl);
                return new Result(Array.Empty<ReleaseEntry>(), null, null);
            }

            ReleaseEntry installed = null;
            // Matching is textual, ignoring case: an entry "1.02" is not taken as installed for
            // "1.2", even though both parse to the same numbers.
            foreach (var entry in releases)
            {
                if (string.Equals(entry.Version, currentVersion, StringComparison.OrdinalIgnoreCase))
                {
                    installed = entry;
                    break;
                }
            }

            // Index 0 holds the highest version; for example, 1.9, 1.10 and 2.0 give 2.0.
            var latest = releases[0];
            return new Result(releases, installed, latest);
        }
        catch (OperationCanceledException)
        {
            // This includes HttpClient timeouts, which surface as TaskCanceledException.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update manifest fetch failed");
            return null;
        }
    }

    /// <summary>
    /// Compares the numbers, major first: "1.10" against "1.9" gives true, and equal versions give
    /// false. An unparseable argument gives false, and neither argument may be null.
    /// </summary>
    public static bool IsNewerThan(string candidateVersion, string baselineVersion)
    {
        if (!TryParseMajorMinor(candidateVersion, out var candidate))
        {
            return false;
        }

        if (!TryParseMajorMinor(baselineVersion, out var baseline))
        {
            return false;
        }

        if (candidate.Major != baseline.Major)
        {
            return candidate.Major > baseline.Major;
        }

        return candidate.Minor > baseline.Minor;
    }

    /// <summary>Drops invalid entries and sorts the rest newest first.</summary>
    private static IReadOnlyList<ReleaseEntry> NormalizeReleases(IEnumerable<ReleaseEntry> raw)
    {
        if (raw is null)
        {
            return Array.Empty<ReleaseEntry>();
        }

        var parsed = new List<(int Major, int Minor, ReleaseEntry Entry)>();

        foreach (var entry in raw)
        {
            if (entry is not null
                && !string.IsNullOrWhiteSpace(entry.Version)
                && !string.IsNullOrWhiteSpace(entry.Url)
                && TryParseMajorMinor(entry.Version, out var mm))
            {
                parsed.Add((mm.Major, mm.Minor, entry));
            }
        }

        // List.Sort is unstable, so entries with the same version can come out in either order.
        parsed.Sort((a, b) =>
        {
            var r = b.Major.CompareTo(a.Major);
            return r == 0 ? b.Minor.CompareTo(a.Minor) : r;
        });

        var result = new List<ReleaseEntry>(parsed.Count);
        foreach (var item in parsed)
        {
            result.Add(item.Entry);
        }

        return result;
    }

    private static bool TryParseMajorMinor(string version, out (int Major, int Minor) mm)
    {
        mm = default;

        // Only the first dot splits the string, so "1.2.3" fails on "2.3". The position check
        // rejects ".5" and "5.".
        var dot = version.IndexOf('.');
        if (dot <= 0 || dot == version.Length - 1)
        {
            return false;
        }

        // NumberStyles.Integer accepts surrounding whitespace and a sign, so "-1.2" reaches the
        // negative check below.
        if (!int.TryParse(version.AsSpan(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
        {
            return false;
        }

        if (!int.TryParse(version.AsSpan(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minor))
        {
            return false;
        }

        if (major < 0 || minor < 0)
        {
            return false;
        }

        mm = (major, minor);
        return true;
    }
}
