/*
 * Exercises the update helpers from the outside: version comparison, manifest parsing and
 * filtering, channel-to-URL mapping, and the two checks on a downloaded installer, its version and
 * its size and SHA-256 against the manifest entry. Each test feeds fixed inputs and asserts the
 * result, so the InlineData rows serve as the specification of the edge cases.
 */
using System.Security.Cryptography;
using Evvanex.Core.Update;

namespace Evvanex.Tests.Core;

public sealed class UpdateVersionTests
{
    /// <summary>
    /// The rows pin the comparison. 1.10 beats 1.9.9 by number, not by text. 1.2 and 1.2.0 are
    /// equal, so neither is newer. A padded ' 1.2.0 ' is not newer than 1.2. A four-part candidate,
    /// a 'v' prefix and an empty baseline all give false rather than a throw.
    /// </summary>
    [Theory]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.10", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData(" 1.2.0 ", "1.2", false)]
    [InlineData("1.1", "1.2", false)]
    [InlineData("1.3.0.1", "1.2", false)]
    [InlineData("v1.3", "1.2", false)]
    [InlineData("1.3", "", false)]
    public void IsNewer_treats_a_missing_build_as_zero(string candidate, string baseline, bool newer) =>
        Assert.Equal(newer, EvvanexVersion.IsNewer(candidate, baseline));

    [Fact]
    public void Manifest_keeps_https_entries_with_a_version_newest_first()
    {
        // Only three of the five entries survive. The http entry for 1.4 and the non-numeric
        // 'latest' are dropped, and the rest are ordered by version, not by their position in the
        // list.
        var releases = UpdateManifest.Parse("""
            {"releases":[
              {"version":"1.2","url":"https://dl.example/1.2.exe"},
              {"version":"1.10","url":"https://dl.example/1.10.exe","critical":true},
              {"version":"1.4","url":"http://dl.example/1.4.exe"},
              {"version":"latest","url":"https://dl.example/x.exe"},
              {"version":"1.3","url":"https://dl.example/1.3.exe"}
            ]}
            """);

        Assert.Equal(["1.10", "1.3", "1.2"], releases.Select(r => r.Version));
        // NewestNewerThan returns the top entry above the baseline, or null when none is above.
        // 1.10.0 equals 1.10, so nothing qualifies in the second check.
        Assert.Equal("1.10", UpdateManifest.NewestNewerThan(releases, "1.3")!.Version);
        Assert.Null(UpdateManifest.NewestNewerThan(releases, "1.10.0"));
        // Only 1.10 is critical: it is above 1.9 but not above itself.
        Assert.True(UpdateManifest.AnyCriticalNewerThan(releases, "1.9"));
        Assert.False(UpdateManifest.AnyCriticalNewerThan(releases, "1.10"));
    }

    /// <summary>
    /// ' BETA ' comes back as 'beta', so names are trimmed and lower-cased. An unknown name and
    /// null both fall back to stable and its manifest URL.
    /// </summary>
    [Theory]
    [InlineData(" BETA ", "beta", UpdateManifest.BetaManifestUrl)]
    [InlineData("nightly", "stable", UpdateManifest.StableManifestUrl)]
    [InlineData(null, "stable", UpdateManifest.StableManifestUrl)]
    public void Unknown_channels_are_stable(string? channel, string normalized, string url)
    {
        Assert.Equal(normalized, UpdateManifest.NormalizeChannel(channel));
        Assert.Equal(url, UpdateManifest.ManifestUrlFor(channel));
    }

    [Theory]
    [InlineData("1.3.0.0", "1.3", "1.2", true)]
    [InlineData("1.3.0.7", "1.3.0", "1.2.9", true)]
    [InlineData("1.3.1.0", "1.3", "1.2", false)]
    [InlineData("1.3.0.0", "1.3", "1.3", false)]
    [InlineData("1.3.0.0", "1.3", "x", false)]
    public void Installer_must_match_the_manifest_and_be_newer(string installer, string manifest, string current, bool ok) =>
        Assert.Equal(ok, UpdatePackageCheck.IsAcceptableVersion(Version.Parse(installer), manifest, current, out _));

    [Fact]
    public void Downloaded_installer_must_match_size_and_sha256()
    {
        // MatchesManifest reads from a path, so a real temp file is needed; the finally block
        // deletes it whatever the asserts do.
        var path = Path.GetTempFileName();
        try
        {
            byte[] bytes = [1, 2, 3, 4, 5];
            File.WriteAllBytes(path, bytes);
            // The lower-case hex digest of the same five bytes becomes the hash the manifest entry
            // promises.
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var release = new UpdateRelease("1.3", "https://dl.example/1.3.exe", Sha256: sha, Size: 5);

            Assert.True(UpdatePackageCheck.MatchesManifest(path, release, out _));
            Assert.False(UpdatePackageCheck.MatchesManifest(path, release with { Size = 6 }, out var sizeReason));
            // When the manifest says 6, the failure reason reports the actual size, 5.
            Assert.Contains("size 5", sizeReason);
            Assert.False(UpdatePackageCheck.MatchesManifest(path, release with { Sha256 = new string('0', 64) }, out _));
            // An entry with no hash is rejected, not skipped.
            Assert.False(UpdatePackageCheck.MatchesManifest(path, release with { Sha256 = null }, out _));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
