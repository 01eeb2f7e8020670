/*
 * Declares asynchronous, cancellable storage for a device id, an access and refresh token pair
 * with an access expiry, a last username, and a lease token. The session and the lease token each
 * have their own save and clear calls.
 */
namespace Evvanex.Core.Storage;

public interface ISessionStore
{
    Task<string> EnsureDeviceIdAsync(CancellationToken cancellationToken = default);
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    Task<string> GetRefreshTokenAsync(CancellationToken cancellationToken = default);
    Task<long> GetAccessExpiresAtEpochMsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lifetimes are passed in as second counts, while the access expiry is read back through a
    /// separate getter as epoch milliseconds.
    /// </summary>
    Task SaveSessionAsync(
        string accessToken,
        string refreshToken,
        long expiresInSeconds,
        long refreshExpiresInSeconds,
        CancellationToken cancellationToken = default);

    Task ClearSessionAsync(CancellationToken cancellationToken = default);
    Task<string> GetLastUsernameAsync(CancellationToken cancellationToken = default);
    Task SetLastUsernameAsync(string username, CancellationToken cancellationToken = default);
    Task<string> GetLeaseTokenAsync(CancellationToken cancellationToken = default);
    Task SaveLeaseTokenAsync(string leaseToken, CancellationToken cancellationToken = default);
    Task ClearLeaseTokenAsync(CancellationToken cancellationToken = default);
}
