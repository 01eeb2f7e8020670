namespace Evvanex.Core;

// Lease failure reasons as they appear on the wire.
public static class LeaseFailureReason
{
    // The persisted saved node is no longer available.
    public const string SavedNodeUnavailable = "saved_node_unavailable";
}
