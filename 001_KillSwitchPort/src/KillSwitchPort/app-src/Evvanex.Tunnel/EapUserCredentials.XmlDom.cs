using System.Runtime.InteropServices;

namespace Evvanex.Tunnel
{
    internal static partial class EapUserCredentials
    {
        /// <summary>MSXML's IXMLDOMNode, the document type the eappcfg.dll XML-to-blob routines take.
        /// Only passed through to them, so no members are declared.</summary>
        [ComImport]
        [Guid("2933BF80-7B36-11D2-B20E-00C04F983E60")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        private interface IXmlDomNode
        {
        }
    }
}
