using System.Net;

namespace Evvanex.Tunnel;

/// <summary>
/// One VPN server endpoint the kill switch lets through on the physical interface: IPv4 address, IP protocol
/// number (6 TCP, 17 UDP, 50 ESP, ...) and remote port, where 0 means any port.
/// </summary>
internal sealed record WfpEndpointPermit(IPAddress Ip, byte IpProtocol, ushort RemotePort = 0);
