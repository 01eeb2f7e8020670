/*
 * Converts an EAP method configuration XML and an MS-CHAPv2 user-credentials XML into native
 * blobs, then writes the credential blob into a RAS phonebook entry; it can later overwrite that
 * data with a one-byte blob. Store loads each XML into an MSXML DOM through LoadDom and converts
 * the configuration first. It then feeds that blob's pointer and size into the credentials
 * conversion, copies the native result into a managed array and passes it to RasSetEapUserData.
 * Native buffers and error records are released in a finally block, and FreeError zeroes the error
 * pointer after each release.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Embeds EAP user credentials (MS-CHAPv2 username/password) into a
    /// phonebook entry so rasdial can connect.
    ///
    /// The credential blob is produced from an EAP user-credentials schema
    /// document loaded with MSXML via the eappcfg.dll conversion routines:
    ///   EapHostPeerConfigXml2Blob      -> opaque EAP method config blob
    ///   EapHostPeerCredentialsXml2Blob -> EAP credential blob bound to that config
    /// and embedded with RasSetEapUserData.
    /// </summary>
    internal static partial class EapUserCredentials
    {
        /// <summary>
        /// Returns zero on success; the config buffer and any error record it hands back are native
        /// allocations, released here with EapHostPeerFreeMemory and EapHostPeerFreeErrorMemory.
        /// </summary>
        [DllImport("eappcfg.dll")]
        private static extern uint EapHostPeerConfigXml2Blob(
            uint dwFlags,
            IXmlDomNode pConfigDoc,
            out uint pdwSizeOfConfigOut,
            out nint ppConfigOut,
            out EapMethodType pEapMethodType,
            out nint ppEapError);

        /// <summary>
        /// Takes the config blob produced by EapHostPeerConfigXml2Blob as input, so it can run only
        /// after that conversion has succeeded.
        /// </summary>
        [DllImport("eappcfg.dll")]
        private static extern uint EapHostPeerCredentialsXml2Blob(
            uint dwFlags,
            IXmlDomNode pCredentialsDoc,
            uint dwSizeOfConfigIn,
            nint pConfigIn,
            out uint pdwSizeOfCredentialsOut,
            out nint ppCredentialsOut,
            out EapMethodType pEapMethodType,
            out nint ppEapError);

        [DllImport("eappcfg.dll")]
        private static extern uint EapHostPeerFreeMemory(nint pData);

        [DllImport("eappcfg.dll")]
        private static extern uint EapHostPeerFreeErrorMemory(nint pEapError);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RasSetEapUserDataW")]
        private static extern uint RasSetEapUserData(
            nint hToken,
            string pszPhonebook,
            string pszEntry,
            byte[] pbEapData,
            uint dwSizeofEapData);

        /// <summary>
        /// Sequential layout matches the method-type structure both conversion calls fill; Store
        /// discards these outputs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EapMethodType
        {
            public byte Type;
            public uint VendorId;
            public uint VendorType;
            public uint AuthorId;
        }

        /// <summary>Saves MS-CHAPv2 credentials into the entry's EAP user blob.</summary>
        public static void Store(string entryName, string eapConfigXml, string username, string password, string phonebookPath = null)
        {
            // Minimal EapHostUserCredentials schema wrapping MS-CHAPv2
            // credentials (EAP type 26).
            string credentialsXml =
                "<EapHostUserCredentials xmlns=\"http://www.microsoft.com/provisioning/EapHostUserCredentials\" " +
                "xmlns:eapCommon=\"http://www.microsoft.com/provisioning/EapCommon\" " +
                "xmlns:baseEap=\"http://www.microsoft.com/provisioning/BaseEapMethodUserCredentials\">" +
                "<EapMethod><eapCommon:Type>26</eapCommon:Type><eapCommon:AuthorId>0</eapCommon:AuthorId></EapMethod>" +
                "<Credentials xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xmlns:baseEapUser=\"http://www.microsoft.com/provisioning/BaseEapUserPropertiesV1\" " +
                "xmlns:MsChapV2=\"http://www.microsoft.com/provisioning/MsChapV2UserPropertiesV1\">" +
                "<baseEapUser:Eap><baseEapUser:Type>26</baseEapUser:Type>" +
                "<MsChapV2:EapType><MsChapV2:Username>" + SecurityElement.Escape(username) + "</MsChapV2:Username>" +
                "<MsChapV2:Password>" + SecurityElement.Escape(password) + "</MsChapV2:Password>" +
                "<MsChapV2:LogonDomain></MsChapV2:LogonDomain></MsChapV2:EapType></baseEapUser:Eap></Credentials>" +
                "</EapHostUserCredentials>";

            // Starting at zero lets the finally block tell which native buffers were actually
            // allocated when an earlier step throws.
            nint configPtr = nint.Zero;
            nint credentialsPtr = nint.Zero;
            nint errorPtr = nint.Zero;

            try
            {
                uint configError = EapHostPeerConfigXml2Blob(
                    0,
                    LoadDom(eapConfigXml),
                    out uint configSize,
                    out configPtr,
                    out _,
                    out errorPtr);
                // Throwing here leaves errorPtr set, and the finally block releases it.
                if (configError != 0)
                    throw new InvalidOperationException($"EAP config conversion failed (error {configError}).");
                // Releases any error record from the first call before errorPtr is reused as the
                // second call's out parameter, which would otherwise overwrite it.
                FreeError(ref errorPtr);

                // The config pointer and size go in unchanged, so the credential blob is produced
                // against this exact configuration.
                uint credentialsError = EapHostPeerCredentialsXml2Blob(
                    0,
                    LoadDom(credentialsXml),
                    configSize,
                    configPtr,
                    out uint credentialsSize,
                    out credentialsPtr,
                    out _,
                    out errorPtr);
                if (credentialsError != 0)
                    throw new InvalidOperationException($"EAP credential conversion failed (error {credentialsError}).");
                FreeError(ref errorPtr);

                // Copied into managed memory because credentialsPtr is freed in the finally block
                // before RasSetEapUserData's data is needed again.
                byte[] credentialsBlob = new byte[credentialsSize];
                Marshal.Copy(credentialsPtr, credentialsBlob, 0, (int)credentialsSize);

                // hToken = 0: user-owned phonebook entry, no altered roles needed.
                uint rasError = RasSetEapUserData(nint.Zero, phonebookPath, entryName, credentialsBlob, (uint)credentialsBlob.Length);
                // A nonzero RAS code becomes an exception, but the finally block still frees both
                // native blobs.
                if (rasError != 0)
                    throw new InvalidOperationException($"Could not store the EAP credentials in the phonebook entry (RAS error {rasError}).");
            }
            finally
            {
                // Each pointer is freed only if its native call set it; a throw after the first
                // conversion leaves credentialsPtr at zero.
                if (configPtr != nint.Zero) EapHostPeerFreeMemory(configPtr);
                if (credentialsPtr != nint.Zero) EapHostPeerFreeMemory(credentialsPtr);
                FreeError(ref errorPtr);
            }
        }

        /// <summary>Overwrites the entry's saved EAP user data with a one-byte blank blob.</summary>
        public static void ScrubQuiet(string entryName, string phonebookPath = null)
        {
            try
            {
                // The RAS return code is ignored and any exception is swallowed below, so callers
                // get no signal whether the stored data was replaced.
                var empty = new byte[1];
                RasSetEapUserData(nint.Zero, phonebookPath, entryName, empty, 1);
            }
            catch
            {
                // Best-effort: scrubbing must never fail a disconnect path.
            }
        }

        private static void FreeError(ref nint errPtr)
        {
            // Zero means no error record was returned, so there is nothing to free.
            if (errPtr == nint.Zero) return;
            // Exceptions from the free call are swallowed, and zeroing the pointer makes a second
            // FreeError on the same variable do nothing.
            try { EapHostPeerFreeErrorMemory(errPtr); } catch { }
            errPtr = nint.Zero;
        }

        private static IXmlDomNode LoadDom(string xml)
        {
            // Resolves the MSXML 6 DOM COM class by ProgID; a null result means it is not
            // registered and becomes an exception.
            var type = Type.GetTypeFromProgID("Msxml2.DOMDocument.6.0")
                       ?? throw new InvalidOperationException("MSXML6 is not available.");
            dynamic dom = Activator.CreateInstance(type)!;
            // Synchronous loading means loadXML has finished parsing before its result is checked.
            dom.async = false;
            // loadXML reports parse errors by returning false rather than throwing.
            if (!(bool)dom.loadXML(xml))
                throw new InvalidOperationException("EAP XML failed to parse.");
            // The cast relies on the COM object exposing the IXmlDomNode interface the conversion
            // routines take.
            return (IXmlDomNode)dom;
        }
    }
}
