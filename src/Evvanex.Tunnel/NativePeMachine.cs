using System;
using System.IO;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Reads the PE/COFF machine type from a Windows executable or DLL on disk.
    /// Used to fail early if a DLL is the wrong architecture (e.g. x86 wintun.dll
    /// next to an x64 host).
    /// </summary>
    internal static class NativePeMachine
    {
        /// <summary>IMAGE_FILE_MACHINE_AMD64 (0x8664) — required for this app on Windows x64.</summary>
        private const ushort ImageFileMachineAmd64 = 0x8664;

        /// <summary>IMAGE_FILE_MACHINE_I386 (0x014c) — 32-bit Intel.</summary>
        private const ushort ImageFileMachineI386 = 0x014C;

        /// <summary>IMAGE_FILE_MACHINE_ARM64 (0xaa64).</summary>
        private const ushort ImageFileMachineArm64 = 0xAA64;

        /// <summary>
        /// Sets <paramref name="machine"/> on success. Returns false with
        /// <paramref name="error"/> if the file is missing or not a valid PE.
        /// </summary>
        internal static bool TryGetMachine(string path, out ushort machine, out string? error)
        {
            machine = 0;
            error = null;
            try
            {
                using var fs = File.OpenRead(path);
                // 64 bytes is the DOS header size, and the PE offset read below occupies bytes
                // 0x3C (60) through 63.
                if (fs.Length < 64)
                {
                    error = "File too small to be a PE image.";
                    return false;
                }

                Span<byte> dosSig = stackalloc byte[4];
                // Four bytes are read but only the MZ pair is checked. The 64-byte minimum
                // guarantees the read is full.
                if (fs.Read(dosSig) != 4 || dosSig[0] != 'M' || dosSig[1] != 'Z')
                {
                    error = "Not a PE executable (missing MZ).";
                    return false;
                }

                fs.Position = 0x3C;
                Span<byte> peOffsetBuf = stackalloc byte[4];
                if (fs.Read(peOffsetBuf) != 4)
                {
                    error = "Could not read PE offset.";
                    return false;
                }

                // BitConverter uses host byte order, and PE fields are little-endian, which
                // matches x64 and ARM64 Windows hosts.
                int peOffset = BitConverter.ToInt32(peOffsetBuf);
                // Six bytes must follow the offset: 4 for the PE signature and 2 for the machine
                // field. A 1000-byte file allows offsets up to 994.
                if (peOffset < 0 || peOffset > fs.Length - 6)
                {
                    error = "Invalid PE header offset.";
                    return false;
                }

                fs.Position = peOffset;
                Span<byte> peSig = stackalloc byte[4];
                if (fs.Read(peSig) != 4 ||
                    peSig[0] != 'P' || peSig[1] != 'E' || peSig[2] != 0 || peSig[3] != 0)
                {
                    error = "Invalid PE signature.";
                    return false;
                }

                // The machine field comes directly after the signature, so no seek is needed.
                Span<byte> machineBuf = stackalloc byte[2];
                if (fs.Read(machineBuf) != 2)
                {
                    error = "Could not read machine type.";
                    return false;
                }

                machine = BitConverter.ToUInt16(machineBuf);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure becomes false plus a message, so this method does not throw.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Human-readable machine name for logs and error messages.</summary>
        internal static string DescribeMachine(ushort machine) => machine switch
        {
            ImageFileMachineAmd64 => "AMD64 (correct for this 64-bit app)",
            ImageFileMachineI386 => "x86 (32-bit) — wrong for this app; use amd64/x64 DLLs",
            ImageFileMachineArm64 => "ARM64 — wrong for this x64 app",
            _ => $"0x{machine:X4}"
        };

        /// <summary>Throws if the file cannot be read or is not built for AMD64.</summary>
        internal static void AssertIsAmd64OrThrow(string dllPath)
        {
            // Unreadable files throw InvalidOperationException, while a readable image of another
            // architecture throws BadImageFormatException.
            if (!TryGetMachine(dllPath, out ushort machine, out string? error))
                throw new InvalidOperationException($"Cannot read PE header of '{dllPath}': {error ?? "unknown"}");

            if (machine != ImageFileMachineAmd64)
            {
                throw new BadImageFormatException(
                    $"The DLL '{dllPath}' is not 64-bit (AMD64). It reports {DescribeMachine(machine)}. " +
                    "Download amd64/x64 builds from https://download.wireguard.com/wireguard-nt/ and " +
                    "https://www.wintun.net/ and place them in the x64 folder next to Evvanex.App.exe.");
            }
        }
    }
}
