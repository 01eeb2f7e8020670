namespace Evvanex.App;

/// <summary>Version shown in the app; keep manifest <c>releases</c> in sync when bumping.</summary>
internal static class EvvanexAppVersion
{
    /// <summary>Version as <c>major.minor</c>; must appear in remote manifest for update prompts.</summary>
    public const string Current = "1.2";
}

/// <summary>Primary UX state for a region tile.</summary>
public enum RegionTileVisualState
{
    /// <summary>
    /// Explicit values keep each state's number fixed even if the members are reordered.
    /// </summary>
    Idle = 0,
    Connecting = 1,
    Active = 2,
}
