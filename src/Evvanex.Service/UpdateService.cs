/*
 * Keeps one update state and moves it through check, download and install. CheckNowAsync reads the
 * manifest, keeps the newest release above InstalledVersion and forgets any earlier package, then
 * may hand that release to DownloadAsync. DownloadAsync streams the installer to disk, verifies it
 * against the manifest, and only then records its path and sets Ready. InstallAsync accepts only
 * that Ready release and path, checks the file version, tells apps and launches it. _state,
 * _release and _packagePath change together under _gate, and every state change goes through Set,
 * which raises StateChanged.
 */
using System.Diagnostics;
using System.Text.Json;
using Evvanex.Core.Update;
using Evvanex.Ipc;
using Serilog;

namespace Evvanex.Service;

/// <summary>
/// The service's own updater: checks the release manifest, downloads the installer and keeps it
/// only when it matches the manifest, and launches it on request. Every state change is raised
/// through <see cref="StateChanged"/>, which the client hub sends as the <c>update</c> event.
/// </summary>
public sealed class UpdateService
{
    // The version hello reports; only a release newer than this is an update.
    private const string InstalledVersion = "2.1";
    /// <summary>
    /// Lives in the constructor's directory, next to the downloads folder, and holds only the
    /// auto-update choice.
    /// </summary>
    private const string SettingsFileName = "update-settings.json";

    private readonly string? _manifestUrl;
    private readonly string _directory;
    private readonly HttpClient _http;
    // Check, download and install never overlap: each one works on the package the last one left.
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly object _gate = new();
    private UpdateState _state;
    private UpdateRelease? _release;
    private string? _packagePath;

    /// <param name="manifestUrl">The manifest address from the service's settings; null means the
    /// channel's address in <see cref="UpdateManifest"/>.</param>
    /// <param name="directory">Where the auto-update choice and downloaded installers are kept.</param>
    public UpdateService(string? manifestUrl, string directory, HttpClient http)
    {
        // A blank or whitespace setting counts as absent. In that case each check takes the URL
        // for the channel in the current state.
        this._manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? null : manifestUrl.Trim();
        this._directory = directory;
        this._http = http;
        var auto = this.LoadAutoUpdate();
        this._state = new UpdateState { AutoUpdate = auto };
        // The property is static, so whichever constructor or SetAutoUpdate call ran last decides
        // the value for the whole process.
        AutoUpdateEnabled = auto;
    }

    /// <summary>The persisted auto-update choice of the running service.</summary>
    public static bool AutoUpdateEnabled { get; private set; } = true;

    /// <summary>
    /// Raised outside the lock with the state Set just stored. A subscriber that throws is logged
    /// and does not break the update flow.
    /// </summary>
    public event Action<UpdateState>? StateChanged;

    /// <summary>Raised right before the installer is started, so apps can let go of the service.</summary>
    public event Action? ShuttingDownForUpdate;

    public UpdateState State
    {
        get { lock (this._gate) return this._state; }
    }

