/*
 * Pins down core rules of the app with xUnit facts and theories that call static helpers and value
 * records directly, sharing no state, so cases run alone in any order. They cover reshaping a
 * server's wg-quick text for the WireGuardNT driver, encoding, retesting and recording auto-ladder
 * verdicts, fingerprinting, salting and pruning network buckets, and comparing region lists and
 * normalizing language codes. Each expected value is the contract the production code must keep.
 */
using Evvanex.Core;
using Evvanex.Core.AutoLadder;
using Evvanex.Core.Storage;
using Evvanex.Core.WgQuick;

namespace Evvanex.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void Server_config_is_prepared_for_WireGuardNT()
    {
        // The expected lines show the IPv6 address and ::/0 route, the trailing comment and
        // ExcludedApplications all dropped, Address losing its prefix, and one peer copy per kept
        // AllowedIPs entry, with Endpoint before AllowedIPs.
        const string fromServer = """

            [Interface]
            PrivateKey = k
            Address = 10.8.1.3/32, fd00:8:1::3/128 # lease
            DNS = 10.8.0.1
            ExcludedApplications = com.example

            [Peer]
            PublicKey = p
            AllowedIPs = 0.0.0.0/0, ::/0, 10.9.0.0/16
            Endpoint = node.example:51820

            """;

        // Normalizing line endings keeps the split on '\n' valid whatever line endings this source
        // file has.
        var prepared = EvvanexRepository.PrepareConfigForTunnel(fromServer.ReplaceLineEndings("\n"));

        // Blank lines carry no meaning to the driver; compare the lines that do.
        Assert.Equal(
            [
                "[Interface]", "PrivateKey = k", "Address = 10.8.1.3", "DNS = 10.8.0.1",
                "[Peer]", "PublicKey = p", "Endpoint = node.example:51820", "AllowedIPs = 0.0.0.0/0",
                "[Peer]", "PublicKey = p", "Endpoint = node.example:51820", "AllowedIPs = 10.9.0.0/16",
            ],
            prepared.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void Ipv6_only_addresses_fall_back_to_a_placeholder()
    {
        var result = WgQuickStripIpv6ForWindowsNt.Apply("[Interface]\nAddress = fd00::2/128\n[Peer]\nAllowedIPs = ::/0\n");
        Assert.Equal("[Interface]\nAddress = 0.0.0.0/32\n[Peer]\nAllowedIPs = 0.0.0.0/32\n", result);
    }

    /// <summary>
    /// Lines are rung|day|fails; a count of 99 clamps to MaxFailedRetests, while the rung "auto", a
    /// non-numeric day or a missing field all decode to the empty verdict.
    /// </summary>
    [Theory]
    [InlineData("stealth|100|2", "stealth", 100, 2)]
    [InlineData("ikev2|7|99", "ikev2", 7, AutoLadderVerdict.MaxFailedRetests)]
    [InlineData("auto|7|0", "", 0, 0)]
    [InlineData("wireguard|x|0", "", 0, 0)]
    [InlineData("wireguard|1", "", 0, 0)]
    public void Verdict_lines_decode_only_known_rungs(string line, string rung, long day, int fails) =>
        Assert.Equal(new AutoLadderVerdict(rung, day, fails), AutoLadderVerdict.Decode(line));

    /// <summary>
    /// Backoff traced from day 100: zero fails is due on day 101, one fail waits until 103, four
    /// fails until 130; a today before the stored day counts as due.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 101, true)]
    [InlineData(1, 100, 102, false)]
    [InlineData(1, 100, 103, true)]
    [InlineData(4, 100, 129, false)]
    [InlineData(4, 100, 130, true)]
    [InlineData(0, 100, 99, true)]
    public void Stealth_verdicts_are_retested_with_backoff(int fails, long day, long today, bool due) =>
        Assert.Equal(due, new AutoLadderVerdict("stealth", day, fails).RetestDue(today));

    [Fact]
    public void Verdict_history_records_wins_and_failed_retests()
    {
        var v = new AutoLadderVerdict("stealth", 10, 3);
        // A wireguard verdict is not due even 990 days later.
        Assert.False((v with { Rung = "wireguard" }).RetestDue(1000));
        // Starting from 3, two failures land on 4 with day 20, so the count stops at 4.
        Assert.Equal(new AutoLadderVerdict("stealth", 20, 4), v.RecordRetestFailure(20).RecordRetestFailure(20));
        // A win on the same rung keeps the failure count, while a win on another rung resets it to
        // zero.
        Assert.Equal(3, AutoLadderVerdict.RecordWin(v, "stealth", 30).FailedRetests);
        Assert.Equal(new AutoLadderVerdict("wireguard", 30, 0), AutoLadderVerdict.RecordWin(v, "wireguard", 30));
        Assert.Equal(v, AutoLadderVerdict.Decode(v.Encode()));
        Assert.Equal(AutoLadderVerdict.Empty, AutoLadderVerdict.Empty.RecordRetestFailure(5));
    }

    [Fact]
    public void Buckets_are_salted_stable_and_pruned_oldest_first()
    {
        // The gateway is trimmed, the empty route dropped, routes trimmed and sorted, and false
        // reads as "unmetered".
        var fp = AutoLadderNetworkBucket.BuildFingerprint("wifi", false, " gw ", ["r2", "", "r1 "]);
        Assert.Equal("wifi|unmetered|gw|r1,r2", fp);
        var salt = AutoLadderNetworkBucket.NewSalt();
        var id = AutoLadderNetworkBucket.ComputeBucketId(salt, fp);
        Assert.Equal(24, id.Length);
        Assert.Equal(id, AutoLadderNetworkBucket.ComputeBucketId(salt, fp));
        Assert.NotEqual(id, AutoLadderNetworkBucket.ComputeBucketId(AutoLadderNetworkBucket.NewSalt(), fp));
        // A salt that is not base64 still yields an id, marked by a leading "x".
        Assert.StartsWith("x", AutoLadderNetworkBucket.ComputeBucketId("not base64!", fp));

        // Days fall as the index rises, so b20 and b21 are the oldest entries and must be the ones
        // removed.
        var buckets = Enumerable.Range(0, AutoLadderNetworkBucket.MaxBuckets + 2)
            .ToDictionary(i => $"b{i}", i => new AutoLadderVerdict("wireguard", 1000 - i, 0).Encode());
        AutoLadderNetworkBucket.PruneOldest(buckets);
        Assert.Equal(AutoLadderNetworkBucket.MaxBuckets, buckets.Count);
        Assert.DoesNotContain("b21", buckets.Keys);
        Assert.DoesNotContain("b20", buckets.Keys);
    }

    /// <summary>
    /// Order matters, the nearest region is trimmed and an empty one equals null, but a null list
    /// does not equal an empty one.
    /// </summary>
    [Theory]
    [InlineData(new[] { "A", "B" }, " F ", new[] { "A", "B" }, "F", true)]
    [InlineData(new[] { "A", "B" }, "", new[] { "A", "B" }, null, true)]
    [InlineData(new[] { "A", "B" }, null, new[] { "B", "A" }, null, false)]
    [InlineData(new[] { "A" }, "A", new[] { "A" }, "B", false)]
    [InlineData(null, null, new string[0], null, false)]
    public void Region_lists_compare_in_order_with_trimmed_nearest(string[]? a, string? na, string[]? b, string? nb, bool same) =>
        Assert.Equal(same, RegionListEquality.Same(a, na, b, nb));

    /// <summary>
    /// Codes are trimmed, cut at '-' or '_' and lower-cased; "it" and null fall back to "en".
    /// </summary>
    [Theory]
    [InlineData("DE", "de")]
    [InlineData(" ru-RU ", "ru")]
    [InlineData("fr_CA", "fr")]
    [InlineData("es", "es")]
    [InlineData("it", "en")]
    [InlineData(null, "en")]
    public void Language_codes_normalize_to_the_five_the_app_knows(string? code, string expected) =>
        Assert.Equal(expected, VpnPreferencesStore.NormalizeLanguageCode(code));
}
