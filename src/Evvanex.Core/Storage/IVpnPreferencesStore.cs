/*
 * Declares async, cancellable loading and saving of a whole VpnPreferencesSnapshot as one unit.
 */
namespace Evvanex.Core.Storage;

public interface IVpnPreferencesStore
{
    Task<VpnPreferencesSnapshot> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(VpnPreferencesSnapshot snapshot, CancellationToken cancellationToken = default);
}