    /// <summary>
    /// download is only honoured when the check finds a newer release. A failed check returns the
    /// Failed state instead of throwing. The exception is cancellation through ct, which is
    /// rethrown after Failed is recorded.
    /// </summary>
    public async Task<UpdateState> CheckNowAsync(CancellationToken ct, bool download)
    {
        await this._busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var url = this._manifestUrl ?? UpdateManifest.ManifestUrlFor(this.State.Channel);
            this.Set(s => s with { Phase = UpdatePhase.Checking, Error = null });
            UpdateRelease? newest;
            try
            {
                var releases = UpdateManifest.Parse(await this._http.GetStringAsync(url, ct).ConfigureAwait(false));
                // critical is worked out over all releases on its own, not just from newest.
                newest = UpdateManifest.NewestNewerThan(releases, InstalledVersion);
                var critical = UpdateManifest.AnyCriticalNewerThan(releases, InstalledVersion);
                lock (this._gate)
                {
                    this._release = newest;
                    // Clearing the path means a package from an earlier check can never be
                    // installed as this release, because InstallAsync needs a non-null path.
                    this._packagePath = null;
                }
                this.Set(s => s with
                {
                    Phase = newest is null ? UpdatePhase.Idle : UpdatePhase.Available,
                    Version = newest?.Version,
                    Critical = critical,
                    LastCheckedUtc = DateTimeOffset.UtcNow,
                });
                Log.Information("Update check: {Result}", newest is null ? "up to date" : $"{newest.Version} available");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Update check failed");
                this.Set(s => s with { Phase = UpdatePhase.Failed, Error = ex.Message, LastCheckedUtc = DateTimeOffset.UtcNow });
                // An HttpClient timeout also surfaces as a cancellation, but ct is not cancelled
                // then, so it is reported as an ordinary Failed check.
                if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
                return this.State;
            }

            if (newest is not null && download)
                await this.DownloadAsync(newest, ct).ConfigureAwait(false);
            return this.State;
        }
        finally
        {
            this._busy.Release();
        }
    }

    /// <summary>
    /// Runs inside the caller's _busy hold. It ends in Ready with _packagePath set, or in Failed
    /// with the file deleted.
    /// </summary>
    private async Task DownloadAsync(UpdateRelease release, CancellationToken ct)
    {
        this.Set(s => s with { Phase = UpdatePhase.Downloading });
        var folder = Path.Combine(this._directory, "downloads");
        // The file name carries the version, so downloading the same version again overwrites the
        // earlier file through File.Create.
        var path = Path.Combine(folder, $"EvvanexVpnSetup-{release.Version}.exe");
        string reason;
        try
        {
            Directory.CreateDirectory(folder);
            // ResponseHeadersRead lets the body be streamed to disk chunk by chunk instead of
            // buffered in memory.
            using (var response = await this._http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                       .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var target = File.Create(path);
                // Stop reading once the body outgrows what the manifest announced (never past the
                // installer cap); the size check below then rejects the file.
                var limit = Math.Min(release.Size ?? UpdatePackageCheck.MaxInstallerBytes, UpdatePackageCheck.MaxInstallerBytes);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                    // The chunk that crosses the limit is still written, so the file can exceed
                    // the limit by at most one 81920-byte buffer. With a Size of null, the limit
                    // is the installer cap.
                    if (total > limit) break;
                }
            }

            // Both streams were closed when the using block ended, so the check reads a complete,
            // released file.
            if (UpdatePackageCheck.MatchesManifest(path, release, out reason))
            {
                lock (this._gate) this._packagePath = path;
                this.Set(s => s with { Phase = UpdatePhase.Ready, Error = null });
                Log.Information("Update {Version} downloaded and verified", release.Version);
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception other than caller cancellation falls through to the rejection below,
            // which logs it, deletes the file and sets Failed.
            reason = ex.Message;
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                // A cancelled download leaves no partial installer behind.
                TryDelete(path);
                this.Set(s => s with { Phase = UpdatePhase.Failed, Error = reason });
                throw;
            }
        }

        // Reached when MatchesManifest refuses the file, with its out reason, or after a
        // non-cancellation exception.
        Log.Warning("Update {Version} download rejected: {Reason}", release.Version, reason);
        TryDelete(path);
        this.Set(s => s with { Phase = UpdatePhase.Failed, Error = reason });
    }

    /// <summary>
    /// The file is written first. If that write throws, neither the static flag nor the state
    /// changes. This call does not take _busy.
    /// </summary>
    public void SetAutoUpdate(bool enabled)
    {
        Directory.CreateDirectory(this._directory);
        File.WriteAllText(Path.Combine(this._directory, SettingsFileName),
            JsonSerializer.Serialize(new UpdateSettings(enabled)));
        AutoUpdateEnabled = enabled;
        this.Set(s => s with { AutoUpdate = enabled });
    }

    /// <summary>
    /// Installs the downloaded package: only a Ready one whose installer file version is the
    /// manifest's and newer than this service. Apps are told first, then the installer starts.
    /// </summary>
    public async Task InstallAsync(string? version, bool launch, CancellationToken ct)
    {
        await this._busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            UpdateRelease? release;
            string? path;
            UpdatePhase phase;
            // The three values are read in one lock so that release, path and phase belong to the
            // same moment.
            lock (this._gate)
            {
                release = this._release;
                path = this._packagePath;
                phase = this._state.Phase;
            }
            if (phase != UpdatePhase.Ready || release is null || path is null)
                throw new InvalidOperationException("No downloaded update is ready to install.");
            // version is optional. It is trimmed and then compared ordinally, so " 2.2 " matches
            // "2.2" but "2.2.0" does not.
            if (version is not null && !string.Equals(version.Trim(), release.Version, StringComparison.Ordinal))
                throw new InvalidOperationException($"The downloaded update is {release.Version}, not {version}.");

            var info = FileVersionInfo.GetVersionInfo(path);
            // The revision part of the file version is left out, which matches the three-part
            // versions EvvanexVersion compares.
            var fileVersion = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            if (!UpdatePackageCheck.IsAcceptableVersion(fileVersion, release.Version, InstalledVersion, out var reason))
            {
                Log.Warning("Update {Version} refused: {Reason}", release.Version, reason);
                this.Set(s => s with { Phase = UpdatePhase.Failed, Error = reason });
                throw new InvalidOperationException(reason);
            }

            // Apps are told before the state turns Installing and before the installer runs. With
            // launch false the state still ends in Installing, but nothing is started.
            this.ShuttingDownForUpdate?.Invoke();
            this.Set(s => s with { Phase = UpdatePhase.Installing, Error = null });
            if (!launch) return;

            try
            {
                Log.Information("Launching the installer for {Version}: {Path}", release.Version, path);
                // Disposing the Process object only releases the handle; the installer keeps
                // running.
                using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The installer did not start");
                this.Set(s => s with { Phase = UpdatePhase.Failed, Error = ex.Message });
                throw;
            }
        }
        finally
        {
            this._busy.Release();
        }
    }

    /// <summary>
    /// A missing file or a JSON null both mean on. An unreadable file also means on and is logged.
    /// </summary>
    private bool LoadAutoUpdate()
    {
        var file = Path.Combine(this._directory, SettingsFileName);
        try
        {
            return !File.Exists(file)
                   || (JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(file))?.AutoUpdate ?? true);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Update settings unreadable; auto-update stays on");
            return true;
        }
    }

    /// <summary>
    /// The change is applied to the current state under the lock, so two concurrent Set calls
    /// cannot overwrite each other's fields.
    /// </summary>
    private void Set(Func<UpdateState, UpdateState> change)
    {
        UpdateState next;
        lock (this._gate)
        {
            next = change(this._state);
            this._state = next;
        }
        try { this.StateChanged?.Invoke(next); }
        catch (Exception ex) { Log.Warning(ex, "Update state subscriber failed"); }
    }

    /// <summary>
    /// Failures are ignored. Deleting a file that does not exist does not throw.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Serialised as {"AutoUpdate":true} or {"AutoUpdate":false}.
    /// </summary>
    private sealed record UpdateSettings(bool AutoUpdate);
}
