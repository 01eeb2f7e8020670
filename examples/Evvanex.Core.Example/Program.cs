// Walks the core library's backend jobs the way the desktop app uses them:
// dotnet run --project examples/Evvanex.Core.Example -- <api origin> [username password]
// (or set EVVANEX_API_ORIGIN). Against the stand-in backend the origin is e.g. http://127.0.0.1:5080.
using Evvanex.Core;
using Evvanex.Core.Example;
using Evvanex.Core.Network;

// The first argument wins over the environment variable; with neither, or only whitespace, the
// usage text is printed and the exit code is 2.
var origin = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("EVVANEX_API_ORIGIN");
if (string.IsNullOrWhiteSpace(origin))
{
    Console.Error.WriteLine("usage: Evvanex.Core.Example <api origin> [username password]  (or set EVVANEX_API_ORIGIN)");
    return 2;
}

// Credentials come from the arguments only when both are given (three or more args); with just an
// origin, or an origin plus one word, the built-in alice pair is used.
var username = args.Length > 2 ? args[1] : "alice";
var password = args.Length > 2 ? args[2] : "alice-pass";

using var http = EvvanexHttpClientFactory.CreateDefault(TimeSpan.FromSeconds(30));
var repo = new EvvanexRepository(new MemorySessionStore(), new EvvanexHttpApi(http, origin));

// Turns a result into one line of text: ok's text on success, else the error's runtime type name
// and message; the ! relies on a failed result carrying an error.
static string Show<T>(Result<T> r, Func<T, string> ok) =>
    r.IsSuccess ? ok(r.Value) : $"FAILED {r.Error!.GetType().Name}: {r.Error.Message}";

// Left-aligns the label and its colon in 28 characters so the texts form a column; a longer label
// just pushes its text to the right.
static void Line(string label, string text) => Console.WriteLine($"{label + ":",-28} {text}");

Line("API origin", origin);
// The refused and wrong-password sign-ins run before the real one, and their failures are only
// printed; the wrong password is the real one with an x appended.
Line("sign in bob (refused)", Show(await repo.LoginAsync("bob", "bob-pass"), _ => "signed in"));
Line($"sign in {username} wrong pw", Show(await repo.LoginAsync(username, password + "x"), _ => "signed in"));
Line("one-time code", Show(await repo.RequestLoginOtpAsync(username), m => m));
var login = await repo.LoginAsync(username, password);
Line($"sign in {username}", Show(login, _ => "signed in"));
// Exit code 1 marks a failed sign-in, set apart from 2 for bad usage and 0 at the normal end.
if (!login.IsSuccess)
{
    return 1;
}

Line("account", Show(await repo.FetchAccountStatusAsync(), a => $"{a.Username}, {a.AccountStatus}"));
Line("client info", Show(await repo.FetchClientInfoAsync(), c => $"{c.Ip}, {c.Location}"));

// Each protocol gets its own round of region list, lease create, renew and release; a failed
// region fetch skips the rest of that round.
foreach (var protocol in new[] { "wireguard", "ikev2", "stealth" })
{
    var regions = await repo.FetchRegionsAsync(protocol);
    Line($"regions ({protocol})", Show(regions, r => $"{string.Join(", ", r.Regions)}; nearest {r.NearestRegion ?? "-"}"));
    if (!regions.IsSuccess)
    {
        continue;
    }

    // Falls back to the first listed region when no nearest one is given; this indexing needs a
    // non-empty list.
    var region = regions.Value.NearestRegion ?? regions.Value.Regions[0];
    var lease = await repo.CreateLeaseAsync(region, protocol: protocol);
    Line($"  lease create {region}", Show(lease, l => $"{l.Protocol} node {l.NodeKey} ({l.VpnLocation}) until {l.ExpiresAt}"));
    if (lease.IsSuccess)
    {
        var l = lease.Value;
        if (l.Config.Length > 0)
        {
            Console.WriteLine("  wg-quick for the tunnel:");
            // The config is printed as PrepareConfigForTunnel returns it, with blank lines dropped
            // by the split and the PrivateKey line masked so the key is never written to the
            // console.
            foreach (var line in EvvanexRepository.PrepareConfigForTunnel(l.Config).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine($"    {(line.StartsWith("PrivateKey") ? "PrivateKey = (hidden)" : line)}");
            }
        }

        if (l.Ikev2 is { } ik)
        {
            // Only the first 16 characters of the certificate hash are shown, so the slice needs a
            // hash at least that long.
            Console.WriteLine($"  IKEv2: server {ik.ServerAddress}, remote id {ik.RemoteIdentifier}, user {ik.Username}, "
                              + $"dns {string.Join(",", ik.DnsServers)}, cert sha256 {ik.ServerCertificateSha256[..16]}…");
        }

        if (l.Stealth is { } st)
        {
            Console.WriteLine($"  Stealth: host {st.ServerHost}, REALITY :{st.RealityPort} sni {st.RealitySni} short id {st.RealityShortId}, "
                              + $"Hysteria2 :{st.Hysteria2Port} ({st.Hysteria2ServerName})");
        }
    }

    // Renew and release run even when lease creation failed, so their answers without a new lease
    // are printed too.
    var renew = await repo.RenewLeaseAsync();
    Line("  lease renew", $"{renew.Outcome} {renew.Detail}");
    Line("  lease release", (await repo.ReleaseLeaseAsync() ? "released" : "not released"));
}

// Renewing again after the last round's release shows what the repository reports when the lease
// has been released.
Line("lease renew after release", (await repo.RenewLeaseAsync()).Outcome.ToString());

var added = await repo.CreatePortForwardAsync(8080, "TCP");
Line("port forward add 8080/tcp", Show(added, f => $"#{f.Id} public {f.PublicPort} -> {f.InternalPort}/{f.Protocol}"));
// Port 70000 is outside the 16-bit port range, and the lower-case protocol differs from the TCP
// above; the line shows how such a request is answered.
Line("port forward add 70000", Show(await repo.CreatePortForwardAsync(70000, "udp"), f => $"#{f.Id}"));
var list = await repo.FetchPortForwardsAsync();
Line("port forwards", Show(list, l => $"enabled={l.GloballyEnabled}; "
    + string.Join("; ", l.Forwards.Select(f => $"#{f.Id} {f.PublicPort}->{f.InternalPort}/{f.Protocol} {(f.Enabled ? "on" : "off")}"))));
// Only the forward created above is removed, by the id it came back with; the listing after it
// prints how many remain.
if (added.IsSuccess)
{
    Line($"port forward remove #{added.Value.Id}", Show(await repo.DeletePortForwardAsync(added.Value.Id), _ => "removed"));
}

Line("port forwards", Show(await repo.FetchPortForwardsAsync(), l => $"{l.Forwards.Count} left"));
// After LogoutAsync, the last line prints IsLoggedInAsync's answer, and the program then exits
// with 0.
await repo.LogoutAsync();
Line("signed out; signed in now", (await repo.IsLoggedInAsync()).ToString());
return 0;
