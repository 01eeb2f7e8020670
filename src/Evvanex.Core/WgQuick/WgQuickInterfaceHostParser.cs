/*
 * Reads the [Interface] Address entry of wg-quick text and turns its comma-separated entries into
 * IP addresses with prefix lengths. Both public lookups scan lines in order and track whether the
 * current section is [Interface]. They skip whole-line # comments and stop at the first Address
 * key they meet. TrySplitHostAndCidr then parses each entry, and TryParseIpMaybeBracketed strips
 * optional square brackets before IPAddress.TryParse. One lookup takes only the first entry; the
 * other walks all entries looking for a non-link-local IPv6 host.
 */
using System.Net;
using System.Net.Sockets;

namespace Evvanex.Core.WgQuick;

/// <summary>
/// Parses WireGuard wg-quick text to the subnet host from <c>[Interface]</c> <c>Address</c>.
/// </summary>
public static class WgQuickInterfaceHostParser
{
    /// <summary>
    /// First <c>[Interface]</c> <c>Address</c> entry, without prefix length.
    /// </summary>
    public static bool TryGetPrimaryAddressHostAndPrefix(string wgQuick, out IPAddress? host, out byte prefixLength)
    {
        host = null;
        prefixLength = 0;
        var inInterface = false;
        // Splitting on '\n' and then trimming each line also drops a trailing '\r', so CRLF text
        // parses the same as LF text.
        foreach (var raw in wgQuick.Split('\n'))
        {
            var trimmed = raw.Trim();
            if (trimmed.StartsWith('#'))
            {
                continue;
            }

            // Any bracketed line starts a new section, and only [Interface], in any letter case,
            // turns scanning on, so an Address key under [Peer] is ignored.
            if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inInterface = trimmed.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inInterface)
            {
                continue;
            }

            var eq = trimmed.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }

            var key = trimmed[..eq].Trim();
            if (!key.Equals("Address", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var val = trimmed[(eq + 1)..].Trim();
            // An inline # comment after the value is cut off before the entries are split.
            var hash = val.IndexOf('#');
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            var first = val.Split(',').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
            if (string.IsNullOrEmpty(first))
            {
                return false;
            }

            // The first Address line ends the scan whether or not its entry parses.
            return TrySplitHostAndCidr(first, out host, out prefixLength);
        }

        return false;
    }

    /// <summary>
    /// First non-link-local IPv6 address from <c>[Interface]</c> <c>Address</c>.
    /// Returns false if the lease is IPv4-only or has only link-local v6.
    /// </summary>
    public static bool TryGetInterfaceIpv6FromLease(string wgQuick, out IPAddress? ipv6)
    {
        ipv6 = null;
        if (string.IsNullOrWhiteSpace(wgQuick))
        {
            return false;
        }

        if (!TryGetInterfaceAddressTokens(wgQuick, out var tokens))
        {
            return false;
        }

        foreach (var t in tokens)
        {
            if (!TrySplitHostAndCidr(t, out var h, out _))
            {
                continue;
            }

            if (h is not { AddressFamily: AddressFamily.InterNetworkV6 })
            {
                continue;
            }

            if (h.IsIPv6LinkLocal)
            {
                continue;
            }

            ipv6 = h;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects every non-empty entry of the first [Interface] Address line; returns false when
    /// that line has no entries or no such line exists, and later Address lines are never read.
    /// </summary>
    private static bool TryGetInterfaceAddressTokens(string wgQuick, out List<string> tokens)
    {
        tokens = new List<string>();
        var inInterface = false;
        foreach (var raw in wgQuick.Split('\n'))
        {
            var trimmed = raw.Trim();
            if (trimmed.StartsWith('#'))
            {
                continue;
            }

            if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                inInterface = trimmed.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inInterface)
            {
                continue;
            }

            var eq = trimmed.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }

            var key = trimmed[..eq].Trim();
            if (!key.Equals("Address", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var val = trimmed[(eq + 1)..].Trim();
            var hash = val.IndexOf('#');
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            foreach (var part in val.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length > 0)
                {
                    tokens.Add(part);
                }
            }

            return tokens.Count > 0;
        }

        return false;
    }

    /// <summary>Parses <c>10.0.0.1/32</c> or <c>192.168.1.0/24</c> or <c>::1/128</c> or <c>fd00::1/64</c>.</summary>
    public static bool TrySplitHostAndCidr(string token, out IPAddress? host, out byte prefixLength)
    {
        host = null;
        prefixLength = 0;
        token = token.Trim();
        // The last slash splits host from prefix; a slash at index 0 does not count, so such a
        // token falls through to the plain-address parse and fails.
        var slash = token.LastIndexOf('/');
        if (slash > 0)
        {
            var ipPart = token[..slash].Trim();
            if (!byte.TryParse(token[(slash + 1)..].Trim(), out var pl))
            {
                return false;
            }

            prefixLength = pl;
            if (pl > 128)
            {
                return false;
            }

            return TryParseIpMaybeBracketed(ipPart, out host);
        }

        if (!TryParseIpMaybeBracketed(token, out host) || host is null)
        {
            return false;
        }

        prefixLength = host.AddressFamily == AddressFamily.InterNetwork ? (byte)32 : (byte)128;
        return true;
    }

    private static bool TryParseIpMaybeBracketed(string ipStr, out IPAddress? ip)
    {
        ipStr = ipStr.Trim();
        // One enclosing bracket pair is removed, so '[fd00::1]' parses as fd00::1.
        if (ipStr.Length >= 2 && ipStr[0] == '[' && ipStr[^1] == ']')
        {
            ipStr = ipStr[1..^1];
        }

        return IPAddress.TryParse(ipStr, out ip);
    }
}
