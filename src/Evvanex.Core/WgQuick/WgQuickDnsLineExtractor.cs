using System.Net;

namespace Evvanex.Core.WgQuick;

/// <summary>
/// The WireGuardNT configuration parser rejects <c>DNS =</c>, which is a wg-quick extension, so the
/// tunnel lifts those lines out and applies the resolvers to the interface itself.
/// </summary>
public static class WgQuickDnsLineExtractor
{
    /// <summary>
    /// Removes every <c>DNS =</c> line from <paramref name="lines"/> and returns the IP addresses
    /// they listed, in order and without repeats. Search domains on those lines are dropped.
    /// </summary>
    public static IPAddress[] ExtractDnsAndStripFromLines(List<string> lines)
    {
        var found = new List<IPAddress>();
        // Walks from the end so RemoveAt does not shift lines not yet visited.
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var line = lines[i];
            var eq = line.IndexOf('=');
            // The key match ignores case and section, so a DNS line anywhere in the list is
            // removed.
            if (eq <= 0 || !line[..eq].Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase))
                continue;

            var value = line[(eq + 1)..];
            var hash = value.IndexOf('#');
            // Drops a trailing comment so it is not read as an entry.
            if (hash >= 0) value = value[..hash];

            var entries = new List<IPAddress>();
            foreach (var part in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (IPAddress.TryParse(part, out var ip)) entries.Add(ip);
            }
            // Walking backwards, so each line's entries go in front of the later lines'.
            found.InsertRange(0, entries);
            // The line is removed even when none of its entries parse.
            lines.RemoveAt(i);
        }

        return found.Distinct().ToArray();
    }
}
