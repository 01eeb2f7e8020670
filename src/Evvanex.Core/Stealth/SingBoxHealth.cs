namespace Evvanex.Core.Stealth;

// What to do about a stealth-transport connection's sing-box core.
public enum SingBoxHealthAction
{
    None,
    Check,
    Restart,
}
