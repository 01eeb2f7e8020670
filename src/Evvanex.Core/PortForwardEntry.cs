namespace Evvanex.Core;

/// <summary>One server port forward: public port on the VPN node to a port on this device.</summary>
public sealed record PortForwardEntry(long Id, int PublicPort, int InternalPort, string Protocol, bool Enabled);
