using System.Security.Cryptography;
using System.Text;

namespace Evvanex.Core.AutoLadder;

// The network a known rung passed on.
//
// The raw fingerprint is HMAC'd under a random per-device salt, so a stored bucket id
// cannot be linked back to a network without the salt. The same network maps to the
// same id as long as the salt stays the same.
public static class AutoLadderNetworkBucket
{
    private const int BucketIdBytes = 12;

    public const int MaxBuckets = 20;

    public const string UnknownFingerprint = "unknown";

    public static string BuildFingerprint(
        string transport,
        bool metered,
        string gatewayIpv4,
        IEnumerable<string> ipv4Resolvers)
    {
        // Blank entries are dropped and the rest sorted ordinally, so the same resolver set in any
        // order yields the same fingerprint.
        var resolvers = ipv4Resolvers
            .Select(r => r.Trim())
            .Where(r => r.Length > 0)
            .OrderBy(r => r, StringComparer.Ordinal)
            .ToList();

        // A null gateway becomes an empty field, so the fingerprint still has all four parts.
        return $"{transport}|{(metered ? "metered" : "unmetered")}|{gatewayIpv4?.Trim() ?? ""}|{string.Join(",", resolvers)}";
    }

    public static string NewSalt() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    // Without a usable salt the id falls back to a plain hash of the fingerprint,
    // so per-network recognition keeps working.
    public static string ComputeBucketId(string saltBase64, string fingerprint)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(saltBase64))
            {
                // A malformed salt makes this throw, and the catch below sends it to the fallback
                // hash.
                byte[] salt = Convert.FromBase64String(saltBase64);
                if (salt.Length > 0)
                {
                    byte[] digest = HMACSHA256.HashData(salt, Encoding.UTF8.GetBytes(fingerprint));
                    // Only the first 12 of the 32 digest bytes are kept, giving a 24-character
                    // lowercase hex id.
                    return Convert.ToHexString(digest, 0, BucketIdBytes).ToLowerInvariant();
                }
            }
        }
        catch
        {
            // fall through to the hash below
        }
        // The "x" prefix is not a hex digit, so fallback ids never match an HMAC id.
        return "x" + ((uint)StableHash(fingerprint)).ToString("x");
    }

    /// <summary>
    /// string.GetHashCode is randomized per process, so this fixed hash keeps fallback ids the same
    /// across runs.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            var h = 0;
            foreach (var c in s)
            {
                h = h * 31 + c;
            }
            return h;
        }
    }

    public static void PruneOldest(IDictionary<string, string> buckets)
    {
        if (buckets.Count <= MaxBuckets)
        {
            return;
        }
        // ToList takes a copy first, so removing keys inside the loop does not alter the
        // dictionary being enumerated.
        foreach (var evict in buckets
                     .Select(kv => (Id: kv.Key, Entry: AutoLadderVerdict.Decode(kv.Value)))
                     .OrderBy(e => e.Entry.VerdictDay)
                     .ToList()
                     .Take(buckets.Count - MaxBuckets))
        {
            buckets.Remove(evict.Id);
        }
    }
}
