namespace Evvanex.Core.WgQuick;

/// <summary>
/// Windows NT (WireGuardNT) in Evvanex does not route IPv6. Strips IPv6 from
/// interface <c>Address</c> and peer <c>AllowedIPs</c> and falls back to an IPv4 placeholder when nothing
/// else remains so the tunnel still comes up.
/// </summary>
public static class WgQuickStripIpv6ForWindowsNt
{
    public static string Apply(string wgQuick)
    {
        var lines = wgQuick.Split('\n').ToList();
        var inInterface = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inInterface = trimmed.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inInterface || trimmed.StartsWith('#'))
            {
                continue;
            }

            var eq = lines[i].IndexOf('=');
            if (eq < 0 || !lines[i][..eq].Trim().Equals("Address", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var val = lines[i][(eq + 1)..].Trim();
            var hash = val.IndexOf('#');
            // The comment tail, '#' included, is saved so it can be reattached after a single
            // space.
            var tail = hash < 0 ? "" : val[hash..];
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            var withoutV6 = val
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && !IsIpv6CidrToken(s))
                .ToList();
            if (withoutV6.Count == 0)
            {
                lines[i] = lines[i][..eq].TrimEnd() + " = 0.0.0.0/32" + (tail.Length > 0 ? " " + tail : "");
            }
            else
            {
                lines[i] = lines[i][..eq].TrimEnd() + " = " + string.Join(", ", withoutV6) + (tail.Length > 0 ? " " + tail : "");
            }

            // Only the first matching Address line is rewritten; any later Address line keeps its
            // IPv6 entries.
            break;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith('#'))
            {
                continue;
            }

            var eq = lines[i].IndexOf('=');
            if (eq < 0 || !lines[i][..eq].Trim().Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var val = lines[i][(eq + 1)..].Trim();
            var hash = val.IndexOf('#');
            var tail = hash < 0 ? "" : val[hash..];
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            var withoutV6 = val
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && !IsIpv6CidrToken(s))
                .ToList();
            if (withoutV6.Count == 0)
            {
                lines[i] = lines[i][..eq].TrimEnd() + " = 0.0.0.0/32" + (tail.Length > 0 ? " " + tail : "");
            }
            else
            {
                lines[i] = lines[i][..eq].TrimEnd() + " = " + string.Join(", ", withoutV6) + (tail.Length > 0 ? " " + tail : "");
            }
        }

        return string.Join("\n", lines).TrimEnd() + "\n";
    }

    /// <summary>
    /// Any colon marks IPv6, since IPv4 CIDR text has none; the entry itself is not parsed.
    /// </summary>
    private static bool IsIpv6CidrToken(string token)
    {
        return token.Contains(':', StringComparison.Ordinal);
    }
}
