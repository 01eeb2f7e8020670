using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evvanex.Core.Stealth;

namespace Evvanex.Core.Security;

/// <summary>
/// Checks every value a pipe client hands the privileged service before any tunnel, route or
/// filter is touched. A refusal is an <see cref="ArgumentException"/> (or the
/// <see cref="FormatException"/> of a profile that does not parse), which the pipe session
/// answers as <c>invalid_params</c>.
/// </summary>
public static class ServiceRequestValidator
{
    /// <summary>
    /// Lengths are in characters, not bytes.
    /// </summary>
    private const int MaxWgQuickLength = 64 * 1024;
    private const int MaxPemLength = 64 * 1024;
    private const int MaxHostLength = 253;
    private const int MaxSplitApps = 256;
    private const int MaxAppPathLength = 1024;

    /// <summary>A wg-quick profile of sane size that has everything a tunnel needs.</summary>
    public static void ValidateWgQuick(string? wgQuick)
    {
        if (string.IsNullOrWhiteSpace(wgQuick))
            throw new ArgumentException("The WireGuard profile is empty.");
        if (wgQuick.Length > MaxWgQuickLength)
            throw new ArgumentException("The WireGuard profile is too large.");
        if (wgQuick.Contains('\0'))
            throw new ArgumentException("The WireGuard profile contains a NUL character.");
        // Called only for its FormatException on a bad profile; the parsed result is not kept.
        WireGuardSingBoxConfigBuilder.ParseWgQuick(wgQuick);
    }

    /// <summary>A host name or IP literal that RAS can dial and a certificate can name.</summary>
    public static void ValidateIkev2ServerAddress(string? serverAddress) =>
        ValidateHost(serverAddress, "IKEv2 server address");

