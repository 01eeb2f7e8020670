/*
 * Reshapes wg-quick text for the Windows WireGuardNT path through a chain of line-based string
 * transforms. PrepareForWindowsNt runs them in a fixed order. It drops the Android
 * application-filter keys, strips IPv6 with WgQuickStripIpv6ForWindowsNt, and gives each
 * AllowedIPs entry its own [Peer] section. Last, it reduces [Interface] Address entries from
 * ip/prefix to a bare IP. Each step takes and returns the whole text, and the steps share no
 * state.
 */
using System.Net;

namespace Evvanex.Core.WgQuick;

/// <summary>
/// Transforms from the control-plane config into text that wireguard-go / WireGuardNT can ingest on
/// Windows (Evvanex interface stack). Pure functions — safe for unit tests and reuse.
/// </summary>
public static class WgQuickWindowsTransforms
{
    /// <summary>
    /// Removes Android-only <c>ExcludedApplications</c> / <c>IncludedApplications</c> lines.
    /// </summary>
    public static string StripAndroidApplicationLines(string wgQuick)
    {
        // The key is the text before the first '=', checked on every line in every section, so
        // these keys are removed wherever they appear.
        var lines = wgQuick.Split('\n').Where(line =>
        {
            var key = line.Split('=')[0].Trim();
            return !key.Equals("ExcludedApplications", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("IncludedApplications", StringComparison.OrdinalIgnoreCase);
        });
        return string.Join("\n", lines).TrimEnd() + "\n";
    }

    /// <summary>
    /// If a <c>[Peer]</c> block lists several <c>AllowedIPs</c> CIDRs, some WireGuard builds reject the list;
    /// emit one <c>[Peer]</c> section per CIDR, repeating the peer header lines (e.g. <c>PublicKey</c>,
    /// <c>Endpoint</c>).
    /// </summary>
    public static string SplitPeerAllowedIpsPerLine(string wgQuick)
    {
        var lines = wgQuick.Split('\n').ToList();
        var output = new List<string>();
        var i = 0;
        // Lines outside a [Peer] block are copied as is; a [Peer] header starts collecting its
        // body up to the next bracketed line, which the outer loop then handles.
        while (i < lines.Count)
        {
            var line = lines[i];
            if (!line.Trim().Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
            {
                output.Add(line);
                i++;
                continue;
            }

            output.Add(line);
            i++;
            var peerBlock = new List<string>();
            while (i < lines.Count)
            {
                var t = lines[i].Trim();
                if (t.StartsWith('[') && t.EndsWith(']'))
                {
                    break;
                }

                peerBlock.Add(lines[i]);
                i++;
            }

            // Only the first AllowedIPs line of a block is split.
            var allowedLineIdx = peerBlock.FindIndex(l => l.Split('=')[0].Trim().Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase));
            if (allowedLineIdx < 0)
            {
                output.AddRange(peerBlock);
                continue;
            }

            var allowedLine = peerBlock[allowedLineIdx];
            var eq = allowedLine.IndexOf('=');
            // A line whose whole text is the key AllowedIPs, with no '=', matches above but has no
            // value, so the block is kept as is.
            if (eq < 0)
            {
                output.AddRange(peerBlock);
                continue;
            }

            var keyText = allowedLine[..eq].Trim();
            var val = allowedLine[(eq + 1)..].Trim();
            var list = val
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            if (list.Count == 0)
            {
                output.AddRange(peerBlock);
                continue;
            }

            // Zero or one entry needs no fan-out.
            if (list.Count == 1)
            {
                output.AddRange(peerBlock);
                continue;
            }

            var rest = peerBlock.Where((_, idx) => idx != allowedLineIdx).ToList();
            for (var k = 0; k < list.Count; k++)
            {
                if (k > 0)
                {
                    // The first copy reuses the original header line; later copies get a fresh
                    // '[Peer]'.
                    output.Add("[Peer]");
                    output.AddRange(rest);
                }
                else
                {
                    output.AddRange(rest);
                }

                output.Add(keyText + " = " + list[k]);
            }
        }

        return string.Join("\n", output).TrimEnd() + "\n";
    }

    /// <summary>
    /// <c>[Interface]</c> <c>Address</c> for Windows WireGuardNT IPC: expects a bare host, not <c>ip/prefix</c>.
    /// Strips <c>host/cidr</c> back to IP when the prefix is valid.
    /// </summary>
    public static string NormalizeInterfaceAddressForWireGuardNtPInvoke(string wgQuick)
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

            if (!inInterface)
            {
                continue;
            }

            var line = lines[i];
            if (line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq < 0 || !line[..eq].Trim().Equals("Address", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Every Address line in [Interface] is rewritten, not only the first; the rebuilt line
            // drops any inline comment, and a line with an empty value is left untouched.
            var val = line[(eq + 1)..].Trim();
            var hash = val.IndexOf('#');
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            if (val.Length == 0)
            {
                continue;
            }

            var items = val
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();
            var normalized = items.Select(StripCidrIfValidIpLiteral).ToList();
            var prefix = line[..eq].TrimEnd();
            lines[i] = prefix + " = " + string.Join(", ", normalized);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns the trimmed entry unchanged unless it is ip/prefix with a digit-only prefix from 0
    /// to 128 and an IP part that IPAddress.TryParse accepts; a digit string too large for int
    /// fails TryParse and is kept.
    /// </summary>
    private static string StripCidrIfValidIpLiteral(string segment)
    {
        var t = segment.Trim();
        var slash = t.LastIndexOf('/');
        if (slash <= 0)
        {
            return t;
        }

        var ipPart = t[..slash].Trim();
        var prefixPart = t[(slash + 1)..].Trim();
        if (prefixPart.Length == 0 || !prefixPart.All(char.IsDigit))
        {
            return t;
        }

        if (!int.TryParse(prefixPart, out var prefix) || prefix < 0 || prefix > 128)
        {
            return t;
        }

        if (!IPAddress.TryParse(ipPart, out _))
        {
            return t;
        }

        return ipPart;
    }

    /// <summary>
    /// Full Windows (WireGuardNT) post-process: Android app filters, IPv6 removal, peer fan-out, interface address normalization.
    /// </summary>
    public static string PrepareForWindowsNt(string wgQuick)
    {
        return NormalizeInterfaceAddressForWireGuardNtPInvoke(
            SplitPeerAllowedIpsPerLine(
                WgQuickStripIpv6ForWindowsNt.Apply(
                    StripAndroidApplicationLines(wgQuick.Trim()))));
    }
}
