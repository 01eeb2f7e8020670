using System.Text;
using Evvanex.Core;
using Evvanex.Core.Storage;
using Evvanex.Tests.Core;
using Evvanex.Windows;

namespace Evvanex.Tests.App;

/// <summary>
/// The desktop app's stores joined to the repository the way AppServices joins them, against the
/// stand-in backend. DPAPI exists only on Windows, so the files are sealed here with a byte flip.
/// </summary>
public sealed class WindowsStoresTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so one test's files never reach
    /// another; DisposeAsync deletes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("evvanex-app-").FullName;
    private StandIn _backend = null!;

    public async Task InitializeAsync() => _backend = await StandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _backend.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// XOR with 0x5A undoes itself, so the same function seals and unseals. It still changes every
    /// byte, so a token never lands in the file as plain text.
    /// </summary>
    private static byte[] Flip(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();

    /// <summary>
    /// Every call builds a new store over the same file. Calling it again is how these tests stand
    /// in for an app restart.
    /// </summary>
    private WindowsSessionStore Session() =>
        new(new UserProtectedFile<WindowsSessionStore.SessionState>(Path.Combine(_dir, WindowsSessionStore.FileName), Flip, Flip));

    private WindowsVpnPreferencesStore Prefs() =>
        new(new UserProtectedFile<VpnPreferencesSnapshot>(Path.Combine(_dir, WindowsVpnPreferencesStore.FileName), Flip, Flip));

    private EvvanexRepository Repository(WindowsSessionStore session, WindowsVpnPreferencesStore prefs) =>
        new(session, _backend.Api, new PreferencesTunnelSnapshotStore(prefs));

    /// <summary>
    /// Asserts the sign-in succeeded and leases in the first region the backend lists, so the
    /// backend must offer at least one region.
    /// </summary>
    private static async Task<LeaseCreateResult> SignInWithLeaseAsync(EvvanexRepository repo)
    {
        Assert.True((await repo.LoginAsync("alice", "alice-pass")).IsSuccess);
        var regions = await repo.FetchRegionsAsync();
        var lease = await repo.CreateLeaseAsync(regions.Value.Regions[0]);
        Assert.True(lease.IsSuccess, lease.Error?.Message);
        return lease.Value;
    }

    [Fact]
    public async Task SignIn_and_lease_survive_a_restart_and_logout_clears_them()
    {
        var lease = await SignInWithLeaseAsync(Repository(Session(), Prefs()));

        // A restart: new store over the same file.
        var restarted = Session();
        var access = await restarted.GetAccessTokenAsync();
        var device = await restarted.EnsureDeviceIdAsync();
        Assert.NotEmpty(access);
        Assert.Equal(lease.LeaseToken, await restarted.GetLeaseTokenAsync());
        Assert.Equal("alice", await restarted.GetLastUsernameAsync());
        Assert.True(await restarted.GetAccessExpiresAtEpochMsAsync() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Read back as UTF-8 text: finding the access token in it would mean the store wrote it
        // without sealing.
        var onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_dir, WindowsSessionStore.FileName)));
        Assert.DoesNotContain(access, onDisk);

        var repo = Repository(restarted, Prefs());
        Assert.True(await repo.IsLoggedInAsync());
        Assert.True((await repo.FetchAccountStatusAsync()).IsSuccess);
        await repo.LogoutAsync();

        var afterLogout = Session();
        Assert.Empty(await afterLogout.GetAccessTokenAsync());
        Assert.Empty(await afterLogout.GetRefreshTokenAsync());
        Assert.Empty(await afterLogout.GetLeaseTokenAsync());
        Assert.False(await Repository(afterLogout, Prefs()).IsLoggedInAsync());
        // The device and the name to prefill stay for the next sign-in.
        Assert.Equal(device, await afterLogout.EnsureDeviceIdAsync());
        Assert.Equal("alice", await afterLogout.GetLastUsernameAsync());
    }

    [Fact]
    public async Task Released_lease_clears_the_saved_tunnel_and_keeps_the_other_preferences()
    {
        var prefs = Prefs();
        var repo = Repository(Session(), prefs);
        var lease = await SignInWithLeaseAsync(repo);

        var snap = await prefs.LoadAsync();
        snap.LastWgConfig = lease.Config;
        snap.LastLeaseProtocol = lease.Protocol;
        snap.LastVpnEndpointHost = "vpn.example.test";
        snap.DarkMode = false;
        snap.AppLanguage = "de";
        snap.SaveIpNodeByRegion["Frankfurt"] = "node-7";
        await prefs.SaveAsync(snap);
        // A fresh store reads the file, which proves the snapshot was saved before the lease is
        // released.
        Assert.True(VpnPreferencesStore.HasTunnelSnapshot(await Prefs().LoadAsync()));

        Assert.True(await repo.ReleaseLeaseAsync());

        var reread = await Prefs().LoadAsync();
        Assert.False(VpnPreferencesStore.HasTunnelSnapshot(reread));
        Assert.False(reread.DarkMode);
        Assert.Equal("de", reread.AppLanguage);
        // Region keys stay case-insensitive after a round trip through the file.
        Assert.Equal("node-7", reread.SaveIpNodeByRegion["FRANKFURT"]);
    }

    /// <summary>
    /// One case is an empty file and one is a few bytes that do not unseal into a saved state. Both
    /// must load without throwing and act like a first start.
    /// </summary>
    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 0x21, 0x78, 0x7F })]
    public async Task Unreadable_files_start_signed_out_with_default_preferences(byte[] content)
    {
        await File.WriteAllBytesAsync(Path.Combine(_dir, WindowsSessionStore.FileName), content);
        await File.WriteAllBytesAsync(Path.Combine(_dir, WindowsVpnPreferencesStore.FileName), content);

        var session = Session();
        Assert.False(await Repository(session, Prefs()).IsLoggedInAsync());
        Assert.NotEmpty(await session.EnsureDeviceIdAsync());
        // DarkMode defaults to true, so true here means the unreadable preferences file was
        // ignored.
        Assert.True((await Prefs().LoadAsync()).DarkMode);
    }
}
