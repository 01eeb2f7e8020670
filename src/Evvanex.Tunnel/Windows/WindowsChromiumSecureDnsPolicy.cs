using Microsoft.Win32;

namespace Evvanex.Windows;

/// <summary>
/// Turns Secure DNS (DNS over HTTPS) off in Chromium browsers while the tunnel is up. DoH goes to a public
/// resolver over port 443, past the kill switch's DNS lock and around the tunnel's resolver. Set through the
/// browsers' machine policy (DnsOverHttpsMode = "off"); <see cref="Revert"/> restores what was there.
/// </summary>
public sealed class WindowsChromiumSecureDnsPolicy
{
    private const string ValueName = "DnsOverHttpsMode";

    private static readonly string[] PolicyKeys =
    {
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\Chromium",
    };

    // Key path -> the value it had before Apply (null = unset).
    private readonly Dictionary<string, object?> _previous = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sets the policy for every listed browser; throws when the registry cannot be written.</summary>
    public void Apply(Action<string>? log)
    {
        foreach (string path in PolicyKeys)
        {
            // Already set by this instance: skipping keeps the recorded value the browser's own,
            // so Revert never restores our "off".
            if (_previous.ContainsKey(path)) continue;
            using RegistryKey hklm = OpenMachineHive();
            using RegistryKey key = hklm.CreateSubKey(path, writable: true);
            object? before = key.GetValue(ValueName);
            key.SetValue(ValueName, "off", RegistryValueKind.String);
            // Recorded only after the write; if a later key throws, the keys already set stay
            // listed for Revert.
            _previous[path] = before;
        }

        log?.Invoke($"[DNS] Chromium Secure DNS policy set to off ({_previous.Count} browser polic{(_previous.Count == 1 ? "y" : "ies")}).");
    }

    /// <summary>Restores each browser's previous value (or removes ours); never throws.</summary>
    public void Revert(Action<string>? log)
    {
        if (_previous.Count == 0) return;
        int restored = 0;
        // ToArray because entries are removed inside the loop.
        foreach ((string path, object? before) in _previous.ToArray())
        {
            try
            {
                using RegistryKey hklm = OpenMachineHive();
                using RegistryKey? key = hklm.OpenSubKey(path, writable: true);
                if (key is not null)
                {
                    // Written back as a string whatever kind it had; a missing key counts as
                    // restored and its entry is dropped.
                    if (before is null)
                        key.DeleteValue(ValueName, throwOnMissingValue: false);
                    else
                        key.SetValue(ValueName, before, RegistryValueKind.String);
                }

                _previous.Remove(path);
                restored++;
            }
            catch (Exception ex)
            {
                // The failed key stays in _previous, so a later Revert tries it again.
                log?.Invoke($"[DNS] Chromium Secure DNS policy restore failed for {path}: {ex.Message}");
            }
        }

        log?.Invoke($"[DNS] Chromium Secure DNS policy restored for {restored} browser(s).");
    }

    // The 64-bit view: policies are read there whatever the bitness of this process.
    private static RegistryKey OpenMachineHive() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
}
