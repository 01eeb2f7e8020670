using System;

namespace Evvanex.Core.Update
{
    /// <summary>
    /// Release versions as written in the manifest and the app ("1.2", "1.2.3"). A missing build
    /// number counts as 0, so "1.2" and "1.2.0" are the same version: the installer's file version
    /// is compared as major.minor.build against the manifest's.
    /// </summary>
    public static class EvvanexVersion
    {
        public static bool TryParse(string? text, out Version version)
        {
            version = new Version(0, 0, 0);
            // Rejects four-part versions, since Revision is set only when a fourth part exists,
            // and single numbers such as "1", which Version.TryParse refuses.
            if (!Version.TryParse(text?.Trim(), out var parsed) || parsed.Revision >= 0)
            {
                return false;
            }
            // Build is -1 when absent, so "1.2" becomes 1.2.0. On failure, version stays 0.0.0.
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            return true;
        }

        /// <summary>False when either side does not parse.</summary>
        public static bool IsNewer(string? candidate, string? baseline)
        {
            // "1.2.1" is newer than "1.2". "1.2" against "1.2.0" is not newer.
            return TryParse(candidate, out var c) && TryParse(baseline, out var b) && c > b;
        }
    }
}
