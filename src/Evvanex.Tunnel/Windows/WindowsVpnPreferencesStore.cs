using System.Runtime.Versioning;
using Evvanex.Core.Storage;

namespace Evvanex.Windows;

/// <summary>
/// The app's preferences snapshot for this Windows user, in a DPAPI-protected file under
/// <see cref="EvvanexDataPaths.RootDirectory"/> (it carries the last WireGuard and Stealth configs).
/// </summary>
public sealed class WindowsVpnPreferencesStore : IVpnPreferencesStore
{
    /// <summary>
    /// Renaming the file makes the store start from defaults.
    /// </summary>
    internal const string FileName = "preferences.dat";

    private readonly UserProtectedFile<VpnPreferencesSnapshot> _file;

    [SupportedOSPlatform("windows")]
    public WindowsVpnPreferencesStore()
        : this(new UserProtectedFile<VpnPreferencesSnapshot>(Path.Combine(EvvanexDataPaths.RootDirectory, FileName)))
    {
    }

    internal WindowsVpnPreferencesStore(UserProtectedFile<VpnPreferencesSnapshot> file)
    {
        _file = file;
    }

    public Task<VpnPreferencesSnapshot> LoadAsync(CancellationToken cancellationToken = default) =>
        _file.ReadAsync(cancellationToken);

    /// <summary>
    /// Whole-snapshot write: anything saved by another caller since this snapshot was loaded is
    /// overwritten.
    /// </summary>
    public Task SaveAsync(VpnPreferencesSnapshot snapshot, CancellationToken cancellationToken = default) =>
        _file.WriteAsync(snapshot, cancellationToken);
}
