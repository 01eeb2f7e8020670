/*
 * Exercises the config builders with no network. Ipv4LanBypassRoutes splits IPv4 prefixes around
 * LAN ranges. WireGuardSingBoxConfigBuilder and StealthConfigBuilder emit JSON for WireGuard and
 * for the stealth transports. The wg-quick helpers pull out DNS lines, the peer endpoint host and
 * a guessed internal resolver. WgQuick and Lease are internal so RequestValidatorTests can reuse
 * the same valid inputs.
 */
using System.Buffers.Text;
using System.Net;
using System.Text.Json.Nodes;
using Evvanex.Core;
using Evvanex.Core.Routing;
using Evvanex.Core.Stealth;
using Evvanex.Core.WgQuick;

namespace Evvanex.Tests.Core.Tunnelling;

// Addresses here are data for prefix arithmetic and config text; nothing connects to them.
public sealed class TunnelConfigTests
{
    /// <summary>
    /// A complete two-section config: an interface with IPv4 and IPv6 addresses and one DNS server,
    /// and a peer with a host-name endpoint and full-tunnel AllowedIPs.
    /// </summary>
    internal const string WgQuick = """
        [Interface]
        PrivateKey = cHJpdmF0ZWtleXByaXZhdGVrZXlwcml2YXRla2V5MDA=
        Address = 10.8.0.5/24, fd00::5/128
        DNS = 10.8.0.1
        [Peer]
        PublicKey = cHVibGlja2V5cHVibGlja2V5cHVibGlja2V5cHVibDA=
        Endpoint = vpn.example.test:51820
        AllowedIPs = 0.0.0.0/0, ::/0
        """;

    /// <summary>
    /// The Reality public key is the bytes 1 to 32 in base64url, a 32-byte key. The other strings
    /// are what the stealth tests compare against.
    /// </summary>
    internal static readonly StealthLeaseParams Lease = new(
        "node.example.test", "3f2c6a9e-8d1b-4c7a-9e0f-1a2b3c4d5e6f", "hy2-secret",
        443, Base64Url.EncodeToString(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()), "a1b2c3d4", "www.example.test",
        8443, "node.example.test");

