/*
 * Shared fixtures for the core tests. StandIn hosts the backend that StandInBackend.Create builds,
 * on a loopback port the OS picks, and hands out EvvanexRepository instances wired to it.
 * ReplyHandler builds repositories whose every HTTP call gets one fixed reply or exception.
 * MemoryStore and MemoryPrefs keep session, lease and preference state in public fields, so tests
 * can seed them before a call and read them afterwards. A StandIn must be started through
 * StartAsync and disposed to stop the host. Every repository it hands out shares its one
 * HttpClient and Api.
 */
using System.Net;
using System.Text;
using Evvanex.Backend;
using Evvanex.Core;
using Evvanex.Core.Network;
using Evvanex.Core.Storage;
using Microsoft.AspNetCore.Builder;

namespace Evvanex.Tests.Core;

/// <summary>The stand-in backend on a loopback port of its own, and a repository joined to it as the app joins it.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// Built by EvvanexHttpClientFactory.CreateDefault with a 10 s timeout. It is shared by Api and
    /// every repository this instance returns, and DisposeAsync disposes it.
    /// </summary>
    private readonly HttpClient _http = EvvanexHttpClientFactory.CreateDefault(TimeSpan.FromSeconds(10));

    private StandIn(WebApplication app, string origin)
    {
        _app = app;
        Origin = origin;
        Api = new EvvanexHttpApi(_http, origin);
    }

    public string Origin { get; }
    public EvvanexHttpApi Api { get; }

    public static async Task<StandIn> StartAsync(params string[] args)
    {
        // Port 0 lets the OS assign a free port, so several backends can run at once. Extra
        // switches such as "--access-ttl" "30" are appended after the URL switch.
        var app = StandInBackend.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        // After StartAsync, app.Urls holds the address actually bound, so its first entry carries
        // the real port and becomes the origin for Api.
        return new StandIn(app, app.Urls.First());
    }

    /// <summary>
    /// Each call makes a new repository over the shared Api. Passing the same store to several
    /// repositories lets them see one session and lease.
    /// </summary>
    public EvvanexRepository Repository(MemoryStore store, ITunnelSnapshotStore? snapshots = null) => new(store, Api, snapshots);

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// Session store held in public fields. The Clear methods reset values to empty strings, which the
/// tests read as signed out or without a lease.
/// </summary>
public sealed class MemoryStore : ISessionStore
{
    public string Access = "", Refresh = "", Lease = "", Username = "";
    public long AccessExpiresAtMs;

    /// <summary>A store that already holds a session whose access token is far from expiry.</summary>
    public static MemoryStore SignedIn() => new() { Access = "a", Refresh = "r", AccessExpiresAtMs = long.MaxValue / 2 };

    public Task<string> EnsureDeviceIdAsync(CancellationToken ct = default) => Task.FromResult("device-1");
    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(Access);
    public Task<string> GetRefreshTokenAsync(CancellationToken ct = default) => Task.FromResult(Refresh);
    public Task<long> GetAccessExpiresAtEpochMsAsync(CancellationToken ct = default) => Task.FromResult(AccessExpiresAtMs);

    public Task SaveSessionAsync(string a, string r, long expiresIn, long refreshExpiresIn, CancellationToken ct = default)
    {
        (Access, Refresh) = (a, r);
        // expiresIn is taken as seconds, so 3600 gives now plus 3,600,000 ms. refreshExpiresIn is
        // not kept.
        AccessExpiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + expiresIn * 1000;
        return Task.CompletedTask;
    }

    public Task ClearSessionAsync(CancellationToken ct = default)
    {
        (Access, Refresh, AccessExpiresAtMs) = ("", "", 0);
        return Task.CompletedTask;
    }

    public Task<string> GetLastUsernameAsync(CancellationToken ct = default) => Task.FromResult(Username);
    /// <summary>
    /// Task.FromResult of the assignment both stores the value and returns a completed Task.
    /// </summary>
    public Task SetLastUsernameAsync(string u, CancellationToken ct = default) => Task.FromResult(Username = u);
    public Task<string> GetLeaseTokenAsync(CancellationToken ct = default) => Task.FromResult(Lease);
    public Task SaveLeaseTokenAsync(string t, CancellationToken ct = default) => Task.FromResult(Lease = t);
    public Task ClearLeaseTokenAsync(CancellationToken ct = default) => Task.FromResult(Lease = "");
}

public sealed class MemoryPrefs : IVpnPreferencesStore
{
    /// <summary>
    /// SaveAsync replaces the whole object, so reading Snapshot after a call shows what was last
    /// saved.
    /// </summary>
    public VpnPreferencesSnapshot Snapshot = new();
    public Task<VpnPreferencesSnapshot> LoadAsync(CancellationToken ct = default) => Task.FromResult(Snapshot);
    public Task SaveAsync(VpnPreferencesSnapshot s, CancellationToken ct = default) => Task.FromResult(Snapshot = s);
}

/// <summary>Answers every request with a fixed status and body, or throws what it is given.</summary>
public sealed class ReplyHandler(HttpStatusCode status, string body, Exception? error = null) : HttpMessageHandler
{
    /// <summary>
    /// Filled for every request, including ones that then throw, so a test can prove no call was
    /// made.
    /// </summary>
    public readonly List<string> Paths = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Paths.Add(request.RequestUri!.AbsolutePath);
        if (error != null)
        {
            throw error;
        }

        // The JSON content type is set even for HTML or malformed bodies, so those cases differ
        // from a good reply only in their text.
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// The handler sits directly under HttpClient, so the fixed origin is never resolved and no
    /// socket is opened.
    /// </summary>
    public static EvvanexRepository Repository(ISessionStore store, HttpStatusCode status, string body, Exception? error = null,
        ITunnelSnapshotStore? snapshots = null) =>
        new(store, new EvvanexHttpApi(new HttpClient(new ReplyHandler(status, body, error)), "https://api.evvanex.example"), snapshots);
}
