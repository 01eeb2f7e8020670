// Stand-in for the EvvaNex backend: an in-memory server for the routes EvvanexHttpApi calls
// (sign-in with password or e-mailed code, token refresh, account, regions, leases, port forwards).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Evvanex.Backend.StandInBackend;

namespace Evvanex.Backend;

public static class StandInBackend
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Builds the server; the caller starts it. Binds 127.0.0.1:5080 (and the update host's
    /// https on 127.0.0.1:5443) unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080", "https://127.0.0.1:5443");
        }

        UpdateHost.UseSelfSignedCertificate(builder);

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy;
            o.SerializerOptions.DefaultIgnoreCondition = Json.DefaultIgnoreCondition;
        });

        var cfg = builder.Configuration;
        var accountsPath = cfg["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        var state = new BackendState(
            JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsPath), Json) ?? [],
            TimeSpan.FromSeconds(cfg.GetValue("access-ttl", 3600)),
            TimeSpan.FromSeconds(cfg.GetValue("refresh-ttl", 2_592_000)),
            TimeSpan.FromSeconds(cfg.GetValue("lease-ttl", 600)));

        var app = builder.Build();
        MapVpnApi(app.MapGroup("/api/vpn"), state);
        UpdateHost.Map(app);
        return app;
    }

    internal static IResult Ok(object body) => Results.Json(body, Json);

    /// <summary>The error shape the client parses: ok=false, error code, message, and reason / account_status where they apply.</summary>
    internal static IResult Fail(int status, string error, string message, string? reason = null, string? accountStatus = null) =>
        Results.Json(new { ok = false, error, message, reason, account_status = accountStatus }, Json, statusCode: status);

    private static void MapVpnApi(RouteGroupBuilder api, BackendState s)
    {
        api.MapPost("/login/otp", (UsernameBody b) =>
        {
            var code = s.IssueOtp(b.Username?.Trim() ?? "", out var email);
            if (code == null)
            {
                return Ok(new { ok = false, message = "No account with that username" });
            }

            Console.WriteLine($"[otp] code for {b.Username} ({email}): {code}");
            return Ok(new { ok = true, message = $"We sent a code to {email}." });
        });

        api.MapPost("/login", (LoginBody b) =>
        {
            var account = s.CheckCredentials(b.Username?.Trim() ?? "", b.Password ?? "", b.Otp);
            if (account == null)
            {
                return Fail(401, "invalid_credentials", "Wrong username, password or code");
            }

            if (account.AccountType != "vpn")
            {
                return Fail(403, "wrong_account_type", "This account cannot be used with the VPN app.");
            }

            if (!account.VpnActive)
            {
                return Fail(403, "vpn_inactive", "VPN access is not active", accountStatus: account.AccountStatus);
            }

            return Ok(s.IssueTokens(account, b.DeviceId ?? ""));
        });

        api.MapPost("/refresh", (RefreshBody b) =>
        {
            var tokens = s.Refresh(b.RefreshToken ?? "", b.DeviceId ?? "");
            return tokens == null
                ? Fail(401, "invalid_refresh", "Refresh token is unknown, used or expired")
                : Ok(tokens);
        });

        api.MapGet("/account", (HttpRequest r) => s.Authorize(r) is { } a
            ? Ok(new { ok = true, username = a.Username, account_status = a.AccountStatus, vpn_access = a.VpnActive })
            : Unauthorized());

        api.MapGet("/client-info", (HttpContext c) =>
        {
            if (s.Authorize(c.Request) == null)
            {
                return Unauthorized();
            }

            var ip = c.Connection.RemoteIpAddress;
            var v4 = ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip;
            var location = v4 != null && System.Net.IPAddress.IsLoopback(v4) ? "Loopback (this machine)" : "Unknown";
            return Ok(new { ok = true, client_ip = v4?.ToString(), client_location = location });
        });

        api.MapGet("/regions", (HttpRequest r, string? protocol) =>
        {
            if (s.Authorize(r) == null)
            {
                return Unauthorized();
            }

            var regions = BackendState.RegionsFor(protocol ?? "wireguard");
            return regions == null
                ? Fail(400, "invalid_protocol", $"Unknown protocol '{protocol}'")
                : Ok(new { ok = true, regions, nearest_region = BackendState.NearestRegion });
        });

        api.MapPost("/lease", (HttpRequest r, LeaseBody b) =>
            s.Authorize(r) is { } a ? s.CreateLease(a, b, r.Host.Host) : Unauthorized());

        api.MapPost("/lease/renew", (HttpRequest r, LeaseTokenBody b) =>
            s.Authorize(r) is { } a ? s.RenewLease(a, b.LeaseToken ?? "") : Unauthorized());

        api.MapPost("/lease/release", (HttpRequest r, LeaseTokenBody b) =>
            s.Authorize(r) is { } a ? s.ReleaseLease(a, b.LeaseToken ?? "") : Unauthorized());

        api.MapGet("/port-forwards", (HttpRequest r) => s.Authorize(r) is { } a
            ? Ok(new { ok = true, forwards = a.Forwards.Values.OrderBy(f => f.Id), globally_enabled = a.ForwardingEnabled })
            : Unauthorized());

        api.MapPost("/port-forwards/create", (HttpRequest r, ForwardBody b) =>
            s.Authorize(r) is { } a ? s.SaveForward(a, null, b) : Unauthorized());

        api.MapPost("/port-forwards/update", (HttpRequest r, ForwardBody b) =>
            s.Authorize(r) is { } a ? s.SaveForward(a, b.Id, b) : Unauthorized());

        api.MapPost("/port-forwards/delete", (HttpRequest r, ForwardBody b) =>
        {
            if (s.Authorize(r) is not { } a)
            {
                return Unauthorized();
            }

            lock (s)
            {
                return a.Forwards.Remove(b.Id ?? 0)
                    ? Ok(new { ok = true })
                    : Fail(404, "not_found", "Port forward not found");
            }
        });

        api.MapPost("/port-forwards/enabled", (HttpRequest r, EnabledBody b) =>
        {
            if (s.Authorize(r) is not { } a)
            {
                return Unauthorized();
            }

            lock (s)
            {
                a.ForwardingEnabled = b.Enabled;
            }

            return Ok(new { ok = true });
        });

        static IResult Unauthorized() => Fail(401, "unauthorized", "Access token missing, unknown or expired");
    }

    private sealed record UsernameBody(string? Username);

    private sealed record LoginBody(string? Username, string? Password, string? DeviceId, string? Otp);

    private sealed record RefreshBody(string? RefreshToken, string? DeviceId);

    internal sealed record LeaseBody(string? Region, string? DeviceId, string? NodeKey, string? Protocol);

    private sealed record LeaseTokenBody(string? LeaseToken);

    internal sealed record ForwardBody(long? Id, int InternalPort, string? Protocol, bool? Enabled);

    private sealed record EnabledBody(bool Enabled);
}

