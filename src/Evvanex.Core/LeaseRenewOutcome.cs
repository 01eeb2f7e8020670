namespace Evvanex.Core;

// How one lease renewal attempt ended.
public enum LeaseRenewOutcome
{
    Renewed,

    NoLease,

    Transient,

    LeaseDead,
}
