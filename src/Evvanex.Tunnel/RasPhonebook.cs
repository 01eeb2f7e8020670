/*
 * Repairs the server address of an existing VPN entry in a RAS phonebook. MayContain is a cheap
 * text check on the phonebook file before any RAS call. TrySetServerAddress then uses
 * TryReadEntry, which queries the size and fills a RASENTRYW buffer. It checks the entry's shape,
 * overwrites the phone-number field in place and saves the entry with RasSetEntryProperties. It
 * then reads the entry a second time and compares the stored address. Every buffer that
 * TryReadEntry returns successfully is freed by the caller. The two path properties point to the
 * per-user and all-users rasphone.pbk.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Evvanex.Tunnel
{
    /// <summary>Reads and repairs the server address of an existing VPN entry in a Windows RAS
    /// phonebook. The entry's server address lives in the OS phonebook, so it is changed through
    /// the RAS API rather than by editing the file.</summary>
    internal static class RasPhonebook
    {
        private const uint ErrorBufferTooSmall = 603;
        private const uint ErrorCannotFindPhonebookEntry = 623;
        /// <summary>
        /// The offsets below index into the buffer that TryReadEntry fills, and they assume a
        /// layout of at least RasEntrySize bytes, which TryReadEntry enforces.
        /// </summary>
        private const int RasEntrySize = 6724;
        private const int PhoneNumberOffset = 38;
        private const int MaxPhoneNumberChars = 128;
        private const int TypeOffset = 3496;
        private const int CustomAuthKeyOffset = 3504;
        private const int VpnStrategyOffset = 4044;
        private const int RasetVpn = 2;
        private const int EapTypeMschapV2 = 26;
        private const int VsIkev2Only = 7;

        [DllImport("rasapi32.dll", EntryPoint = "RasDeleteEntryW", CharSet = CharSet.Unicode)]
        private static extern uint RasDeleteEntry([MarshalAs(UnmanagedType.LPWStr)] string? lpszPhonebook,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszEntry);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetEntryPropertiesW", CharSet = CharSet.Unicode)]
        private static extern uint RasGetEntryProperties([MarshalAs(UnmanagedType.LPWStr)] string? lpszPhonebook,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszEntry,
            IntPtr lpRasEntry, ref uint lpdwEntryInfoSize, IntPtr lpbDeviceInfo, IntPtr lpdwDeviceInfoSize);

        [DllImport("rasapi32.dll", EntryPoint = "RasSetEntryPropertiesW", CharSet = CharSet.Unicode)]
        private static extern uint RasSetEntryProperties([MarshalAs(UnmanagedType.LPWStr)] string? lpszPhonebook,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszEntry,
            IntPtr lpRasEntry, uint dwEntryInfoSize, IntPtr lpbDeviceInfo, uint dwDeviceInfoSize);

        /// <summary>Cheap gate before load+unload: a phonebook with no mention of the entry
        /// cannot be the one RAS resolved it from.</summary>
        public static bool MayContain(string phonebookPath, string entryName)
        {
            try
            {
                // Ordinal search for the section header: an entry named Work VPN matches the text
                // [Work VPN]. A missing file returns false without reading.
                return File.Exists(phonebookPath) &&
                       File.ReadAllText(phonebookPath).Contains("[" + entryName + "]", StringComparison.Ordinal);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return true;    // can't rule it out; the RAS call itself settles it
            }
        }

        /// <summary>Reads the entry through RasGetEntryProperties, checks that it is an IKEv2 VPN
        /// entry, writes the server address into szLocalPhoneNumber and persists it through
        /// RasSetEntryProperties, then reads the entry back to confirm the address.</summary>
        public static bool TrySetServerAddress(string phonebookPath, string entryName, string serverAddress,
            out string failure)
        {
            // szLocalPhoneNumber holds RAS_MaxPhoneNumber characters plus the terminator.
            if (serverAddress.Length is > MaxPhoneNumberChars or 0)
            {
                // Both an empty address and one of 129 or more characters are rejected before any
                // RAS call.
                failure = $"server address is {serverAddress.Length} characters";
                return false;
            }

            try
            {
                // On success, TryReadEntry hands over an allocated buffer, which the finally below
                // frees. On failure, it has already freed the buffer and set failure.
                if (!TryReadEntry(phonebookPath, entryName, out IntPtr buffer, out uint bufferSize, out failure))
                    return false;
                try
                {
                    // The entry is written only if it is a VPN entry with EAP type 26 and the
                    // IKEv2-only strategy. Any other shape returns false and reports the three
                    // values.
                    int type = Marshal.ReadInt32(buffer, TypeOffset);
                    int customAuthKey = Marshal.ReadInt32(buffer, CustomAuthKeyOffset);
                    int vpnStrategy = Marshal.ReadInt32(buffer, VpnStrategyOffset);
                    if (type != RasetVpn || customAuthKey != EapTypeMschapV2 || vpnStrategy != VsIkev2Only)
                    {
                        failure = $"unexpected entry shape (type {type}, auth {customAuthKey}, strategy {vpnStrategy})";
                        return false;
                    }

                    // This is a 258-byte zeroed array. A 10-character address fills 20 bytes and
                    // the other 238 stay zero, which terminates the string and clears any longer
                    // address already in the field.
                    byte[] wide = new byte[(MaxPhoneNumberChars + 1) * 2];    // RAS_MaxPhoneNumber WCHARs + terminator
                    Encoding.Unicode.GetBytes(serverAddress, 0, serverAddress.Length, wide, 0);
                    Marshal.Copy(wide, 0, buffer + PhoneNumberOffset, wide.Length);

                    // Sends back the whole buffer with the size reported by the read, so fields
                    // beyond the phone number keep the values RAS returned.
                    uint setError = RasSetEntryProperties(phonebookPath, entryName, buffer, bufferSize,
                        IntPtr.Zero, 0);
                    if (setError != 0)
                    {
                        failure = $"RasSetEntryProperties returned {setError}";
                        return false;
                    }
                }
                finally
                {
                    // Runs whether or not the set succeeded. The read-back below allocates a
                    // buffer of its own.
                    Marshal.FreeHGlobal(buffer);
                }

                // read back: failing to show the written address is a failed repair, not a warning
                if (!TryReadEntry(phonebookPath, entryName, out IntPtr again, out uint againSize, out failure))
                    return false;
                try
                {
                    // Reads up to the null terminator at the same offset. The zero padding written
                    // above is what ends the string.
                    string written = Marshal.PtrToStringUni(again + PhoneNumberOffset) ?? "";
                    if (!string.Equals(written, serverAddress, StringComparison.Ordinal))
                    {
                        failure = $"read-back shows '{written}'";
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(again);
                }
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A missing rasapi32.dll or entry point becomes a failure message. Other
                // exceptions still propagate.
                failure = ex.Message;
                return false;
            }
        }

        private static bool TryReadEntry(string phonebookPath, string entryName,
            out IntPtr buffer, out uint size, out string failure)
        {
            buffer = IntPtr.Zero;
            size = 0;
            // A null buffer with size 0 asks RAS for the size it needs. Only
            // ERROR_BUFFER_TOO_SMALL with at least RasEntrySize bytes counts as success. Any other
            // code, such as a missing entry, fails here.
            uint error = RasGetEntryProperties(phonebookPath, entryName, IntPtr.Zero, ref size,
                IntPtr.Zero, IntPtr.Zero);
            if (error != ErrorBufferTooSmall || size < RasEntrySize)
            {
                failure = $"RasGetEntryProperties size query returned {error} ({size} bytes)";
                return false;
            }
            buffer = Marshal.AllocHGlobal((int)size);
            Marshal.Copy(new byte[(int)size], 0, buffer, (int)size);    // Marshal AllocHGlobal doesn't zero
            // dwSize carries the fixed structure size, while size passes the full buffer length,
            // which may be larger.
            Marshal.WriteInt32(buffer, 0, RasEntrySize);                // dwSize of RASENTRYW
            error = RasGetEntryProperties(phonebookPath, entryName, buffer, ref size, IntPtr.Zero, IntPtr.Zero);
            if (error != 0)
            {
                // Freed and zeroed here, so callers free the buffer only when this method returns
                // true.
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
                failure = $"RasGetEntryProperties returned {error}";
                return false;
            }
            failure = "";
            return true;
        }

        /// <summary>
        /// Builds Microsoft\Network\Connections\Pbk\rasphone.pbk under the given special folder.
        /// </summary>
        private static string PhonebookPath(Environment.SpecialFolder root) => Path.Combine(
            Environment.GetFolderPath(root), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        /// <summary>
        /// Both paths are resolved once, when the class is first initialised.
        /// </summary>
        public static string UserPhonebookPath { get; } = PhonebookPath(Environment.SpecialFolder.ApplicationData);
        public static string AllUserPhonebookPath { get; } = PhonebookPath(Environment.SpecialFolder.CommonApplicationData);
    }
}
