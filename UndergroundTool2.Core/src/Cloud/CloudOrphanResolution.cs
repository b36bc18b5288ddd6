namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Decisions about accounts and the groups left orphaned by them.
///
/// These are pure decisions rather than the calls that act on them.
/// </summary>
public static class CloudOrphanResolution
{
    /// <summary>
    /// Whether this account can receive orphaned groups: any account that is not known to be
    /// disabled.
    /// </summary>
    public static bool CanReceive(CloudUser? user) =>
        user is not null && user.Enabled != false;

    /// <summary>
    /// Whether there are orphaned groups to deal with at all.
    /// </summary>
    public static bool NeedsResolving(IReadOnlyList<CloudOrphanGroup> orphans) =>
        orphans.Count > 0;

    /// <summary>
    /// Whether a disabled account is known to still hold orphaned groups.
    /// </summary>
    public static bool HasUnresolved(CloudUser? user) =>
        user is not null && user.Enabled == false && user.OrphanedGroupCount is > 0;
}
