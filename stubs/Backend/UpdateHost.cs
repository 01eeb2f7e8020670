// Stand-in for the EvvaNex update host: serves the release manifest and installer files it builds and hashes itself, over https.
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evvanex.Backend;

/// <summary>
/// The releases come from --update-releases (default updates.json): version, whether it is critical,
/// the file version stamped into its installer (defaults to the version) and whether the download
/// arrives damaged. Each installer is a small PE whose file version the updater can read; the
/// manifest carries its real size and SHA-256.
/// </summary>
internal static class UpdateHost
{
    internal sealed record ReleaseSpec(string Version, bool Critical = false, string? InstallerVersion = null, bool Damaged = false);

    private sealed record Package(ReleaseSpec Spec, byte[] Bytes, string Sha256);

    /// <summary>
    /// Every https address of the server uses one self-signed certificate for 127.0.0.1/localhost,
    /// written as PEM to --update-cert (default update-host.crt beside the program) so a run can trust it.
    /// </summary>
    public static void UseSelfSignedCertificate(WebApplicationBuilder builder)
    {
        var urls = builder.Configuration["urls"];
        if (urls is not null && !urls.Contains("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Round-trip through PKCS#12 so the key is usable by every TLS stack, not only in memory.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        var pemPath = builder.Configuration["update-cert"] ?? Path.Combine(AppContext.BaseDirectory, "update-host.crt");
        File.WriteAllText(pemPath, certificate.ExportCertificatePem());
        Console.WriteLine($"[updates] https certificate written to {Path.GetFullPath(pemPath)}");

        builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
    }

    public static void Map(WebApplication app)
    {
        var path = app.Configuration["update-releases"] ?? Path.Combine(AppContext.BaseDirectory, "updates.json");
        var specs = System.Text.Json.JsonSerializer.Deserialize<List<ReleaseSpec>>(File.ReadAllText(path), StandInBackend.Json) ?? [];
        var packages = specs.ToDictionary(s => s.Version, Build, StringComparer.Ordinal);

        app.MapGet("/updates/vpn-win64.json", (HttpRequest r) => StandInBackend.Ok(new
        {
            releases = packages.Values.Select(p => new Dictionary<string, object>
            {
                ["version"] = p.Spec.Version,
                ["url"] = $"{r.Scheme}://{r.Host}/updates/EvvanexVpnSetup-{p.Spec.Version}.exe",
                ["releasedAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"),
                ["sha256"] = p.Sha256,
                ["size"] = p.Bytes.LongLength,
                ["critical"] = p.Spec.Critical,
            }),
        }));

        app.MapGet("/updates/EvvanexVpnSetup-{version}.exe", (string version) =>
        {
            if (!packages.TryGetValue(version, out var p))
            {
                return Results.NotFound();
            }

            var body = p.Bytes;
            if (p.Spec.Damaged)
            {
                // Same length, one byte off: only the hash can tell.
                body = (byte[])body.Clone();
                body[^1] ^= 0xFF;
            }

            return Results.Bytes(body, "application/octet-stream");
        });
    }

    private static Package Build(ReleaseSpec spec)
    {
        var fileVersion = spec.InstallerVersion ?? spec.Version;
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("EvvanexVpnSetup"), typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [fileVersion]));
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyTitleAttribute).GetConstructor([typeof(string)])!, ["EvvaNex VPN Setup (stand-in)"]));
        assembly.DefineDynamicModule("EvvanexVpnSetup").DefineType("Setup", TypeAttributes.Public).CreateType();
        using var stream = new MemoryStream();
        assembly.Save(stream);
        var bytes = stream.ToArray();
        Console.WriteLine($"[updates] release {spec.Version}: installer file version {fileVersion}, {bytes.Length} bytes");
        return new Package(spec, bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
}
