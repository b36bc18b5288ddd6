/*
 * Immutable message records, each derived from CloudControlMessage, carry device, session,
 * group-visibility and user-management requests and replies. Properties marked required must be
 * set in the object initializer, so no message is built without its key fields.
 */
namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Cloud's typed admin-side messages.
/// </summary>
public sealed record CloudReportAdbUnpairedMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}

public sealed record CloudRecheckDeviceMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}

public sealed record CloudSessionStateMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
    public required CloudSessionPhase State { get; init; }
    /// <summary>
    /// Reason is optional, so a state change may arrive without one.
    /// </summary>
    public string? Reason { get; init; }
}

public sealed record CloudDeviceGoneMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}

public sealed record CloudSetGroupVisibilityMessage : CloudControlMessage
{
    public required Guid GroupId { get; init; }
    public required CloudGroupVisibility Visibility { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so Members can be enumerated even when the
    /// initializer omits it.
    /// </summary>
    public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();
}

// ---------- user-management messages ----------

public sealed record CloudListUsersMessage : CloudControlMessage
{
}

public sealed record CloudUsersMessage : CloudControlMessage
{
    public required IReadOnlyList<CloudUser> Users { get; init; }
}

public sealed record CloudCreateUserMessage : CloudControlMessage
{
    public required string Name { get; init; }
    public string? DisplayName { get; init; }
    public required bool IsAdmin { get; init; }
}

public sealed record CloudUserCreatedMessage : CloudControlMessage
{
    public required string UserId { get; init; }
    /// <summary>
    /// Token still counts in the record's generated value equality; only the text form hides it.
    /// </summary>
    public required string Token { get; init; }

    // The token is left out so it never ends up in logs.
    public override string ToString() => $"CloudUserCreatedMessage {{ UserId = {UserId} }}";
}

public sealed record CloudUpdateUserMessage : CloudControlMessage
{
    public required string UserId { get; init; }
    /// <summary>
    /// These three are nullable, so a message may carry any subset of them, including none.
    /// </summary>
    public string? DisplayName { get; init; }
    public bool? IsAdmin { get; init; }
    public bool? Enabled { get; init; }
}

public sealed record CloudRotateTokenMessage : CloudControlMessage
{
    public required string UserId { get; init; }
}