    /// <summary>
    /// Parses at most <paramref name="maxCount"/> IP literals; with <paramref name="ipv4Only"/> an
    /// IPv6 entry is refused. A missing list is an empty one.
    /// </summary>
    public static IReadOnlyList<IPAddress> ParseIpList(
        IReadOnlyList<string>? values, string what, int maxCount, bool ipv4Only)
    {
        if (values is null)
            return [];
        // The count is checked before any entry is parsed.
        if (values.Count > maxCount)
            throw new ArgumentException($"Too many entries for {what} ({values.Count}, at most {maxCount}).");

        var result = new List<IPAddress>(values.Count);
        foreach (var value in values)
        {
            // A null entry is read as "" and fails as not an IP address.
            if (!IPAddress.TryParse(value?.Trim() ?? "", out var ip)
                || ip.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
                throw new ArgumentException($"The {what} '{value}' is not an IP address.");
            if (ipv4Only && ip.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException($"The {what} '{value}' is not an IPv4 address.");
            result.Add(ip);
        }
        return result;
    }

    /// <summary>
    /// A dotted-quad IPv4 unicast address. It becomes a route pin and a filter permit, so
    /// "this network", multicast, reserved and broadcast addresses are refused.
    /// </summary>
    public static IPAddress ParseServerIpv4(string? value, string what)
    {
        var text = value?.Trim() ?? "";
        // IPAddress.TryParse also takes "1.2" or "0x7f.1"; only the canonical spelling is accepted.
        if (!IPAddress.TryParse(text, out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork
            || ip.ToString() != text)
            throw new ArgumentException($"The {what} '{value}' is not an IPv4 address.");

        // Refuses first octet 0 and 224 and above, which covers multicast, reserved and
        // 255.255.255.255. Loopback and private addresses are accepted.
        var first = ip.GetAddressBytes()[0];
        if (first == 0 || first >= 224)
            throw new ArgumentException($"The {what} {ip} is not a unicast host address.");
        return ip;
    }

    /// <summary>Free text bounded in length and free of control characters.</summary>
    public static void ValidateText(string? value, string what, bool required, int maxLength)
    {
        // Empty counts as missing. Whitespace-only text is not empty and passes when short enough.
        if (string.IsNullOrEmpty(value))
        {
            if (required)
                throw new ArgumentException($"The {what} is missing.");
            return;
        }
        if (value.Length > maxLength)
            throw new ArgumentException($"The {what} is too long (at most {maxLength} characters).");
        if (value.Any(char.IsControl))
            throw new ArgumentException($"The {what} contains a control character.");
    }

    /// <summary>
    /// Parses the server certificate PEM and checks that it names <paramref name="serverAddress"/>.
    /// The caller owns (disposes) the returned certificate.
    /// </summary>
    public static X509Certificate2 ValidateIkev2Certificate(string? pem, string serverAddress)
    {
        if (string.IsNullOrWhiteSpace(pem))
            throw new ArgumentException("The IKEv2 server certificate is missing.");
        if (pem.Length > MaxPemLength)
            throw new ArgumentException("The IKEv2 server certificate is too large.");

        X509Certificate2 cert;
        try
        {
            cert = X509Certificate2.CreateFromPem(pem);
        }
        catch (CryptographicException ex)
        {
            throw new ArgumentException("The IKEv2 server certificate is not a valid PEM certificate.", ex);
        }

        // The certificate is disposed on refusal; on success the caller owns it. serverAddress
        // must be non-null here.
        if (!cert.MatchesHostname(serverAddress.Trim()))
        {
            cert.Dispose();
            throw new ArgumentException($"The IKEv2 server certificate does not name {serverAddress}.");
        }
        return cert;
    }

    /// <summary>Every field that ends up in the sing-box outbound.</summary>
    public static void ValidateStealthLease(StealthLeaseParams? lease)
    {
        if (lease is null)
            throw new ArgumentException("The Stealth lease is missing.");

        ValidateHost(lease.ServerHost, "Stealth server host");
        // Guid.TryParse also accepts formats without hyphens or with braces.
        if (!Guid.TryParse(lease.VlessUuid, out _))
            throw new ArgumentException("The VLESS id is not a UUID.");
        ValidateText(lease.Hy2Password, "Hysteria2 password", true, 256);
        ValidatePort(lease.RealityPort, "REALITY port");
        ValidatePort(lease.Hysteria2Port, "Hysteria2 port");

        // REALITY keys are X25519 public keys in unpadded base64url.
        var key = lease.RealityPublicKey ?? "";
        // 32 bytes in unpadded base64 take exactly 43 characters; the decoded length is checked as
        // well.
        if (key.Length != 43 || !Base64Url.IsValid(key, out var keyBytes) || keyBytes != 32)
            throw new ArgumentException("The REALITY public key is not a 32-byte base64url key.");

        var shortId = lease.RealityShortId ?? "";
        // Even length from 2 to 16 hex digits is 1 to 8 bytes: "0a1b" is 2 bytes.
        if (shortId.Length is 0 or > 16 || shortId.Length % 2 != 0 || !shortId.All(char.IsAsciiHexDigit))
            throw new ArgumentException("The REALITY short id is not 1 to 8 hex bytes.");

        ValidateHost(lease.RealitySni, "REALITY server name");
        ValidateHost(lease.Hysteria2ServerName, "Hysteria2 server name");
    }

    /// <summary>
    /// No spec is fine. Otherwise a bounded list of full Windows paths to executables, since each
    /// one becomes a sing-box process_path rule.
    /// </summary>
    public static void ValidateSplit(SplitTunnelSpec? split)
    {
        if (split is null)
            return;
        if (split.AppPaths is null)
            throw new ArgumentException("The split-tunnel program list is missing.");
        if (split.AppPaths.Count > MaxSplitApps)
            throw new ArgumentException($"Too many split-tunnel programs (at most {MaxSplitApps}).");

        foreach (var path in split.AppPaths)
        {
            ValidateText(path, "split-tunnel program path", true, MaxAppPathLength);
            // Drive-rooted only: Path.IsPathFullyQualified answers for the OS the check runs on.
            var rooted = path.Length > 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\';
            // The search starts after the drive so its own colon is allowed; any later colon, such
            // as a stream suffix, is refused.
            if (!rooted || path.IndexOfAny(['/', '"', '<', '>', '|', '?', '*'], 3) >= 0 || path.IndexOf(':', 2) >= 0)
                throw new ArgumentException($"The split-tunnel program '{path}' is not a full Windows path.");
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"The split-tunnel program '{path}' is not an .exe.");
        }
    }

    public static void ValidatePort(int port, string what)
    {
        if (port is < 1 or > 65535)
            throw new ArgumentException($"The {what} {port} is out of range.");
    }

    private static void ValidateHost(string? value, string what)
    {
        ValidateText(value, what, true, MaxHostLength);
        // The value is non-null because ValidateText with required throws on null or empty. Basic
        // and Unknown host kinds are refused.
        if (Uri.CheckHostName(value!.Trim()) is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
            throw new ArgumentException($"The {what} '{value}' is not a host name or IP address.");
    }
}
