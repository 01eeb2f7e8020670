using System.Text.Json.Serialization;

namespace Evvanex.Ipc;

/// <summary>
/// IPC body of <c>pre.tunnel.dns.end</c> — closes the pre-tunnel DNS pass identified by <c>Token</c>.
/// </summary>
public sealed record PreTunnelDnsEndParams(long Token);
