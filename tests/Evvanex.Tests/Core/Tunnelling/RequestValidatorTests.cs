/*
 * Covers ServiceRequestValidator, the field-by-field checks on tunnel requests. Every named case
 * in Refused must throw ArgumentException or FormatException. Well_formed_requests_pass runs
 * matching good inputs that must not throw. The WireGuard text and stealth lease come from
 * TunnelConfigTests, and each refused lease case changes one field of that lease with a with
 * expression. A self-signed ECDSA certificate for vpn.example.test backs the IKEv2 certificate
 * checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evvanex.Core.Security;
using Evvanex.Core.Stealth;
using static Evvanex.Tests.Core.Tunnelling.TunnelConfigTests;

namespace Evvanex.Tests.Core.Tunnelling;

public sealed class RequestValidatorTests
{
    /// <summary>
    /// Lazy, so the key and certificate are built once, only when a certificate case first runs,
    /// and shared by refused and accepted cases.
    /// </summary>
    private static readonly Lazy<string> Pem = new(() =>
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=vpn.example.test", key, HashAlgorithmName.SHA256);
        // The host goes into a SAN DNS entry as well as the subject CN.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("vpn.example.test");
        request.CertificateExtensions.Add(san.Build());
        // Valid from a day in the past, so it is already valid when the test runs, and for 30 days
        // ahead.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return cert.ExportCertificatePem();
    });

    /// <summary>
    /// Each entry breaks one thing in an otherwise valid input; the keys double as the theory's
    /// case names.
    /// </summary>
    private static readonly Dictionary<string, Action> Refused = new()
    {
        ["wg empty"] = () => ServiceRequestValidator.ValidateWgQuick(" "),
        ["wg too large"] = () => ServiceRequestValidator.ValidateWgQuick(WgQuick + new string('#', 70_000)),
        ["wg without peer key"] = () => ServiceRequestValidator.ValidateWgQuick(WgQuick.Replace("PublicKey", "#")),
        ["ike host"] = () => ServiceRequestValidator.ValidateIkev2ServerAddress("vpn example"),
        ["ip list entry"] = () => ServiceRequestValidator.ParseIpList(["198.51.100.1", "host"], "x", 4, false),
        ["ip list length"] = () => ServiceRequestValidator.ParseIpList(["198.51.100.1", "198.51.100.2"], "x", 1, false),
        ["ip list v6"] = () => ServiceRequestValidator.ParseIpList(["2001:db8::1"], "x", 4, true),
        ["server v6"] = () => ServiceRequestValidator.ParseServerIpv4("2001:db8::1", "x"),
        ["server short form"] = () => ServiceRequestValidator.ParseServerIpv4("198.51.1", "x"),
        ["server this-network"] = () => ServiceRequestValidator.ParseServerIpv4("0.1.2.3", "x"),
        ["server multicast"] = () => ServiceRequestValidator.ParseServerIpv4("224.0.0.1", "x"),
        ["server broadcast"] = () => ServiceRequestValidator.ParseServerIpv4("255.255.255.255", "x"),
        ["text missing"] = () => ServiceRequestValidator.ValidateText(null, "x", true, 8),
        ["text long"] = () => ServiceRequestValidator.ValidateText("123456789", "x", false, 8),
        ["text control"] = () => ServiceRequestValidator.ValidateText("a\nb", "x", false, 8),
        ["cert garbage"] = () => ServiceRequestValidator.ValidateIkev2Certificate("-----BEGIN CERTIFICATE-----\nAAAA\n-----END CERTIFICATE-----", "vpn.example.test"),
        ["cert other host"] = () => ServiceRequestValidator.ValidateIkev2Certificate(Pem.Value, "other.example.test"),
        ["lease missing"] = () => ServiceRequestValidator.ValidateStealthLease(null),
        ["lease uuid"] = () => ServiceRequestValidator.ValidateStealthLease(Lease with { VlessUuid = "not-a-uuid" }),
        ["lease key"] = () => ServiceRequestValidator.ValidateStealthLease(Lease with { RealityPublicKey = "c2hvcnQ" }),
        ["lease short id"] = () => ServiceRequestValidator.ValidateStealthLease(Lease with { RealityShortId = "abc" }),
        ["lease port"] = () => ServiceRequestValidator.ValidateStealthLease(Lease with { Hysteria2Port = 0 }),
        ["lease sni"] = () => ServiceRequestValidator.ValidateStealthLease(Lease with { RealitySni = "a b" }),
        ["split relative"] = () => ServiceRequestValidator.ValidateSplit(new(true, true, [@"game\game.exe"])),
        ["split not exe"] = () => ServiceRequestValidator.ValidateSplit(new(true, false, [@"C:\Games\run.bat"])),
        ["split stream"] = () => ServiceRequestValidator.ValidateSplit(new(true, false, [@"C:\a.txt:b.exe"])),
        ["split too many"] = () => ServiceRequestValidator.ValidateSplit(new(true, true, Enumerable.Repeat(@"C:\a.exe", 257).ToArray())),
        ["port"] = () => ServiceRequestValidator.ValidatePort(65536, "x"),
    };

    public static TheoryData<string> RefusedCases => new(Refused.Keys);

    [Theory]
    [MemberData(nameof(RefusedCases))]
    public void Refusals_are_invalid_params(string name)
    {
        // Record.Exception returns null when nothing throws; the failure message then says
        // "accepted".
        var ex = Record.Exception(Refused[name]);
        // IpcServerSession answers exactly these two as invalid_params.
        Assert.True(ex is ArgumentException or FormatException, $"{name}: {ex?.GetType().Name ?? "accepted"}");
    }

    [Fact]
    public void Well_formed_requests_pass()
    {
        ServiceRequestValidator.ValidateWgQuick(WgQuick);
        ServiceRequestValidator.ValidateIkev2ServerAddress("vpn.example.test");
        // Spaces around an entry are trimmed, and IPv6 passes when the flag is false.
        Assert.Equal(2, ServiceRequestValidator.ParseIpList(["198.51.100.1", " 2001:db8::1 "], "x", 2, false).Count);
        // Null yields an empty list, not an error.
        Assert.Empty(ServiceRequestValidator.ParseIpList(null, "x", 2, true));
        Assert.Equal("198.51.100.7", ServiceRequestValidator.ParseServerIpv4(" 198.51.100.7 ", "x").ToString());
        ServiceRequestValidator.ValidateText(null, "x", false, 8);
        // Host matching ignores case; the returned certificate is disposed by the using.
        using (var cert = ServiceRequestValidator.ValidateIkev2Certificate(Pem.Value, "VPN.example.test"))
            Assert.Equal("CN=vpn.example.test", cert.Subject);
        ServiceRequestValidator.ValidateStealthLease(Lease);
        ServiceRequestValidator.ValidateSplit(null);
        // The .exe check ignores case, and spaces in the path are accepted.
        ServiceRequestValidator.ValidateSplit(new(true, false, [@"C:\Program Files\App\app.EXE"]));
        // 1 is accepted as the lowest port.
        ServiceRequestValidator.ValidatePort(1, "x");
    }
}
