namespace Evvanex.Core.Stealth;

// Which stealth protocol was recognized.
public enum StealthTransport
{
    Hysteria2,
    Reality,
}
