using System.Runtime.InteropServices;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// MSXML's IXMLDOMNode. Declared only so a loaded DOM document can be handed to eappcfg.dll as the
    /// interface pointer its conversion functions take; no member is called from .NET.
    /// </summary>
    [ComImport]
    [Guid("2933BF80-7B36-11D2-B20E-00C04F983E60")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IXmlDomNode
    {
    }
}
