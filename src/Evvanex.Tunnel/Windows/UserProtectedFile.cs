using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvanex.Windows;

/// <summary>
/// One JSON document in a file under the user's data folder, encrypted with DPAPI for the current
/// user: the stores hold tokens and the last tunnel config (with its private key), which another
/// account on the machine must not be able to read.
/// </summary>
internal sealed class UserProtectedFile<T> where T : class, new()
{
    /// <summary>
    /// Bound into every seal. Changing it makes existing files unreadable, and LoadAsync then falls
    /// back to defaults (signed out).
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaNex VPN user store");

    // Fill the collections a new T already holds instead of replacing them, so dictionaries keep the
    // comparer their declaration gives (region keys are case-insensitive in the preferences).
    private static readonly JsonSerializerOptions Json = new()
    {
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    /// <summary>
    /// One gate per instance: it orders callers of this object only, not other instances on the
    /// same path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    [SupportedOSPlatform("windows")]
    public UserProtectedFile(string path)
        : this(
            path,
            data => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser),
            data => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>
    /// Test seam: protect and unprotect can be swapped for functions that do not use DPAPI.
    /// </summary>
    internal UserProtectedFile(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    public async Task<T> ReadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the whole document; a field another caller changed since its read is lost.
    /// UpdateAsync avoids that.
    /// </summary>
    public async Task WriteAsync(T value, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SaveAsync(value, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Read, change and write back under one lock so concurrent callers do not lose each other's fields.</summary>
    public async Task<TResult> UpdateAsync<TResult>(Func<T, TResult> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var value = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // change runs while the gate is held and must not call back into this file;
            // SemaphoreSlim is not reentrant, so it would wait forever.
            var result = change(value);
            // When change throws, nothing is written and the file keeps its previous contents.
            await SaveAsync(value, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<T> LoadAsync(CancellationToken cancellationToken)
    {
        byte[] sealedBytes;
        try
        {
            sealedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new T();
        }

        // A file another user or machine sealed, or one cut short by a crash, cannot be read back:
        // start from the defaults (signed out) rather than keep the app from starting.
        try
        {
            // A file holding a JSON null also yields defaults.
            return JsonSerializer.Deserialize<T>(_unprotect(sealedBytes), Json) ?? new T();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return new T();
        }
    }

    private async Task SaveAsync(T value, CancellationToken cancellationToken)
    {
        // Writes create the folder; reads treat a missing folder like a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var sealedBytes = _protect(JsonSerializer.SerializeToUtf8Bytes(value, Json));

        // Write beside and swap in, so a crash mid-write leaves the previous file whole.
        var temp = _path + ".tmp";
        // The temp name is fixed; the gate keeps writers of this instance from sharing it at once.
        await File.WriteAllBytesAsync(temp, sealedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(temp, _path, overwrite: true);
    }
}
