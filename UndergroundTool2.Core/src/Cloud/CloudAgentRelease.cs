namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// A release of the agent the gateway serves.
/// </summary>
public sealed record CloudAgentRelease
{
    /// <summary>
    /// Null while the gateway has not named a version.
    /// </summary>
    public string? Version { get; init; }
}
