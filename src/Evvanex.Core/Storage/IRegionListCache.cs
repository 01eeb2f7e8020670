/*
 * Declares an async cache contract, keyed by a protocol string, for a region list and nearest
 * region.
 */
namespace Evvanex.Core.Storage;

public interface IRegionListCache
{
    Task<CachedRegionList> TryGetAsync(string protocol, CancellationToken cancellationToken = default);

    Task<bool> SaveIfChangedAsync(
        string protocol,
        IReadOnlyList<string> regions,
        string nearestRegion,
        CancellationToken cancellationToken = default);
}
