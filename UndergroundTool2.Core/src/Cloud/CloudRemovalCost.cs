namespace UndergroundTool2.Core.Cloud;

/// <summary>What removing an account would take with it: its orphaned groups and their devices.</summary>
public readonly record struct CloudRemovalCost(int Groups, int Devices)
{
    /// <summary>The cost of the given orphaned groups, counting every device they hold.</summary>
    public static CloudRemovalCost Of(IReadOnlyList<CloudOrphanGroup> orphans) =>
        new(orphans.Count, orphans.Sum(group => group.DeviceCount));
}
