/*
 * Builds the sing-box JSON for one Stealth start in three steps: it picks the single proxy
 * outbound from the transport, builds the route rules and lets SingBoxSplitRules append program
 * rules, then wraps both with DNS, the tun and probe inbounds and a direct outbound. OutboundTag
 * ties the pieces together: it names the proxy outbound and is referenced by the probe rule, the
 * route's final and the DNS server's detour. The route must be finished, split rules included,
 * before the root object takes it, because in include mode Apply rewrites the route's final to
 * "direct".
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evvanex.Core.Stealth;

/// <summary>
/// Builds the sing-box config for the Stealth slot: one VLESS+REALITY or Hysteria2 outbound from
/// the lease, dialled at the already-resolved server IP, behind the same tun inbound, probe
/// inbound (127.0.0.1:17890, user "probe") and route conventions as
/// <see cref="WireGuardSingBoxConfigBuilder"/>.
/// </summary>
public static class StealthConfigBuilder
{
    /// <summary>
    /// Every reference to the proxy outbound uses this constant, so the outbound tag and the places
    /// that route to it cannot drift apart.
    /// </summary>
    public const string OutboundTag = "proxy";

    private const int TunMtu = 1400;

    // No DNS comes with a Stealth lease; queries are sent through the tunnel to this resolver.
    private const string RemoteDns = "1.1.1.1";

    /// <summary>A fresh password for the probe inbound, one per sing-box start.</summary>
    public static string NewProbePassword() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// serverIp is dialled as given, so the server name is never resolved inside sing-box.
    /// probePassword is expected from NewProbePassword for this start. A null or disabled split
    /// adds no rules. An unknown transport throws ArgumentException before anything else is built.
    /// </summary>
    public static string Build(StealthTransport transport,
                               StealthLeaseParams lease,
                               string serverIp,
                               string probePassword,
                               SplitTunnelSpec? split = null)
    {
        // Only the lease fields of the chosen transport are read: Reality uses RealityPort,
        // VlessUuid, RealitySni, RealityPublicKey and RealityShortId, while Hysteria2 uses
        // Hysteria2Port, Hy2Password and Hysteria2ServerName. The other transport's fields are
        // ignored.
        var outbound = transport switch
        {
            StealthTransport.Reality => new JsonObject
            {
                ["type"]        = "vless",
                ["tag"]         = OutboundTag,
                ["server"]      = serverIp,
                ["server_port"] = lease.RealityPort,
                ["uuid"]        = lease.VlessUuid,
                ["flow"]        = "xtls-rprx-vision",
                ["tls"]         = new JsonObject
                {
                    ["enabled"]     = true,
                    ["server_name"] = lease.RealitySni,
                    // REALITY needs a browser-like ClientHello.
                    ["utls"]        = new JsonObject
                    {
                        ["enabled"]     = true,
                        ["fingerprint"] = "chrome",
                    },
                    ["reality"]     = new JsonObject
                    {
                        ["enabled"]    = true,
                        ["public_key"] = lease.RealityPublicKey,
                        ["short_id"]   = lease.RealityShortId,
                    },
                },
            },
            StealthTransport.Hysteria2 => new JsonObject
            {
                ["type"]        = "hysteria2",
                ["tag"]         = OutboundTag,
                ["server"]      = serverIp,
                ["server_port"] = lease.Hysteria2Port,
                ["password"]    = lease.Hy2Password,
                ["tls"]         = new JsonObject
                {
                    ["enabled"]     = true,
                    ["server_name"] = lease.Hysteria2ServerName,
                    ["alpn"]        = new JsonArray("h3"),
                },
            },
            _ => throw new ArgumentException($"Unknown Stealth transport {transport}."),
        };

        // sing-box applies route rules in order, first match first. Sniff comes first so that the
        // protocol "dns" match can see DNS traffic and hijack it. The probe rule pins probe-in to
        // the proxy before any program rule can send it direct. Private destinations go direct
        // ahead of the split rules.
        var route = new JsonObject
        {
            ["rules"] = new JsonArray(
                new JsonObject { ["action"] = "sniff" },
                new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
                // The egress-IP probe must leave through the same outbound as the tun.
                new JsonObject
                {
                    ["inbound"]  = new JsonArray("probe-in"),
                    ["outbound"] = OutboundTag,
                },
                new JsonObject
                {
                    ["ip_is_private"] = true,
                    ["outbound"]      = "direct",
                }),
            ["final"]                   = OutboundTag,
            ["auto_detect_interface"]   = true,
            ["default_domain_resolver"] = "remote-dns",
        };
        // The split rules land after the four rules above. In bypass mode, listing "C:\a.exe" adds
        // one rule that sends that program direct, and final stays the proxy. In include mode the
        // listed programs go to the proxy and final becomes "direct", so every unlisted program
        // bypasses the tunnel.
        SingBoxSplitRules.Apply(route, split, OutboundTag);

        // The only DNS server is tagged "remote-dns", which matches the route's
        // default_domain_resolver. Its detour through the proxy makes queries travel inside the
        // tunnel. The probe inbound listens on loopback only and accepts just the "probe" user
        // with this start's password. The "direct" outbound is the target named by the
        // private-address rule and the split rules.
        var root = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"]     = "info",
                ["timestamp"] = true,
            },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject
                    {
                        ["tag"]    = "remote-dns",
                        ["type"]   = "udp",
                        ["server"] = RemoteDns,
                        ["detour"] = OutboundTag,
                    }),
                ["final"]    = "remote-dns",
                ["strategy"] = "prefer_ipv4",
            },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"]           = "tun",
                    ["tag"]            = "tun-in",
                    ["interface_name"] = "evvanex-sb0",
                    ["address"]        = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                    ["mtu"]            = TunMtu,
                    ["auto_route"]     = true,
                    ["strict_route"]   = true,
                },
                new JsonObject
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
                }),
            ["outbounds"] = new JsonArray(
                outbound,
                new JsonObject
                {
                    ["type"]            = "direct",
                    ["tag"]             = "direct",
                    ["connect_timeout"] = "5s",
                }),
            ["route"] = route,
        };

        // Returns indented text. Nothing is written to disk here.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
