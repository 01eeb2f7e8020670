/*
 * Runs the update flow end to end against StandInBackend, which serves a releases file over
 * loopback HTTPS. UpdateHost writes the releases, starts the backend on a free port, reads the
 * certificate file whose path it passed to the backend, and builds an HttpClient that trusts only
 * that certificate. NewUpdater points an UpdateService at the manifest URL with its own download
 * directory. The tests then drive update.check, install, status and setAuto through the harness
 * and assert phases, errors and the files left on disk.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Evvanex.Backend;
using Evvanex.Ipc;
using Evvanex.Service;
using Microsoft.AspNetCore.Builder;

namespace Evvanex.Tests.Service;

[Collection("Service")]
public sealed class UpdateTests
{
    /// <summary>The backend stand-in with the given releases on a free loopback https port.</summary>
    private sealed class UpdateHost : IAsyncDisposable
    {
        private readonly WebApplication _app;
        public HttpClient Http { get; }
        public string ManifestUrl { get; }
        /// <summary>
        /// The updater's download directory, separate from the one that holds the releases file and
        /// the certificate.
        /// </summary>
        public string Dir { get; } = ServiceHarness.TempDir();

        private UpdateHost(WebApplication app, HttpClient http, string manifestUrl)
        {
            _app = app;
            Http = http;
            ManifestUrl = manifestUrl;
        }

        public static async Task<UpdateHost> StartAsync(string releasesJson)
        {
            var dir = ServiceHarness.TempDir();
            File.WriteAllText(Path.Combine(dir, "updates.json"), releasesJson);
            // Port 0 lets the system choose a free port; app.Urls gives the bound address after
            // start.
            var app = StandInBackend.Create([
                "--urls", "https://127.0.0.1:0",
                "--update-releases", Path.Combine(dir, "updates.json"),
                "--update-cert", Path.Combine(dir, "host.crt"),
            ]);
            await app.StartAsync();

            // Trust exactly the stand-in's own certificate, as SSL_CERT_FILE does for a run.
            var root = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(dir, "host.crt")));
            // Custom root trust with revocation checking off: the chain must end at this
            // certificate, and no revocation lookup is made.
            var handler = new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    CertificateChainPolicy = new X509ChainPolicy
                    {
                        TrustMode = X509ChainTrustMode.CustomRootTrust,
                        CustomTrustStore = { root },
                        RevocationMode = X509RevocationMode.NoCheck,
                    },
                },
            };
            // The manifest path sits under the first bound URL.
            return new UpdateHost(app, new HttpClient(handler), app.Urls.First() + "/updates/vpn-win64.json");
        }

        public UpdateService NewUpdater() => new(ManifestUrl, Dir, Http);

        public async ValueTask DisposeAsync()
        {
            // Stops the backend before releasing the client.
            await _app.DisposeAsync();
            Http.Dispose();
        }
    }

    /// <summary>
    /// The service is at 2.1. 2.2 is newer, so the phase is Available. 2.1 plus an older critical
    /// 1.9 leave it Idle. With a critical 2.2 and a plain 2.3, the newest offered is 2.3, and
    /// critical is true because a critical release lies above 2.1.
    /// </summary>
    [Theory]
    [InlineData("""[{ "version": "2.2" }]""", UpdatePhase.Available, "2.2", false)]
    [InlineData("""[{ "version": "2.1" }, { "version": "1.9", "critical": true }]""", UpdatePhase.Idle, null, false)]
    [InlineData("""[{ "version": "2.2", "critical": true }, { "version": "2.3" }]""", UpdatePhase.Available, "2.3", true)]
    public async Task Check_picks_the_newest_newer_release(string releases, UpdatePhase phase, string? version, bool critical)
    {
        await using var host = await UpdateHost.StartAsync(releases);
        await using var svc = await (await ServiceHarness.StartAsync(host.NewUpdater())).HelloAsync();
        // With auto-update on the router downloads regardless of the request.
        svc.Updates.SetAutoUpdate(false);

        // false asks for a check without a download; LastCheckedUtc is set either way.
        var state = await svc.CallAsync<UpdateState>("update.check", new UpdateCheckParams(false));

        Assert.Equal((phase, version, critical), (state.Phase, state.Version, state.Critical));
        Assert.NotNull(state.LastCheckedUtc);
    }

    [Fact]
    public async Task Check_with_download_reaches_ready_and_install_shuts_down_and_launches()
    {
        await using var host = await UpdateHost.StartAsync("""[{ "version": "2.2" }]""");
        await using var svc = await (await ServiceHarness.StartAsync(host.NewUpdater())).HelloAsync();

        // With a download the phase reaches Ready.
        var state = await svc.CallAsync<UpdateState>("update.check", new UpdateCheckParams(true));
        Assert.Equal(UpdatePhase.Ready, state.Phase);

        // SendAsync is used because the answer is expected to be an error.
        var answer = await svc.SendAsync("update.install", new UpdateInstallParams("2.2"));

        // The shutdown notice must come first; a later Update event then shows Installing.
        svc.NextEvent(IpcEvents.ShuttingDownForUpdate);
        var installing = IpcLineChannel.FromElement<UpdateState>(svc.NextEvent(IpcEvents.Update))!;
        Assert.Equal(UpdatePhase.Installing, installing.Phase);
        // The stand-in's installer is a library image, not a program: starting it is where the run ends.
        Assert.Equal(IpcErrorCodes.Failed, answer.Error?.Code);
    }

    [Fact]
    public async Task A_download_that_does_not_match_the_manifest_is_deleted()
    {
        // The damaged entry's download fails the hash check.
        await using var host = await UpdateHost.StartAsync("""[{ "version": "2.2", "damaged": true }]""");
        await using var svc = await (await ServiceHarness.StartAsync(host.NewUpdater())).HelloAsync();

        var state = await svc.CallAsync<UpdateState>("update.check", new UpdateCheckParams(true));

        Assert.Equal(UpdatePhase.Failed, state.Phase);
        Assert.Contains("SHA-256", state.Error);
        // The file that did not match is removed from downloads, so install then has nothing to
        // run.
        Assert.Empty(Directory.GetFiles(Path.Combine(host.Dir, "downloads")));
        Assert.Equal(IpcErrorCodes.Failed, (await svc.ErrorAsync("update.install", new UpdateInstallParams(null))).Code);
    }

    [Fact]
    public async Task Install_refuses_an_installer_that_is_not_newer()
    {
        // The manifest says 2.2, but the installer carries 2.1, which is not newer than the
        // service's 2.1. The download still reaches Ready; the refusal comes at install.
        await using var host = await UpdateHost.StartAsync("""[{ "version": "2.2", "installer_version": "2.1" }]""");
        await using var svc = await (await ServiceHarness.StartAsync(host.NewUpdater())).HelloAsync();
        Assert.Equal(UpdatePhase.Ready, (await svc.CallAsync<UpdateState>("update.check", new UpdateCheckParams(true))).Phase);

        var error = await svc.ErrorAsync("update.install", new UpdateInstallParams("2.2"));

        // The error names the installer version, and status moves to Failed.
        Assert.Contains("2.1", error.Message);
        var status = await svc.CallAsync<UpdateState>("update.status");
        Assert.Equal(UpdatePhase.Failed, status.Phase);
    }

    [Fact]
    public async Task Auto_update_choice_survives_a_restart_and_is_pushed()
    {
        await using var host = await UpdateHost.StartAsync("[]");
        await using (var svc = await (await ServiceHarness.StartAsync(host.NewUpdater())).HelloAsync())
        {
            // Turning auto-update off returns the new value and pushes an Update event with the
            // same value.
            Assert.False((await svc.CallAsync<UpdateState>("update.setAuto", new UpdateAutoParams(false))).AutoUpdate);
            Assert.False(IpcLineChannel.FromElement<UpdateState>(svc.NextEvent(IpcEvents.Update))!.AutoUpdate);
        }

        // A new UpdateService on the same directory reads the saved choice, and the static flag
        // agrees with it.
        var restarted = host.NewUpdater();
        Assert.False(restarted.State.AutoUpdate);
        Assert.False(UpdateService.AutoUpdateEnabled);
        // Turned back on because the flag is process-wide and later tests share it.
        restarted.SetAutoUpdate(true);
    }
}