public sealed class Account
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public string AccountType { get; set; } = "vpn";
    public bool VpnActive { get; set; }
    public string AccountStatus { get; set; } = "";

    [JsonIgnore] public Dictionary<long, Forward> Forwards { get; } = new();
    [JsonIgnore] public bool ForwardingEnabled { get; set; } = true;
}

public sealed record Forward(long Id, int PublicPort, int InternalPort, string Protocol, bool Enabled);

/// <summary>Everything the stand-in knows, under one lock (it is only ever a handful of requests).</summary>
internal sealed class BackendState(List<Account> accounts, TimeSpan accessTtl, TimeSpan refreshTtl, TimeSpan leaseTtl)
{
    public const string NearestRegion = "Frankfurt";

    // Which regions carry which protocol, and the nodes in each (node keys are what "save IP" pins).
    private static readonly Dictionary<string, string[]> Regions = new()
    {
        ["wireguard"] = ["Amsterdam", "Frankfurt", "London", "New York", "Tokyo"],
        ["ikev2"] = ["Amsterdam", "Frankfurt", "London"],
        ["stealth"] = ["Frankfurt", "Tokyo"],
    };

    private readonly Dictionary<string, Account> _accounts = accounts.ToDictionary(a => a.Username, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Code, DateTimeOffset Until)> _otps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, DateTimeOffset Until)> _access = new();
    private readonly Dictionary<string, (Account Account, string Device, DateTimeOffset Until)> _refresh = new();
    private readonly Dictionary<string, Lease> _leases = new();
    private readonly Dictionary<string, Node> _nodes = new();
    private long _nextLeaseId = 1;
    private long _nextForwardId = 1;

    private sealed record Lease(long Id, Account Account, string Device, Node Node, string Protocol, DateTimeOffset Until);

    private sealed record Node(string Key, string Region, int Index, string PublicKey, string CertificatePem, string CertificateSha256,
        string RealityPublicKey, string RealityShortId);

    public static string[]? RegionsFor(string protocol) => Regions.GetValueOrDefault(protocol);

    public string? IssueOtp(string username, out string email)
    {
        lock (this)
        {
            email = "";
            if (!_accounts.TryGetValue(username, out var a))
            {
                return null;
            }

            email = a.Email;
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _otps[username] = (code, DateTimeOffset.UtcNow.AddMinutes(10));
            return code;
        }
    }

    /// <summary>A code, when given, replaces the password and works once.</summary>
    public Account? CheckCredentials(string username, string password, string? otp)
    {
        lock (this)
        {
            if (!_accounts.TryGetValue(username, out var a))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(otp))
            {
                if (!_otps.TryGetValue(username, out var issued) || issued.Until < DateTimeOffset.UtcNow || issued.Code != otp)
                {
                    return null;
                }

                _otps.Remove(username);
                return a;
            }

            return a.Password == password ? a : null;
        }
    }

    public object IssueTokens(Account a, string device)
    {
        lock (this)
        {
            var access = NewToken();
            var refresh = NewToken();
            var now = DateTimeOffset.UtcNow;
            _access[access] = (a, now + accessTtl);
            _refresh[refresh] = (a, device, now + refreshTtl);
            Console.WriteLine($"[auth] tokens issued to {a.Username}, access valid {accessTtl.TotalSeconds:0}s");
            return new
            {
                ok = true,
                access_token = access,
                refresh_token = refresh,
                expires_in = (long)accessTtl.TotalSeconds,
                refresh_expires_in = (long)refreshTtl.TotalSeconds,
            };
        }
    }

    /// <summary>Refresh tokens rotate: each works once, for the device it was issued to, until it expires.</summary>
    public object? Refresh(string refreshToken, string device)
    {
        lock (this)
        {
            if (!_refresh.Remove(refreshToken, out var r) || r.Until < DateTimeOffset.UtcNow || r.Device != device)
            {
                Console.WriteLine("[auth] refresh refused: invalid_refresh");
                return null;
            }

            return IssueTokens(r.Account, device);
        }
    }

    public Account? Authorize(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        lock (this)
        {
            return _access.TryGetValue(header["Bearer ".Length..].Trim(), out var t) && t.Until > DateTimeOffset.UtcNow
                ? t.Account
                : null;
        }
    }

    public IResult CreateLease(Account a, LeaseBody b, string host)
    {
        var protocol = b.Protocol ?? "wireguard";
        var region = Regions.GetValueOrDefault(protocol)?.FirstOrDefault(r => r.Equals(b.Region, StringComparison.OrdinalIgnoreCase));
        if (region == null)
        {
            return Fail(404, "unknown_region", $"Region '{b.Region}' is not offered for {protocol}");
        }

        lock (this)
        {
            Node node;
            if (!string.IsNullOrEmpty(b.NodeKey))
            {
                if (!_nodes.TryGetValue(b.NodeKey, out var saved) || saved.Region != region)
                {
                    return Fail(409, "node_unavailable", "The saved server is no longer available", "saved_node_unavailable");
                }

                node = saved;
            }
            else
            {
                // Two nodes per region; pick the one with fewer live leases.
                node = Enumerable.Range(1, 2).Select(i => NodeFor(region, i, host))
                    .OrderBy(n => _leases.Values.Count(l => l.Node == n)).First();
            }

            // One lease per account and device: a new lease replaces the previous one.
            foreach (var old in _leases.Where(l => l.Value.Account == a && l.Value.Device == b.DeviceId).ToList())
            {
                _leases.Remove(old.Key);
            }

            var lease = new Lease(_nextLeaseId++, a, b.DeviceId ?? "", node, protocol, DateTimeOffset.UtcNow + leaseTtl);
            var token = NewToken();
            _leases[token] = lease;
            Console.WriteLine($"[lease] {lease.Id} {protocol} {region}/{node.Key} for {a.Username}, until {lease.Until:O}");
            return Ok(LeaseAnswer(lease, token, host));
        }
    }

    public IResult RenewLease(Account a, string token)
    {
        lock (this)
        {
            if (LiveLease(a, token) is not { } lease)
            {
                return Fail(404, "lease_not_found", "Lease not found");
            }

            var renewed = lease with { Until = DateTimeOffset.UtcNow + leaseTtl };
            _leases[token] = renewed;
            return Ok(new { ok = true, message = $"Lease renewed until {renewed.Until:O}" });
        }
    }

    public IResult ReleaseLease(Account a, string token)
    {
        lock (this)
        {
            if (LiveLease(a, token) == null)
            {
                return Fail(404, "lease_not_found", "Lease not found");
            }

            _leases.Remove(token);
            return Ok(new { ok = true });
        }
    }

    public IResult SaveForward(Account a, long? id, ForwardBody b)
    {
        var protocol = (b.Protocol ?? "").Trim().ToLowerInvariant();
        if (b.InternalPort is < 1 or > 65535)
        {
            return Fail(400, "invalid_port", "Internal port must be between 1 and 65535");
        }

        if (protocol is not ("tcp" or "udp"))
        {
            return Fail(400, "invalid_protocol", "Protocol must be tcp or udp");
        }

        lock (this)
        {
            Forward row;
            if (id == null)
            {
                var used = _accounts.Values.SelectMany(x => x.Forwards.Values).Select(f => f.PublicPort).ToHashSet();
                int port;
                do
                {
                    port = RandomNumberGenerator.GetInt32(20_000, 60_000);
                }
                while (used.Contains(port));

                row = new Forward(_nextForwardId++, port, b.InternalPort, protocol, true);
            }
            else if (a.Forwards.TryGetValue(id.Value, out var existing))
            {
                row = existing with { InternalPort = b.InternalPort, Protocol = protocol, Enabled = b.Enabled ?? existing.Enabled };
            }
            else
            {
                return Fail(404, "not_found", "Port forward not found");
            }

            a.Forwards[row.Id] = row;
            return Ok(new { ok = true, forward = row });
        }
    }

    private Lease? LiveLease(Account a, string token)
    {
        if (!_leases.TryGetValue(token, out var lease) || lease.Account != a)
        {
            return null;
        }

        if (lease.Until < DateTimeOffset.UtcNow)
        {
            _leases.Remove(token);
            Console.WriteLine($"[lease] {lease.Id} expired");
            return null;
        }

        return lease;
    }

    private object LeaseAnswer(Lease lease, string token, string host)
    {
        var n = lease.Node;
        var nodeName = $"{n.Key}.vpn.evvanex.example";
        // Every stand-in node lives on the host the client reached the stand-in at.
        return new
        {
            ok = true,
            protocol = lease.Protocol,
            lease_token = token,
            lease_id = lease.Id,
            expires_at = lease.Until.ToString("O"),
            vpn_ip = host,
            vpn_location = n.Region,
            node_key = n.Key,
            config = lease.Protocol == "wireguard" ? WgQuick(lease, host) : null,
            ikev2 = lease.Protocol == "ikev2"
                ? new
                {
                    server_address = host,
                    remote_identifier = nodeName,
                    local_identifier = lease.Account.Username,
                    auth_method = "eap-mschapv2",
                    username = $"{lease.Account.Username}-{lease.Id}",
                    password = NewToken()[..20],
                    use_extended_authentication = true,
                    dns_servers = new[] { "10.8.0.1" },
                    server_certificate_pem = n.CertificatePem,
                    server_certificate_sha256 = n.CertificateSha256,
                }
                : null,
            stealth = lease.Protocol == "stealth"
                ? new
                {
                    server_host = host,
                    vless_uuid = Guid.NewGuid().ToString(),
                    hy2_password = NewToken()[..24],
                    reality = new { port = 443, public_key = n.RealityPublicKey, short_id = n.RealityShortId, sni = "www.example.com" },
                    hysteria2 = new { port = 8443, server_name = nodeName },
                }
                : null,
        };
    }

    private static string WgQuick(Lease lease, string host)
    {
        var clientKey = RandomNumberGenerator.GetBytes(32);
        clientKey[0] &= 248;
        clientKey[31] = (byte)((clientKey[31] & 127) | 64);
        var octet = 2 + (int)(lease.Id % 250);
        return $"""
            [Interface]
            PrivateKey = {Convert.ToBase64String(clientKey)}
            Address = 10.8.{lease.Node.Index}.{octet}/32, fd00:8:{lease.Node.Index}::{octet:x}/128
            DNS = 10.8.0.1, fd00:8::1
            MTU = 1420

            [Peer]
            PublicKey = {lease.Node.PublicKey}
            AllowedIPs = 0.0.0.0/0, ::/0
            Endpoint = {host}:{51819 + lease.Node.Index}
            PersistentKeepalive = 25

            """;
    }

    private Node NodeFor(string region, int index, string host)
    {
        var key = $"{new string(region.Where(char.IsLetter).Take(3).ToArray()).ToLowerInvariant()}-{index}";
        if (_nodes.TryGetValue(key, out var node))
        {
            return node;
        }

        // The IKEv2 server certificate is real (self-signed for the node's name and for the host handed out as its
        // server address) so clients can parse, check and pin it.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={key}.vpn.evvanex.example", ec, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName($"{key}.vpn.evvanex.example");
        if (IPAddress.TryParse(host, out var address)) names.AddIpAddress(address); else names.AddDnsName(host);
        req.CertificateExtensions.Add(names.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        node = new Node(key, region, index,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            cert.ExportCertificatePem(),
            Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant(),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant());
        _nodes[key] = node;
        return node;
    }

    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

}
