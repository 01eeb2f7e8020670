/*
 * Checks the repository's rules for token refresh, lease renewal outcomes, login error mapping and
 * an unreachable API. Only the first test starts a StandIn, with a 30 s access lifetime, to see
 * refresh-token rotation for real. The others use ReplyHandler.Repository, which answers every
 * call with one status and body, or one exception, and seed MemoryStore fields to shape each case.
 * The theories pin down which answers sign the user out, which drop a lease and its tunnel
 * snapshot, and which leave state as it was.
 */
using System.Net;
using System.Net.Http;
using Evvanex.Core;
using Evvanex.Core.Network;
using Evvanex.Core.Storage;

namespace Evvanex.Tests.Core;

public sealed class RepositoryRulesTests
{
    [Fact]
    public async Task Near_expiry_access_token_is_refreshed_and_a_used_refresh_token_signs_out()
    {
        // An access token that lives 30 s is always inside the 60 s refresh margin.
        await using var backend = await StandIn.StartAsync("--access-ttl", "30");
        var store = new MemoryStore();
        var repo = backend.Repository(store);
        Assert.True((await repo.LoginAsync("alice", "alice-pass")).IsSuccess);
        // Kept so the test can check that both tokens were replaced, and later put the spent
        // refresh token back.
        var (firstAccess, firstRefresh) = (store.Access, store.Refresh);

        // This call refreshes first, because the token is inside the margin, and succeeds with the
        // new pair.
        Assert.True((await repo.FetchAccountStatusAsync()).IsSuccess);
        Assert.NotEqual(firstAccess, store.Access);
        Assert.NotEqual(firstRefresh, store.Refresh);

        // Refresh tokens rotate: the first one is now spent and the server answers invalid_refresh.
        store.Refresh = firstRefresh;
        // A spent refresh token clears the session, so the call fails locally and IsLoggedInAsync
        // turns false.
        Assert.Equal("Not signed in", (await repo.FetchAccountStatusAsync()).Error!.Message);
        Assert.False(await repo.IsLoggedInAsync());
    }

    /// <summary>
    /// Each case is a refresh failure other than the sign-out answer above: invalid_refresh under a
    /// 500, unauthorized under a 401, and an HTML proxy page.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, """{"ok":false,"error":"invalid_refresh"}""")]
    [InlineData(HttpStatusCode.Unauthorized, """{"ok":false,"error":"unauthorized"}""")]
    [InlineData(HttpStatusCode.Unauthorized, "<html>proxy</html>")]
    public async Task Other_refresh_failures_keep_the_session(HttpStatusCode status, string body)
    {
        var store = MemoryStore.SignedIn();
        // Expiry 0 forces a refresh attempt.
        store.AccessExpiresAtMs = 0;
        var token = await ReplyHandler.Repository(store, status, body).EnsureFreshAccessTokenAsync();
        // On these failures the old access token "a" is returned as it is, and the refresh token
        // stays "r".
        Assert.Equal("a", token);
        Assert.Equal("r", store.Refresh);
    }

    /// <summary>
    /// LeaseDead needs a lease-not-found signal: either the lease_not_found code, or a message
    /// reading "lease not found" in any case, even under 200. Any other code, a non-JSON 404, a 503
    /// or a 401 is Transient.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"ok":false,"error":"lease_not_found","message":"Lease not found"}""", LeaseRenewOutcome.LeaseDead)]
    [InlineData(HttpStatusCode.OK, """{"ok":false,"message":"lease NOT found"}""", LeaseRenewOutcome.LeaseDead)]
    [InlineData(HttpStatusCode.OK, """{"ok":false,"error":"rate_limited"}""", LeaseRenewOutcome.Transient)]
    [InlineData(HttpStatusCode.NotFound, "<html>not here</html>", LeaseRenewOutcome.Transient)]
    [InlineData(HttpStatusCode.ServiceUnavailable, """{"ok":false,"error":"busy"}""", LeaseRenewOutcome.Transient)]
    [InlineData(HttpStatusCode.Unauthorized, """{"ok":false,"error":"unauthorized"}""", LeaseRenewOutcome.Transient)]
    public async Task Renewal_is_lease_dead_only_on_lease_not_found(HttpStatusCode status, string body, LeaseRenewOutcome expected)
    {
        var store = MemoryStore.SignedIn();
        store.Lease = "lease-1";
        // Seeds a tunnel snapshot so each case can show whether it was dropped.
        var prefs = new MemoryPrefs { Snapshot = { LastVpnEndpointHost = "node.example", LastStealthConfig = "{}" } };
        var repo = ReplyHandler.Repository(store, status, body, snapshots: new PreferencesTunnelSnapshotStore(prefs));

        var result = await repo.RenewLeaseAsync();

        Assert.Equal(expected, result.Outcome);
        // Only LeaseDead clears the lease token and the snapshot; Transient keeps both.
        var dead = expected == LeaseRenewOutcome.LeaseDead;
        Assert.Equal(dead ? "" : "lease-1", store.Lease);
        Assert.Equal(!dead, VpnPreferencesStore.HasTunnelSnapshot(prefs.Snapshot));
    }

