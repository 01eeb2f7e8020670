/*
 * Declares one asynchronous, cancellable call that clears a stored tunnel snapshot.
 */
namespace Evvanex.Core.Storage;

public interface ITunnelSnapshotStore
{
    Task ClearTunnelSnapshotAsync(CancellationToken cancellationToken = default);
}
