/*
 * Keeps one Windows user's session tokens, device id, last username and lease token as a single
 * SessionState, stored as JSON in a DPAPI-protected file through UserProtectedFile. Each getter
 * reads the whole file and returns one field. Each change goes through UpdateAsync, which loads,
 * edits and saves under the file's one lock, so concurrent writes to different fields do not
 * overwrite each other. A missing or unreadable file reads as a fresh SessionState, so the getters
 * then return empty strings and zero.
 */
using System.Runtime.Versioning;
using Evvanex.Core.Storage;

namespace Evvanex.Windows;

/// <summary>
/// The signed-in session, device id, last username and lease token of this Windows user, kept in
/// one DPAPI-protected file under <see cref="EvvanexDataPaths.RootDirectory"/>.
/// </summary>
public sealed class WindowsSessionStore : ISessionStore
{
    internal const string FileName = "session.dat";

    private readonly UserProtectedFile<SessionState> _file;

    [SupportedOSPlatform("windows")]
    public WindowsSessionStore()
        : this(new UserProtectedFile<SessionState>(Path.Combine(EvvanexDataPaths.RootDirectory, FileName)))
    {
    }

    /// <summary>
    /// Takes any UserProtectedFile, including one built with its internal constructor's own protect
    /// and unprotect functions, so the store can run without DPAPI.
    /// </summary>
    internal WindowsSessionStore(UserProtectedFile<SessionState> file)
    {
        _file = file;
    }

    /// <summary>The device id is made once and kept across sign-outs: the backend ties leases to it.</summary>
    public Task<string> EnsureDeviceIdAsync(CancellationToken cancellationToken = default) =>
        _file.UpdateAsync(
            s =>
            {
                // An empty or whitespace id, as in a fresh or unreadable file, gets a new GUID;
                // otherwise the stored id comes back unchanged, so repeated calls agree. The file
                // is saved either way, because UpdateAsync always writes.
                if (string.IsNullOrWhiteSpace(s.DeviceId))
                {
                    // Format "D" gives 32 hex digits in hyphenated 8-4-4-4-12 groups.
                    s.DeviceId = Guid.NewGuid().ToString("D");
                }

                return s.DeviceId;
            },
            cancellationToken);

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) =>
        (await _file.ReadAsync(cancellationToken).ConfigureAwait(false)).AccessToken;

    public async Task<string> GetRefreshTokenAsync(CancellationToken cancellationToken = default) =>
        (await _file.ReadAsync(cancellationToken).ConfigureAwait(false)).RefreshToken;

    public async Task<long> GetAccessExpiresAtEpochMsAsync(CancellationToken cancellationToken = default) =>
        (await _file.ReadAsync(cancellationToken).ConfigureAwait(false)).AccessExpiresAtEpochMs;

    public Task SaveSessionAsync(
        string accessToken,
        string refreshToken,
        long expiresInSeconds,
        long refreshExpiresInSeconds,
        CancellationToken cancellationToken = default)
    {
        // The clock is read once, before the lock is taken, so both expiries count from the same
        // instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return _file.UpdateAsync(
            s =>
            {
                s.AccessToken = accessToken;
                s.RefreshToken = refreshToken;
                // Seconds become epoch milliseconds: with now = 1,000,000 and expiresInSeconds =
                // 3600, the expiry is 1,000,000 + 3,600,000 = 4,600,000.
                s.AccessExpiresAtEpochMs = now + expiresInSeconds * 1000L;
                s.RefreshExpiresAtEpochMs = now + refreshExpiresInSeconds * 1000L;
                // The value is discarded; it exists only because UpdateAsync needs a result type.
                return true;
            },
            cancellationToken);
    }

    /// <summary>Signs out; the device id and last username stay for the next sign-in.</summary>
    public Task ClearSessionAsync(CancellationToken cancellationToken = default) =>
        _file.UpdateAsync(
            s =>
            {
                // Only the token fields are reset; LeaseToken also stays, and only
                // ClearLeaseTokenAsync empties it.
                s.AccessToken = "";
                s.RefreshToken = "";
                s.AccessExpiresAtEpochMs = 0;
                s.RefreshExpiresAtEpochMs = 0;
                return true;
            },
            cancellationToken);

    public async Task<string> GetLastUsernameAsync(CancellationToken cancellationToken = default) =>
        (await _file.ReadAsync(cancellationToken).ConfigureAwait(false)).LastUsername;

    public Task SetLastUsernameAsync(string username, CancellationToken cancellationToken = default) =>
        _file.UpdateAsync(s => s.LastUsername = username, cancellationToken);

    public async Task<string> GetLeaseTokenAsync(CancellationToken cancellationToken = default) =>
        (await _file.ReadAsync(cancellationToken).ConfigureAwait(false)).LeaseToken;

    public Task SaveLeaseTokenAsync(string leaseToken, CancellationToken cancellationToken = default) =>
        _file.UpdateAsync(s => s.LeaseToken = leaseToken, cancellationToken);

    public Task ClearLeaseTokenAsync(CancellationToken cancellationToken = default) =>
        _file.UpdateAsync(s => s.LeaseToken = "", cancellationToken);

    internal sealed class SessionState
    {
        public string DeviceId { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>
        /// Zero here means no session, as after sign-out or with an unreadable file.
        /// </summary>
        public long AccessExpiresAtEpochMs { get; set; }
        public long RefreshExpiresAtEpochMs { get; set; }
        public string LastUsername { get; set; } = "";
        public string LeaseToken { get; set; } = "";
    }
}
