using Evvanex.Core.Stealth;

namespace Evvanex.Core.WgQuick;

/// <summary>Single-value reads from wg-quick text.</summary>
public static class WgQuickConfigParse
{
    /// <summary>
    /// Host part of the first <c>[Peer]</c> <c>Endpoint</c> (brackets of an IPv6 literal
    /// removed), or an empty string when there is none or it is not <c>host:port</c>.
    /// </summary>
    public static string ParseEndpointHost(string wgQuick)
    {
        // Returns at the first Endpoint line in any [Peer] section. An invalid one yields ""
        // without looking at later lines.
        var inPeer = false;
        foreach (var raw in wgQuick.Split('\n'))
        {
            var line = raw.Trim();
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash].Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Any other header ends the peer section. Header matching is case-insensitive.
                inPeer = line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var eq = line.IndexOf('=');
            if (!inPeer || eq <= 0
                || !line[..eq].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                continue;

            // "[fd00::1]:51820" yields "fd00::1".
            return WireGuardSingBoxConfigBuilder.TrySplitEndpoint(line[(eq + 1)..], out var host, out _)
                ? host
                : "";
        }

        return "";
    }
}
