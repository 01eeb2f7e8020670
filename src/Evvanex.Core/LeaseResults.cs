namespace Evvanex.Core;

/// <summary>A lease the backend granted, in the form the connect flow uses.</summary>
public sealed record LeaseCreateResult(
    string Config,
    string LeaseToken,
    string ExpiresAt,
    string VpnIp,
    string VpnLocation,
    string NodeKey,
    string Protocol,
    Ikev2LeaseParams? Ikev2,
    StealthLeaseParams? Stealth);

/// <summary>How one renewal ended, with the server's or transport's detail for the log.</summary>
public sealed record LeaseRenewResult(LeaseRenewOutcome Outcome, string? Detail = null);
