/*
 * Turns wg-quick text into a sing-box JSON config that sends both a tun device and a local
 * authenticated proxy inbound through one userspace WireGuard endpoint. ParseWgQuick reads the
 * INI-style text into a WgQuickProfile and uses TrySplitEndpoint to get the peer host and port.
 * Build takes that profile plus an already resolved endpoint IP rather than the profile's host. It
 * derives the MTUs, picks an IPv4 DNS upstream and filters addresses by family through
 * FilterFamilies. SingBoxSplitRules.Apply then adds the split-tunnel rules before the config is
 * serialized.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evvanex.Core.Stealth;

/// <summary>
/// Builds a sing-box 1.11/1.14-style JSON config:
///   * log, dns, inbounds (tun + mixed for probe),
///   * endpoints[] (WireGuard outbound as a top-level endpoint),
///   * outbounds[] (legacy direct only),
///   * route with hijack-dns + probe-in→wg-ep rule (the probe goes through the
///     same WireGuard endpoint as the tun, on port 127.0.0.1:17890).
/// Legacy wireguard outbound and block/dns special outbounds are deliberately
/// NOT used.
/// </summary>
public static class WireGuardSingBoxConfigBuilder
{
    /// <summary>
    /// The DNS detour, the probe rule, the route final and SingBoxSplitRules.Apply all use this
    /// tag, so they always point at the single endpoint.
    /// </summary>
    public const string EndpointTag = "wg-ep";

    /// <summary>
    /// The WireGuard default applies only when neither endpointMtu nor the profile MTU is positive.
    /// The tun default acts as a ceiling.
    /// </summary>
    private const int DefaultWgMtu        = 1420;
    private const int DefaultTunMtu       = 1400;

    /// <summary>Fallback DNS upstream used when the wg-quick profile has no
    /// IPv4 DNS= value.</summary>
    private const string FallbackDns = "1.1.1.1";

    public static string Build(WgQuickProfile profile,
                               IPAddress      resolvedEndpointIp,
                               string         probePassword,
                               SplitTunnelSpec split,
                               string?        logPath = null,
                               bool           tunIpv6 = true,
                               int?           endpointMtu = null)
    {
        // Precedence is a positive endpointMtu, then a positive profile Mtu, then 1420. Example:
        // endpointMtu null and profile Mtu 1280 give wgMtu 1280.
        int wgMtu  = endpointMtu is > 0 ? endpointMtu.Value
                   : profile.Mtu is { } m and > 0 ? m
                   : DefaultWgMtu;
        // The tun MTU never exceeds the WireGuard MTU. With wgMtu 1420 it is 1400, and with wgMtu
        // 1280 it is 1280.
        int tunMtu = Math.Min(DefaultTunMtu, wgMtu);
        var logJson = new JsonObject
        {
            ["level"]     = "info",
            ["timestamp"] = true,
        };
        // The output key is written only for a non-blank path; otherwise the log has no output
        // field.
        if (!string.IsNullOrWhiteSpace(logPath)) logJson["output"] = logPath;

        // The DNS upstream is always an IPv4 address: the first v4 entry of the
        // wg-quick DNS list, falling back to 1.1.1.1.
        var dnsServer = profile.Dns
            .FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork)?.ToString()
            ?? FallbackDns;
        // The one server detours through the WireGuard endpoint, so upstream queries travel inside
        // the tunnel. Both dns.final and route.default_domain_resolver refer to its "remote-dns"
        // tag.
        var dnsJson = new JsonObject
        {
            ["servers"] = new JsonArray(
                new JsonObject
                {
                    ["tag"]    = "remote-dns",
                    ["type"]   = "udp",
                    ["server"] = dnsServer,
                    ["detour"] = EndpointTag,
                }),
            ["final"]    = "remote-dns",
            ["strategy"] = "prefer_ipv4",
        };

        // The IPv6 /126 tun address appears only when tunIpv6 is set. The same flag filters the
        // WireGuard addresses below, so the two families stay matched.
        var tunJson = new JsonObject
        {
            ["type"]           = "tun",
            ["tag"]            = "tun-in",
            ["interface_name"] = "evvanex-sb0",
            ["address"]        = tunIpv6
                ? new JsonArray("172.19.0.1/30",
                                "fdfe:dcba:9876::1/126")
                : new JsonArray("172.19.0.1/30"),
            ["mtu"]            = tunMtu,
            ["auto_route"]     = true,
            ["strict_route"]   = true,
        };

        // mixed inbound on 127.0.0.1:17890 — the host's egress-IP probe goes
        // through this so it traverses the same WireGuard endpoint as the tun
        // (via the probe-in rule defined in the route block below).
        var probeInboundJson = new JsonObject
        {
            ["type"]        = "mixed",
            ["tag"]         = "probe-in",
            ["listen"]      = "127.0.0.1",
            ["listen_port"] = 17890,
            ["users"]       = new JsonArray(
                new JsonObject
                {
                    ["username"] = "probe",
                    ["password"] = probePassword,
                }),
        };

        // The tun inbound is listed first, then the probe inbound.
        var inboundsJson = new JsonArray(tunJson, probeInboundJson);

        // Filter the address families the same way as the inbound tun
        // addresses — when IPv6 is disabled, drop every v6 prefix from both
        // Address and AllowedIPs.
        var filteredAddrs = FilterFamilies(profile.Addresses, tunIpv6);
        // This throws when nothing survives filtering, for example a profile whose only Address is
        // IPv6 while tunIpv6 is false.
        if (filteredAddrs.Count == 0)
            throw new FormatException("WireGuard profile has no usable interface address.");

        var filteredAllowed = FilterFamilies(profile.AllowedIps, tunIpv6);
        if (filteredAllowed.Count == 0) filteredAllowed = new List<string> { "0.0.0.0/0" };

        // The peer uses the caller's resolved IP, not the profile's EndpointHost, so sing-box does
        // no name lookup for the peer.
        var peerJson = new JsonObject
        {
            ["address"]     = resolvedEndpointIp.ToString(),
            ["port"]        = profile.EndpointPort,
            ["public_key"]  = profile.PeerPublicKey,
            ["allowed_ips"] = new JsonArray(filteredAllowed.Select(a => (JsonNode?)a).ToArray()),
        };
        // The pre-shared key is included only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(profile.PeerPresharedKey))
            peerJson["pre_shared_key"] = profile.PeerPresharedKey;
        // The keepalive is emitted only when it is positive; otherwise the key is absent.
        if (profile.PersistentKeepalive is { } pk && pk > 0)
            peerJson["persistent_keepalive_interval"] = pk;

        // With system false the endpoint runs in userspace. Its own UDP packets leave through the
        // "direct" outbound declared in root.outbounds, which must keep that tag.
        var endpointsJson = new JsonArray(
            new JsonObject
            {
                ["type"]        = "wireguard",
                ["tag"]         = EndpointTag,
                ["system"]      = false,
                ["detour"]      = "direct",
                ["mtu"]         = wgMtu,
                ["address"]     = new JsonArray(filteredAddrs.Select(a => (JsonNode?)a).ToArray()),
                ["private_key"] = profile.PrivateKey,
                ["peers"]       = new JsonArray(peerJson),
            }
        );

        // Rules match in order. Sniff comes first so the protocol=dns rule can match. The probe
        // rule precedes the private-address rule, so probe traffic uses the tunnel even toward
        // private destinations. Everything unmatched goes to the endpoint.
        var route = new JsonObject
        {
            ["rules"] = new JsonArray(
                new JsonObject { ["action"] = "sniff" },
                new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
                // Probe traffic → WireGuard endpoint (NOT direct).
                new JsonObject
                {
                    ["inbound"]  = new JsonArray("probe-in"),
                    ["outbound"] = EndpointTag,
                },
                // Private destinations always bypass the tunnel:
                new JsonObject
                {
                    ["ip_is_private"] = true,
                    ["outbound"]      = "direct",
                }),
            ["final"]                  = EndpointTag,
            ["auto_detect_interface"]  = true,
            ["default_domain_resolver"] = "remote-dns",
        };
        // The route object is passed by reference together with the endpoint tag, so any split
        // rules added here end up in the serialized config.
        SingBoxSplitRules.Apply(route, split, EndpointTag);

        var root = new JsonObject
        {
            ["log"]       = logJson,
            ["dns"]       = dnsJson,
            ["inbounds"]  = inboundsJson,
            ["endpoints"] = endpointsJson,
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"]            = "direct",
                    ["tag"]             = "direct",
                    ["connect_timeout"] = "5s",
                }),
            ["route"] = route,
        };

        // The config is serialized as indented JSON text.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // -------- wg-quick parsing --------

    public static WgQuickProfile ParseWgQuick(string wgQuick)
    {
        // Scalar keys keep the last value seen, while Address, DNS and AllowedIPs accumulate
        // across lines. Repeated [Peer] sections are therefore merged into one peer.
        string? privKey = null, peerPub = null, psk = null, endpoint = null;
        int? mtu = null;
        int? keepalive = null;
        var addresses = new List<string>();
        var dns = new List<IPAddress>();
        var allowed = new List<string>();
        var section = "";

        foreach (var raw in wgQuick.Split('\n'))
        {
            var line = raw.Trim();
            // Everything from the first '#' onward is dropped, including inline comments after a
            // value.
            var commentIdx = line.IndexOf('#');
            if (commentIdx >= 0) line = line[..commentIdx].Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names are lowercased, so [Interface] and [interface] are treated alike.
                section = line[1..^1].Trim().ToLowerInvariant();
                continue;
            }

            var eq = line.IndexOf('=');
            // Lines with no '=' or with '=' first are skipped. Only the first '=' splits, so
            // base64 padding survives: "PrivateKey = abc=" gives key "privatekey" and value
            // "abc=".
            if (eq <= 0) continue;
            var key   = line[..eq].Trim().ToLowerInvariant();
            var value = line[(eq + 1)..].Trim();
            if (value.Length == 0) continue;

            // Keys outside the interface and peer sections, and unknown keys inside them, are
            // ignored.
            switch (section)
            {
                case "interface":
                    switch (key)
                    {
                        case "privatekey": privKey = value; break;
                        case "address":    addresses.AddRange(SplitList(value)); break;
                        // Entries that are not IP addresses, such as search domains, are skipped
                        // silently.
                        case "dns":
                            foreach (var d in SplitList(value))
                                if (IPAddress.TryParse(d, out var ip)) dns.Add(ip);
                            break;
                        // An invalid or non-positive MTU sets mtu back to null, even if an earlier
                        // line set a valid value.
                        case "mtu":        mtu = int.TryParse(value, out var m) && m > 0 ? m : null; break;
                    }
                    break;
                case "peer":
                    switch (key)
                    {
                        case "publickey":           peerPub   = value; break;
                        case "presharedkey":        psk       = value; break;
                        case "endpoint":            endpoint  = value; break;
                        case "allowedips":          allowed.AddRange(SplitList(value)); break;
                        case "persistentkeepalive": keepalive = int.TryParse(value, out var k) && k > 0 ? k : null; break;
                    }
                    break;
            }
        }

        // The fields required to build an endpoint are checked in order, so the first missing one
        // is reported.
        if (string.IsNullOrWhiteSpace(privKey)) throw new FormatException("wg-quick: [Interface] PrivateKey missing.");
        if (addresses.Count == 0)               throw new FormatException("wg-quick: [Interface] Address missing.");
        if (string.IsNullOrWhiteSpace(peerPub)) throw new FormatException("wg-quick: [Peer] PublicKey missing.");
        if (string.IsNullOrWhiteSpace(endpoint)) throw new FormatException("wg-quick: [Peer] Endpoint missing.");

        if (!TrySplitEndpoint(endpoint, out var host, out var port))
            throw new FormatException($"wg-quick: [Peer] Endpoint '{endpoint}' is not host:port.");

        // With no AllowedIPs the peer defaults to routing all IPv4.
        return new WgQuickProfile(
            privKey, addresses, dns, mtu, peerPub, psk, host, port,
            allowed.Count > 0 ? allowed : ["0.0.0.0/0"],
            keepalive);
    }

    /// <summary>
    /// Splits an endpoint string of the form `host:port` or `[ipv6-host]:port`
    /// into its parts. Anything that doesn't fit (no colon, non-numeric port,
    /// out of [1, 65535]) returns false.
    /// </summary>
    public static bool TrySplitEndpoint(string endpoint, out string host, out int port)
    {
        host = "";
        port = 0;
        var value = endpoint.Trim();
        if (value.Length == 0) return false;

        if (value.StartsWith('['))
        {
            var closeBracket = value.IndexOf(']');
            // This rejects "[]" and any bracket not followed directly by ':'. Example:
            // "[2001:db8::1]:51820" gives host "2001:db8::1" and port 51820.
            if (closeBracket <= 1 || closeBracket + 1 >= value.Length || value[closeBracket + 1] != ':')
                return false;
            host = value[1..closeBracket];
            return int.TryParse(value[(closeBracket + 2)..], out port)
                && port is > 0 and <= 65535;
        }

        // The last colon separates the port, so "host:51820" gives host "host".
        var colon = value.LastIndexOf(':');
        // This rejects an empty host (colon at index 0) and an empty port (trailing colon).
        if (colon <= 0 || colon == value.Length - 1) return false;
        host = value[..colon];
        return int.TryParse(value[(colon + 1)..], out port)
            && port is > 0 and <= 65535;
    }

    private static IEnumerable<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Returns the subset of <paramref name="cidrs"/> whose address family is
    /// allowed by the current tunnel mode. With <paramref name="includeIpv6"/> = false,
    /// every IPv6 prefix is dropped from the list. Bare addresses get a
    /// /32 or /128 prefix length.
    /// </summary>
    private static List<string> FilterFamilies(IReadOnlyList<string> cidrs, bool includeIpv6)
    {
        var result = new List<string>();
        foreach (var cidr in cidrs)
        {
            var slash = cidr.IndexOf('/');
            var ipText = slash < 0 ? cidr : cidr[..slash];
            // Entries whose address part does not parse are dropped without error. Text after the
            // slash is kept unchanged.
            if (!IPAddress.TryParse(ipText, out var ip)) continue;
            bool isV6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            if (isV6 && !includeIpv6) continue;
            if (ip.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) continue;
            result.Add(slash < 0 ? $"{cidr}/{(ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}" : cidr);
        }
        return result;
    }
}
