namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// One group left without an owner, as the gateway reports it.
/// </summary>
public sealed record CloudOrphanGroup
{
    /// <summary>The gateway's identifier for the group.</summary>
    public required Guid GroupId { get; init; }

    /// <summary>The group's display name.</summary>
    public required string Name { get; init; }

    /// <summary>How many devices the group holds.</summary>
    public required int DeviceCount { get; init; }
}
