namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What the gateway's announcement on the session data connection says about one session, reduced
/// to what the handoff between two connections needs: which session this is for and the one-use
/// word the gateway is holding it under there.
/// </summary>
internal sealed record CloudDataAttach
{
    /// <summary>
    /// This identifies the session the data connection is being handed to on this side.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// The gateway holds the session under this token for one use only.
    /// </summary>
    public required string DataToken { get; init; }
}
