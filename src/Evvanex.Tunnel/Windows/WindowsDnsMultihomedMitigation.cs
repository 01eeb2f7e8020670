using Microsoft.Win32;

namespace Evvanex.Windows;

/// <summary>
/// Turns off Smart Multi-Homed Name Resolution while the tunnel pins DNS. With SMHNR on, the DNS client sends
/// each query to every adapter's resolvers at once and takes the first answer, so lookups also leave on the
/// physical uplink. The machine-wide policy value is restored by <see cref="Revert"/>.
/// </summary>
public sealed class WindowsDnsMultihomedMitigation
{
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
    private const string ValueName = "DisableSmartNameResolution";

    private bool _applied;
    private object? _previous;

    /// <summary>Sets the policy; throws when the registry cannot be written (the caller logs it).</summary>
    public void Apply(Action<string>? log)
    {
        // A second Apply would record our own 1 as the previous value.
        if (_applied) return;
        using RegistryKey hklm = OpenMachineHive();
        using RegistryKey key = hklm.CreateSubKey(PolicyKey, writable: true);
        // null when the value was unset; Revert then deletes it instead of writing one back.
        _previous = key.GetValue(ValueName);
        key.SetValue(ValueName, 1, RegistryValueKind.DWord);
        _applied = true;
        log?.Invoke($"[DNS] SMHNR disabled (policy {ValueName}=1; was {_previous ?? "unset"}).");
    }

    /// <summary>Puts the previous value back (or removes it); never throws.</summary>
    public void Revert(Action<string>? log)
    {
        // Nothing recorded: a value this instance did not set is never touched.
        if (!_applied) return;
        try
        {
            using RegistryKey hklm = OpenMachineHive();
            using RegistryKey? key = hklm.OpenSubKey(PolicyKey, writable: true);
            if (key is not null)
            {
                if (_previous is null)
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                else
                    key.SetValue(ValueName, _previous, RegistryValueKind.DWord);
            }

            // Cleared only after the restore succeeds; on failure _applied stays true so Revert
            // can run again.
            _applied = false;
            log?.Invoke($"[DNS] SMHNR policy restored ({ValueName} {(_previous is null ? "removed" : "=" + _previous)}).");
        }
        catch (Exception ex)
        {
            log?.Invoke($"[DNS] SMHNR policy restore failed: {ex.Message}");
        }
    }

    // The 64-bit view: policies are read there whatever the bitness of this process.
    private static RegistryKey OpenMachineHive() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
}
