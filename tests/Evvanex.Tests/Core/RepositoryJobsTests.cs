/*
 * Runs each repository job end to end against a newly started StandIn backend. The jobs are
 * password and one-time-code sign-in, account and client info, regions, lease create, renew and
 * release, port forwards, and logout. InitializeAsync starts a backend and repository for each
 * test and DisposeAsync stops it, so no test sees another's session. Most tests begin with
 * SignInAsync, which fills the shared MemoryStore. Assertions then read both the repository
 * results and the store fields.
 */
using Evvanex.Core;
using Evvanex.Core.Storage;

namespace Evvanex.Tests.Core;

// Each job of EvvanexRepository against the stand-in backend, through the app's HttpClient factory.
public sealed class RepositoryJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test; null! only quiets the
    /// nullable warning.
    /// </summary>
    private StandIn _backend = null!;
    private readonly MemoryStore _store = new();
    private EvvanexRepository _repo = null!;

    public async Task InitializeAsync()
    {
        _backend = await StandIn.StartAsync();
        _repo = _backend.Repository(_store);
    }

    public async Task DisposeAsync() => await _backend.DisposeAsync();

    /// <summary>
    /// The padded username tests trimming; the password test then expects the store to hold
    /// "alice".
    /// </summary>
    private async Task SignInAsync() => Assert.True((await _repo.LoginAsync(" alice ", "alice-pass")).IsSuccess);

    [Fact]
    public async Task Password_sign_in_saves_the_session()
    {
        await SignInAsync();
        Assert.True(await _repo.IsLoggedInAsync());
        Assert.Equal("alice", _store.Username);
        // The session is saved from a seconds-based lifetime, so an expiry stored as too short, or
        // read as milliseconds, fails this bound.
        Assert.True(_store.AccessExpiresAtMs > DateTimeOffset.UtcNow.AddMinutes(50).ToUnixTimeMilliseconds());
    }

    [Fact]
    public async Task Code_sign_in_uses_the_code_the_backend_issued_once()
    {
        // The backend runs in this process and writes the code to standard output. Console.Out is
        // swapped for a StringWriter and restored in finally, even if the request throws.
        var console = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        Result<string> sent;
        try
        {
            sent = await _repo.RequestLoginOtpAsync("alice");
        }
        finally
        {
            Console.SetOut(console);
        }

        // The success value names the address the code was sent to.
        Assert.Contains("alice@example.test", sent.Value);
        // The code is the last six characters of the single matching line; Single throws if no
        // such line is printed, or if more than one is.
        var code = captured.ToString().Split('\n').Single(l => l.StartsWith("[otp] code for alice"))[^6..];
        // The password is wrong on purpose, so success comes from the code alone.
        Assert.True((await _repo.LoginAsync("alice", "not-the-password", code)).IsSuccess);
        // The same code a second time is refused.
        Assert.False((await _repo.LoginAsync("alice", "not-the-password", code)).IsSuccess);
        // An unknown user gets no code.
        Assert.False((await _repo.RequestLoginOtpAsync("nobody")).IsSuccess);
    }

    [Fact]
    public async Task Account_and_client_info()
    {
        await SignInAsync();
        var account = await _repo.FetchAccountStatusAsync();
        Assert.Equal(new AccountStatusInfo("alice", "Active until 2027-01-31"), account.Value);
        // Client info reports the caller's address, which is loopback here.
        Assert.Equal("127.0.0.1", (await _repo.FetchClientInfoAsync()).Value.Ip);
    }

    [Fact]
    public async Task Regions_follow_the_protocol_and_an_unknown_protocol_asks_for_wireguard()
    {
        await SignInAsync();
        var stealth = (await _repo.FetchRegionsAsync("stealth")).Value;
        Assert.Equal(["Frankfurt", "Tokyo"], stealth.Regions);
        Assert.Equal("Frankfurt", stealth.NearestRegion);
        // "auto" gets five regions against two for stealth, so it is not given the stealth list.
        Assert.Equal(5, (await _repo.FetchRegionsAsync("auto")).Value.Regions.Count);
    }

    [Fact]
    public async Task Lease_create_renew_release_forgets_the_tunnel_snapshot()
    {
        await SignInAsync();
        // Seeds a saved WireGuard snapshot so the test can see release wipe it.
        var prefs = new MemoryPrefs { Snapshot = { LastWgConfig = "[Interface]", LastLeaseProtocol = "wireguard" } };
        // A second repository over the same store, but with a snapshot store; _repo has none.
        var repo = _backend.Repository(_store, new PreferencesTunnelSnapshotStore(prefs));

        var lease = (await repo.CreateLeaseAsync("London")).Value;
        Assert.Contains("[Peer]", lease.Config);
        // Creating a lease saves its token in the session store, where renew and release read it.
        Assert.Equal(lease.LeaseToken, _store.Lease);
        Assert.Equal(LeaseRenewOutcome.Renewed, (await repo.RenewLeaseAsync()).Outcome);
        Assert.True(await repo.ReleaseLeaseAsync());
        Assert.Equal("", _store.Lease);
        // Release also forgets the tunnel snapshot seeded above.
        Assert.False(VpnPreferencesStore.HasTunnelSnapshot(prefs.Snapshot));
    }

    [Fact]
    public async Task Ikev2_and_stealth_leases_carry_their_parameters()
    {
        await SignInAsync();
        var ikev2 = (await _repo.CreateLeaseAsync("Amsterdam", protocol: "ikev2")).Value;
        Assert.Equal("ikev2", ikev2.Protocol);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", ikev2.Ikev2!.ServerCertificatePem);
        var stealth = (await _repo.CreateLeaseAsync("Tokyo", protocol: "stealth")).Value;
        Assert.Equal(8443, stealth.Stealth!.Hysteria2Port);
        // A stealth lease carries no IKEv2 part.
        Assert.Null(stealth.Ikev2);
    }

    [Fact]
    public async Task Lease_refusal_carries_the_server_reason()
    {
        await SignInAsync();
        // The backend refuses this preferred node key. The result's error is a
        // LeaseCreateException holding both the mapped reason and the raw server code.
        var refused = await _repo.CreateLeaseAsync("London", preferredNodeKey: "gone-9");
        var ex = Assert.IsType<LeaseCreateException>(refused.Error);
        Assert.Equal(LeaseFailureReason.SavedNodeUnavailable, ex.Reason);
        Assert.Equal("node_unavailable", ex.Error);
    }

    [Fact]
    public async Task Port_forward_add_update_list_disable_remove()
    {
        await SignInAsync();
        var added = (await _repo.CreatePortForwardAsync(8080, "TCP")).Value;
        // Protocol comes back lower case: "TCP" is stored as "tcp".
        Assert.Equal("tcp", added.Protocol);
        var updated = (await _repo.UpdatePortForwardAsync(added.Id, 9090, "udp", enabled: false)).Value;
        // Only the three changed fields differ; the id and every other field are kept.
        Assert.Equal(added with { InternalPort = 9090, Protocol = "udp", Enabled = false }, updated);
        // Turning the global switch off keeps the entries; the fetch below returns them with
        // global false.
        Assert.True((await _repo.SetPortForwardingEnabledAsync(false)).IsSuccess);

        var (forwards, global) = (await _repo.FetchPortForwardsAsync()).Value;
        Assert.Equal([updated], forwards);
        Assert.False(global);
        Assert.True((await _repo.DeletePortForwardAsync(added.Id)).IsSuccess);
        // A second delete of the same id fails with the server's message.
        Assert.Equal("Port forward not found", (await _repo.DeletePortForwardAsync(added.Id)).Error!.Message);
        Assert.Empty((await _repo.FetchPortForwardsAsync()).Value.Forwards);
    }

    [Fact]
    public async Task Logout_releases_the_lease_and_clears_the_session()
    {
        await SignInAsync();
        Assert.True((await _repo.CreateLeaseAsync("London")).IsSuccess);
        // Logout releases the lease and clears the session. Later calls then fail with "Not signed
        // in".
        await _repo.LogoutAsync();
        Assert.Equal("", _store.Lease);
        Assert.False(await _repo.IsLoggedInAsync());
        Assert.Equal("Not signed in", (await _repo.FetchAccountStatusAsync()).Error!.Message);
    }
}
