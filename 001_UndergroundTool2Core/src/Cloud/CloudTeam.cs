namespace UndergroundTool2.Core.Cloud;

public enum CloudGroupVisibility
{
    /// <summary>
    /// Order matters: Managed is member zero, the default whenever a visibility is left unset.
    /// </summary>
    Managed,

    Unmanaged
}

// One of the cloud's configured dashboard users. Never serialised with its token.
public sealed record CloudUser
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    public bool IsAdmin { get; init; }

    /// <summary>
    /// Says only whether a token exists for this user; the token itself is never part of this
    /// record.
    /// </summary>
    public bool TokenIssued { get; init; }

    public string? CreatedByUserId { get; init; }
}

public sealed record CloudDevice
{
    public required int DomainId { get; init; }
    /// <summary>
    /// EndpointId and GroupId are not nullable, so a device sent without them gets Guid.Empty
    /// rather than null.
    /// </summary>
    public Guid EndpointId { get; init; }
    public string? DeviceKey { get; init; }
    public string? SerialNumber { get; init; }
    public string? BuildIdentity { get; init; }
    public Guid GroupId { get; init; }
    public string? GroupName { get; init; }
    public string? CachedDisplayName { get; init; }
    public bool Reachable { get; init; }
    public DateTimeOffset LastSeen { get; init; }
}
