/*
 * Keeps one sign-in session in the fields of a single object. The session holds a device id made
 * once per instance, the access and refresh tokens with the access token's expiry as Unix
 * milliseconds, the last username and a lease token. Every method finishes at once and returns a
 * completed task, so the cancellation tokens are never read.
 */
using Evvanex.Core.Storage;

namespace Evvanex.Core.Example;

// The app keeps its session in protected storage on Windows; the example keeps it in memory.
internal sealed class MemorySessionStore : ISessionStore
{
    /// <summary>
    /// Built once per store with format N, which gives 32 hex digits and no dashes. Every
    /// EnsureDeviceIdAsync call on one instance returns this same id, and a new run gets a new one.
    /// </summary>
    private readonly string _deviceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// These start empty and go back to empty when cleared, so a getter returns null only if a
    /// caller stored null.
    /// </summary>
    private string _access = "", _refresh = "", _username = "", _lease = "";
    private long _accessExpiresAtMs;

    public Task<string> EnsureDeviceIdAsync(CancellationToken ct = default) => Task.FromResult(_deviceId);
    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(_access);
    public Task<string> GetRefreshTokenAsync(CancellationToken ct = default) => Task.FromResult(_refresh);
    public Task<long> GetAccessExpiresAtEpochMsAsync(CancellationToken ct = default) => Task.FromResult(_accessExpiresAtMs);

    public Task SaveSessionAsync(string accessToken, string refreshToken, long expiresInSeconds, long refreshExpiresInSeconds,
        CancellationToken ct = default)
    {
        (_access, _refresh) = (accessToken, refreshToken);
        // The expiry is stored as an absolute time: now plus the lifetime in milliseconds. For
        // example, 3600 s saved at 1,000,000 ms gives 4,600,000.
        _accessExpiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + expiresInSeconds * 1000;
        return Task.CompletedTask;
    }

    public Task ClearSessionAsync(CancellationToken ct = default)
    {
        (_access, _refresh, _accessExpiresAtMs) = ("", "", 0);
        return Task.CompletedTask;
    }

    public Task<string> GetLastUsernameAsync(CancellationToken ct = default) => Task.FromResult(_username);

    public Task SetLastUsernameAsync(string username, CancellationToken ct = default)
    {
        _username = username;
        return Task.CompletedTask;
    }

    public Task<string> GetLeaseTokenAsync(CancellationToken ct = default) => Task.FromResult(_lease);

    public Task SaveLeaseTokenAsync(string leaseToken, CancellationToken ct = default)
    {
        _lease = leaseToken;
        return Task.CompletedTask;
    }

    public Task ClearLeaseTokenAsync(CancellationToken ct = default)
    {
        _lease = "";
        return Task.CompletedTask;
    }
}
