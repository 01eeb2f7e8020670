/*
 * Rewrites [Peer] Endpoint values that name a host into IP literals. MapPeerEndpoints walks the
 * lines and finds Endpoint keys inside [Peer] sections. It splits each value into host and port
 * with TrySplitEndpointHostPort and asks a callback for a replacement, where null keeps the line
 * unchanged. The callback built by the internal ResolvePeerEndpoints skips literal addresses,
 * resolves names through an injectable lookup and maps DNS failures to IOException. The public
 * overloads bind that lookup to EvvanexDomain.LookupAsync and block the calling thread until it
 * completes.
 */
using System.Net.Sockets;
using Evvanex.Core.Network;

namespace Evvanex.Core.WgQuick;

/// <summary>
/// Replaces non-literal <c>[Peer]</c> <c>Endpoint</c> hostnames with the resolved IPv4 literal when one is
/// available, so DNS names are not passed to wireguard-go IPC.
/// </summary>
public static class WgQuickResolveEndpointHostnames
{
    /// <summary>Same as <see cref="ResolvePeerEndpoints(string,System.Threading.CancellationToken)"/>.</summary>
    public static string ResolveAllHostnames(string wgQuick, CancellationToken cancellationToken = default)
    {
        return ResolvePeerEndpoints(wgQuick, cancellationToken);
    }

    public static string ResolvePeerEndpoints(string wgQuick, CancellationToken cancellationToken = default)
    {
        return ResolvePeerEndpoints(
            wgQuick,
            lookup: (host, ct) => EvvanexDomain.LookupAsync(host, ct).GetAwaiter().GetResult(),
            cancellationToken);
    }

    internal static string ResolvePeerEndpoints(
        string wgQuick,
        Func<string, CancellationToken, EvvanexLookupResult> lookup,
        CancellationToken cancellationToken)
    {
        return MapPeerEndpoints(
            wgQuick,
            (host, port) =>
            {
                // A host that already parses as an IP address needs no lookup, so its line stays
                // as written.
                if (System.Net.IPAddress.TryParse(host, out _))
                {
                    return null; /* already literal */
                }

                EvvanexLookupResult res;
                try
                {
                    res = lookup(host, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation passes through untouched; only SocketException is wrapped, and
                    // any other exception from the lookup propagates as is.
                    throw;
                }
                catch (SocketException ex)
                {
                    throw new IOException(
                        "Could not resolve VPN endpoint hostname '" + host +
                        "' (DNS / network). Check internet access, DNS settings, and that the server name is correct. Windows reported: " + ex.Message,
                        ex);
                }

                var v4 = res.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                var v6 = res.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
                if (v4 is null && v6 is null)
                {
                    throw new IOException(
                        "DNS resolved '" + host + "' but no IPv4 or IPv6 address was returned for the VPN endpoint.");
                }

                if (v4 is not null)
                {
                    return $"{v4}:{port}";
                }

                // With only IPv6 results the v6 literal is not written; the line changes only when
                // the lookup reports a different host name, keeping the original port, and
                // otherwise stays unchanged.
                if (!string.Equals(res.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return res.Host + ":" + port;
                }

                return null;
            });
    }

    private static string MapPeerEndpoints(string wgQuick, Func<string, string, string?> map)
    {
        var lines = wgQuick.Split('\n').ToList();
        var inPeer = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.Length >= 2 && t.StartsWith('[') && t.EndsWith(']'))
            {
                inPeer = t.Equals("[Peer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inPeer)
            {
                continue;
            }

            // The key is the text before the first '='; a # comment line never matches because its
            // key keeps the leading '#'.
            var key = lines[i].Split('=')[0].Trim();
            if (!key.Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var eq = lines[i].IndexOf('=');
            if (eq < 0)
            {
                continue;
            }

            var val = lines[i][(eq + 1)..].Trim();
            var hash = val.IndexOf('#');
            if (hash >= 0)
            {
                val = val[..hash].Trim();
            }

            if (val.Length == 0 || !TrySplitEndpointHostPort(val, out var host, out var port))
            {
                continue;
            }

            var newVal = map(host, port);
            if (newVal is null)
            {
                continue;
            }

            var prefix = lines[i][..eq].TrimEnd();
            // The rebuilt line keeps the original key text but drops any inline comment after the
            // value.
            lines[i] = prefix + " = " + newVal;
        }

        return string.Join("\n", lines);
    }

    private static bool TrySplitEndpointHostPort(string val, out string host, out string port)
    {
        host = "";
        port = "";
        // Bracketed form: '[2001:db8::1]:51820' gives host '2001:db8::1' and port '51820'; '[]', a
        // missing ']' or a ']' not followed by ':' fails.
        if (val.StartsWith('['))
        {
            var closeBracket = val.IndexOf(']', StringComparison.Ordinal);
            if (closeBracket <= 1)
            {
                return false;
            }

            host = val[1..closeBracket];
            if (closeBracket + 1 >= val.Length || val[closeBracket + 1] != ':')
            {
                return false;
            }

            port = val[(closeBracket + 2)..].Trim();
            return host.Length > 0;
        }

        // Otherwise the last colon splits host from port, and the port must be 1 to 5 digits, so
        // 'vpn.example.net:51820' splits while 'vpn.example.net:' or a leading ':' fails.
        var colon = val.LastIndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        var p = val[(colon + 1)..];
        if (p.Length == 0 || p.Length > 5 || !p.All(char.IsDigit))
        {
            return false;
        }

        host = val[..colon].Trim();
        port = p;
        return host.Length > 0;
    }
}
