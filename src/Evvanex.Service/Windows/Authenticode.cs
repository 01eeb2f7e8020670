using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evvanex.Windows;

/// <summary>
/// Authenticode checks for the pipe's client: a signed service build accepts only a client binary
/// whose signature verifies and whose signer is the one that signed this service.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// The service's own signature is verified once per process. A null result for an unsigned
    /// build is cached too.
    /// </summary>
    private static readonly Lazy<string?> OwnSigner = new(() =>
        Environment.ProcessPath is { } self ? VerifiedSignerSubject(self) : null);

    /// <summary>
    /// Subject of the certificate that signed this service's own binary, or null for an unsigned
    /// (development) build.
    /// </summary>
    public static string? ServiceSignerSubject => OwnSigner.Value;

    /// <summary>True when <paramref name="path"/> has a valid signature from the service's own signer.</summary>
    public static bool IsSignedBySameSigner(string? path)
    {
        var own = ServiceSignerSubject;
        // With no signer of its own, the service matches no client, so every path yields false.
        if (own is null || string.IsNullOrEmpty(path))
            return false;
        // Signers are compared as exact ordinal subject strings.
        return string.Equals(VerifiedSignerSubject(path), own, StringComparison.Ordinal);
    }

    /// <summary>The signer subject of a file whose Authenticode signature WinVerifyTrust accepts.</summary>
    private static string? VerifiedSignerSubject(string path)
    {
        // The signature is verified before any subject is read, so a subject is only returned for
        // files WinVerifyTrust accepts.
        if (!VerifyTrust(path))
            return null;
        try
        {
#pragma warning disable SYSLIB0057 // the signer of a signed PE is only reachable this way
            // CreateFromSignedFile only extracts the embedded signer certificate and does not
            // validate it; the trust check above does that.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return signer.Subject;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    // Revocation is looked up from the cache only: with the kill switch engaged the service may have
    // no network, and a pipe accept must not hang on a CRL download.
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000;

    private static bool VerifyTrust(string path)
    {
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
            }, fileInfo, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfo,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdCacheOnlyUrlRetrieval,
            };
            var action = GenericVerifyV2;
            // A return of zero means the file's signature is trusted; any other value is an error
            // code.
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // The close action releases the state data the verify call allocated. It runs whatever
            // the result, and before the buffers are freed, because it still reads this structure.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WINTRUST_DATA data);

    /// <summary>
    /// Field order and types must match the native structure exactly; cbStruct tells Windows which
    /// size it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// All fields up to pSignatureSettings are declared so that cbStruct reports the full current
    /// structure size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
