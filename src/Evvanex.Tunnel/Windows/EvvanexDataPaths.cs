namespace Evvanex.Windows;

/// <summary>
/// Where EvvaNex keeps its files: one root under the running account's local application data (the app's logs,
/// and for the service, which runs as LocalSystem, a folder only SYSTEM and administrators can read), with the
/// short-lived files of a running tunnel in <see cref="RunDirectory"/>.
/// </summary>
public static class EvvanexDataPaths
{
    /// <summary>
    /// DoNotVerify builds the path even when the folder does not exist yet; EnsureRootExists
    /// creates it.
    /// </summary>
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "EvvaNex");

    /// <summary>Staging files of the live tunnel (the WireGuard configuration with its private key).</summary>
    public static string RunDirectory { get; } = Path.Combine(RootDirectory, "run");

    /// <summary>Creates the root and the run folder; cheap when they exist.</summary>
    public static void EnsureRootExists()
    {
        // Both calls are idempotent, so this runs on every connect.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(RunDirectory);
    }
}
