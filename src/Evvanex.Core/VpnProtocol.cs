namespace Evvanex.Core;

// The protocol names the backend and the stored preferences use on the wire.
public static class VpnProtocol
{
    /// <summary>
    /// IsWireValue compares these case-sensitively, so changing the text changes which stored
    /// values match.
    /// </summary>
    public const string WireGuard = "wireguard";
    public const string Ikev2 = "ikev2";
    public const string Stealth = "stealth";

    // Exact, lower-case match: "auto" and anything unknown are not wire values.
    public static bool IsWireValue(string? value) =>
        value is WireGuard or Ikev2 or Stealth;
}
