using System;

namespace Evvanex.Tunnel
{
    /// <summary>
    /// Stable GUIDs of EvvaNex's persistent WFP sublayers. Kept here so the
    /// startup sweep can find and delete orphaned filters from a crashed
    /// session without touching filters that belong to other software.
    /// </summary>
    internal static class EvvanexWfpSublayerGuids
    {
        /// <summary>
        /// These must equal the keys the sublayers are created with; a mismatch leaves
        /// crashed-session filters unmatched by the sweep.
        /// </summary>
        internal static readonly Guid Baseline = new("c78056ff-2bc1-4211-aadd-7f358def202d");
        internal static readonly Guid Dns = new("60090787-cca1-4937-aace-51256ef481f3");
    }
}