    [Fact]
    public async Task Renewal_network_failure_is_transient_and_cancellation_propagates()
    {
        var store = MemoryStore.SignedIn();
        store.Lease = "lease-1";
        var down = new HttpRequestException(HttpRequestError.ConnectionError, "refused");
        // The handler throws before replying, so the empty body is never read.
        var result = await ReplyHandler.Repository(store, HttpStatusCode.OK, "", down).RenewLeaseAsync();
        Assert.Equal(LeaseRenewOutcome.Transient, result.Outcome);
        // Detail carries the HttpRequestError name, here ConnectionError.
        Assert.Contains("ConnectionError", result.Detail);
        Assert.Equal("lease-1", store.Lease);

        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call and the handler throws an exception tied to it.
        // That exception propagates instead of becoming Transient, and the lease is kept.
        cts.Cancel();
        var repo = ReplyHandler.Repository(store, HttpStatusCode.OK, "", new OperationCanceledException(cts.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repo.RenewLeaseAsync(cts.Token));
        Assert.Equal("lease-1", store.Lease);
    }

    /// <summary>
    /// wrong_account_type and vpn_inactive get their own exception types. vpn_inactive shows
    /// account_status trimmed, or a fixed sentence if it is absent. Other errors show message, else
    /// the error code, else "HTTP nnn" for non-JSON. A 200 with ok true and only an access token
    /// gives "Login failed", and an unparsable body gives "Invalid server response".
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"ok":false,"error":"wrong_account_type","message":"Mail-only account"}""",
        typeof(LoginWrongAccountTypeException), "Mail-only account")]
    [InlineData(HttpStatusCode.Forbidden, """{"ok":false,"error":"vpn_inactive","account_status":" Expired "}""",
        typeof(LoginVpnInactiveException), "Expired")]
    [InlineData(HttpStatusCode.Forbidden, """{"ok":false,"error":"vpn_inactive"}""",
        typeof(LoginVpnInactiveException), "VPN access is not active for this account.")]
    [InlineData(HttpStatusCode.Forbidden, """{"ok":false,"error":"banned","message":"Account locked"}""", typeof(Exception), "Account locked")]
    [InlineData(HttpStatusCode.Unauthorized, """{"ok":false,"error":"invalid_credentials"}""", typeof(Exception), "invalid_credentials")]
    [InlineData(HttpStatusCode.BadGateway, "<html>", typeof(Exception), "HTTP 502")]
    [InlineData(HttpStatusCode.OK, """{"ok":true,"access_token":"a"}""", typeof(Exception), "Login failed")]
    [InlineData(HttpStatusCode.OK, "{not json", typeof(Exception), "Invalid server response")]
    public async Task Login_errors_map_to_what_the_sign_in_screen_shows(HttpStatusCode status, string body, Type type, string message)
    {
        var store = new MemoryStore();
        var result = await ReplyHandler.Repository(store, status, body).LoginAsync("bob", "pw");
        // Assert.IsType is exact, so the typeof(Exception) cases fail if a subclass comes back.
        Assert.IsType(type, result.Error);
        Assert.Equal(message, result.Error!.Message);
        // No failure saves a session.
        Assert.Equal("", store.Access);
    }

    [Fact]
    public async Task Unreachable_api_fails_with_the_unreachable_message_and_detail()
    {
        var down = new HttpRequestException(HttpRequestError.NameResolutionError, "no such host");
        var result = await ReplyHandler.Repository(new MemoryStore(), HttpStatusCode.OK, "", down).LoginAsync("bob", "pw");
        var ex = Assert.IsType<ApiUnreachableException>(result.Error);
        // The message is the fixed default; the underlying HttpRequestError name goes to Detail.
        Assert.Equal(ApiUnreachableException.DefaultMessage, ex.Message);
        Assert.Contains("NameResolutionError", ex.Detail);
    }

    [Fact]
    public async Task Calls_without_a_session_do_not_reach_the_api()
    {
        var handler = new ReplyHandler(HttpStatusCode.OK, "{}");
        var repo = new EvvanexRepository(new MemoryStore(), new EvvanexHttpApi(new HttpClient(handler), "https://api.evvanex.example/"));
        Assert.Equal("Not signed in", (await repo.FetchRegionsAsync()).Error!.Message);
        Assert.Equal(LeaseRenewOutcome.NoLease, (await repo.RenewLeaseAsync()).Outcome);
        // With an empty store, regions fail as not signed in and renewal reports NoLease, and the
        // handler records no path.
        Assert.Empty(handler.Paths);
    }
}