    private static uint U(string ip) => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes()));

    [Fact]
    public void Default_route_leaves_lan_multicast_and_broadcast_off_the_tunnel_and_pins_dns()
    {
        // Input is the default route plus the tunnel subnet. The resolvers mix a private IPv4, an
        // IPv6 and a public IPv4 address.
        var routes = Ipv4LanBypassRoutes.BuildTunnelRoutes(
            [new Ipv4Cidr(0, 0), new Ipv4Cidr(U("10.8.0.0"), 24)],
            [IPAddress.Parse("192.168.7.53"), IPAddress.Parse("fd00::53"), IPAddress.Parse("9.9.9.9")]);

        // A route covers ip when building a CIDR from ip at that route's prefix length gives back
        // the route itself.
        int Covering(string ip) => routes.Count(r => new Ipv4Cidr(U(ip), r.PrefixLength) == r);
        foreach (var onTunnel in new[] { "0.0.0.1", "9.255.255.255", "11.0.0.0", "172.15.255.255", "172.32.0.0",
                     "169.253.0.1", "192.167.255.255", "223.255.255.255", "240.0.0.1", "255.255.255.254" })
            Assert.Equal(1, Covering(onTunnel));
        // Addresses inside 10/8, 172.16/12, 192.168/16, 169.254/16 and 224/4, and the broadcast
        // address, get no route.
        foreach (var bypassed in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.255", "192.168.1.1",
                     "169.254.10.10", "224.0.0.251", "239.255.255.250", "255.255.255.255" })
            Assert.Equal(0, Covering(bypassed));

        // Explicit prefixes and IPv4 resolvers stay on the tunnel even inside a bypassed range.
        Assert.Contains(new Ipv4Cidr(U("10.8.0.0"), 24), routes);
        Assert.Contains(new Ipv4Cidr(U("192.168.7.53"), 32), routes);
        Assert.Contains(new Ipv4Cidr(U("9.9.9.9"), 32), routes);
        // No route appears twice.
        Assert.Equal(routes.Count, routes.Distinct().Count());
    }

    [Fact]
    public void Routes_without_a_default_route_come_back_unchanged()
    {
        Ipv4Cidr[] allowed = [new(U("10.8.0.0"), 24), new(U("198.51.100.0"), 24)];
        var routes = Ipv4LanBypassRoutes.BuildTunnelRoutes(allowed, [IPAddress.Parse("10.8.0.1")]);
        Assert.Equal(allowed, routes);
    }

    /// <summary>
    /// In bypass mode, listed programs go direct while the rest falls to wg-ep; include mode is the
    /// reverse. With split off there is no program rule and everything goes to wg-ep.
    /// </summary>
    [Theory]
    [InlineData(true, true, "direct", "wg-ep")]
    [InlineData(true, false, "wg-ep", "direct")]
    [InlineData(false, false, null, "wg-ep")]
    public void Split_rules_route_listed_programs_by_mode(bool enabled, bool bypass, string? programsTo, string final)
    {
        var apps = new[] { @"C:\Program Files\Game\game.exe", @"D:\Tools\tool.exe" };
        var json = WireGuardSingBoxConfigBuilder.Build(WireGuardSingBoxConfigBuilder.ParseWgQuick(WgQuick),
            IPAddress.Parse("198.51.100.7"), "pw", new SplitTunnelSpec(enabled, bypass, apps));

        var route = JsonNode.Parse(json)!["route"]!;
        var rules = route["rules"]!.AsArray();
        // SingleOrDefault also fails the test if more than one rule matches by process path.
        var programRule = rules.SingleOrDefault(r => r!["process_path"] is not null);
        Assert.Equal(final, (string?)route["final"]);
        Assert.Equal(programsTo, (string?)programRule?["outbound"]);
        if (programRule is not null)
        {
            Assert.Equal(apps, programRule["process_path"]!.AsArray().Select(p => (string?)p));
            // The probe and private-destination rules still win over a program match.
            Assert.Same(programRule, rules[^1]);
        }
    }

    [Theory]
    [InlineData(StealthTransport.Reality, "vless", 443)]
    [InlineData(StealthTransport.Hysteria2, "hysteria2", 8443)]
    public void Stealth_config_has_the_lease_outbound_behind_tun_and_probe(StealthTransport transport, string type, int port)
    {
        // Each call makes a new random password, so two in a row differ.
        var password = StealthConfigBuilder.NewProbePassword();
        Assert.NotEqual(password, StealthConfigBuilder.NewProbePassword());
        // The server is passed as an IP, and the outbound uses it in place of the lease's host
        // name.
        var root = JsonNode.Parse(StealthConfigBuilder.Build(transport, Lease, "198.51.100.7", password,
            split: new SplitTunnelSpec(true, true, [@"C:\a\b.exe"])))!;

        // The lease outbound is first in the list.
        var outbound = root["outbounds"]![0]!;
        Assert.Equal(type, (string?)outbound["type"]);
        Assert.Equal("198.51.100.7", (string?)outbound["server"]);
        // The port comes from the lease: 443 for Reality, Hysteria2Port 8443 for Hysteria2.
        Assert.Equal(port, (int)outbound["server_port"]!);
        var tls = outbound["tls"]!;
        if (transport == StealthTransport.Reality)
        {
            Assert.Equal(Lease.VlessUuid, (string?)outbound["uuid"]);
            // Reality takes its server name from the lease's SNI field, while Hysteria2 uses the
            // node host.
            Assert.Equal("www.example.test", (string?)tls["server_name"]);
            Assert.Equal(Lease.RealityPublicKey, (string?)tls["reality"]!["public_key"]);
            Assert.Equal("a1b2c3d4", (string?)tls["reality"]!["short_id"]);
        }
        else
        {
            Assert.Equal("hy2-secret", (string?)outbound["password"]);
            Assert.Equal("node.example.test", (string?)tls["server_name"]);
        }

        var probe = root["inbounds"]!.AsArray().Single(i => (string?)i!["tag"] == "probe-in")!;
        // The probe inbound listens only on loopback port 17890, as user "probe" with the password
        // passed to Build.
        Assert.Equal(("127.0.0.1", 17890), ((string?)probe["listen"], (int)probe["listen_port"]!));
        Assert.Equal(("probe", password), ((string?)probe["users"]![0]!["username"], (string?)probe["users"]![0]!["password"]));
        var route = root["route"]!;
        Assert.Equal("proxy", (string?)route["final"]);
        // Traffic from probe-in always goes to proxy.
        Assert.Contains(route["rules"]!.AsArray(), r => (string?)r!["inbound"]?[0] == "probe-in" && (string?)r["outbound"] == "proxy");
        // The first DNS server is reached through proxy.
        Assert.Equal("proxy", (string?)root["dns"]!["servers"]![0]!["detour"]);
        // Here the last rule is the program rule from the bypass split, sending the listed program
        // direct.
        Assert.Equal("direct", (string?)route["rules"]!.AsArray()[^1]!["outbound"]);
    }

    [Fact]
    public void Dns_lines_are_lifted_out_with_their_addresses()
    {
        // Two DNS lines: one with a host name and a trailing comment, one lower case with no
        // spaces that repeats 10.8.0.1.
        var lines = new List<string>
        {
            "[Interface]", "DNS = 10.8.0.1, fd00::1, corp.example.test # resolvers", "Address = 10.8.0.5",
            "dns=10.8.0.2,10.8.0.1", "[Peer]", "Endpoint = 198.51.100.7:51820",
        };

        var dns = WgQuickDnsLineExtractor.ExtractDnsAndStripFromLines(lines);

        // Only IP literals are kept, in order of appearance and without repeats; the host name and
        // the comment are dropped.
        Assert.Equal(["10.8.0.1", "fd00::1", "10.8.0.2"], dns.Select(d => d.ToString()));
        // The list is edited in place, and every DNS line is removed whatever its case.
        Assert.Equal(["[Interface]", "Address = 10.8.0.5", "[Peer]", "Endpoint = 198.51.100.7:51820"], lines);
    }

    /// <summary>
    /// Only the Endpoint under [Peer] counts, not the one under [Interface]. IPv6 brackets and a
    /// trailing comment are removed, and a line with no port, or no line at all, yields an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("Endpoint = vpn.example.test:51820", "vpn.example.test")]
    [InlineData("Endpoint = [2001:db8::7]:51820 # v6", "2001:db8::7")]
    [InlineData("Endpoint = vpn.example.test", "")]
    [InlineData("", "")]
    public void Endpoint_host_comes_from_the_peer_section(string endpointLine, string host) =>
        Assert.Equal(host, WgQuickConfigParse.ParseEndpointHost(
            $"[Interface]\nEndpoint = wrong.example.test:1\n[Peer]\nPublicKey = k\n{endpointLine}\n"));

    [Theory]
    [InlineData("10.8.0.5", 24, "10.8.0.1")]
    [InlineData("10.2.0.2", 32, "10.2.0.1")]
    [InlineData("10.64.3.9", 10, "10.64.0.1")]
    [InlineData("10.8.0.1", 24, null)]
    [InlineData("fd00::5", 64, null)]
    public void Internal_dns_is_guessed_as_the_subnets_first_host(string host, byte prefix, string? expected) =>
        Assert.Equal(expected, WgQuickGuessInternalDns.FromTunnelIpv4Host(IPAddress.Parse(host), prefix)?.ToString());
}
