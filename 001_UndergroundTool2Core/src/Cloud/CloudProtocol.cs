using System.Text.Json;
using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

// The discriminator is the fixed `type` JSON property. Never Type.Name: renaming a C# class
// must never silently break the wire.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(CloudHelloMessage), "hello")]
[JsonDerivedType(typeof(CloudHelloAckMessage), "helloAck")]
[JsonDerivedType(typeof(CloudListDevicesMessage), "listDevices")]
[JsonDerivedType(typeof(CloudDevicesMessage), "devices")]
[JsonDerivedType(typeof(CloudListGroupsMessage), "listGroups")]
[JsonDerivedType(typeof(CloudGroupsMessage), "groups")]
[JsonDerivedType(typeof(CloudCreateGroupMessage), "createGroup")]
[JsonDerivedType(typeof(CloudRenameGroupMessage), "renameGroup")]
[JsonDerivedType(typeof(CloudDeleteGroupMessage), "deleteGroup")]
[JsonDerivedType(typeof(CloudMoveDeviceMessage), "moveDevice")]
[JsonDerivedType(typeof(CloudForgetDeviceMessage), "forgetDevice")]
[JsonDerivedType(typeof(CloudOpenSessionMessage), "openSession")]
[JsonDerivedType(typeof(CloudSessionOpenedMessage), "sessionOpened")]
[JsonDerivedType(typeof(CloudCloseSessionMessage), "closeSession")]
[JsonDerivedType(typeof(CloudRequestScreenShareMessage), "requestScreenShare")]
[JsonDerivedType(typeof(CloudRequestInstallMessage), "requestInstall")]
[JsonDerivedType(typeof(CloudRequestUninstallMessage), "requestUninstall")]
[JsonDerivedType(typeof(CloudSessionStateMessage), "sessionState")]
[JsonDerivedType(typeof(CloudDeviceGoneMessage), "deviceGone")]
[JsonDerivedType(typeof(CloudSetGroupVisibilityMessage), "setGroupVisibility")]
[JsonDerivedType(typeof(CloudListUsersMessage), "listUsers")]
[JsonDerivedType(typeof(CloudUsersMessage), "users")]
[JsonDerivedType(typeof(CloudCreateUserMessage), "createUser")]
[JsonDerivedType(typeof(CloudUserCreatedMessage), "userCreated")]
[JsonDerivedType(typeof(CloudUpdateUserMessage), "updateUser")]
[JsonDerivedType(typeof(CloudRotateTokenMessage), "rotateToken")]
[JsonDerivedType(typeof(CloudRemoveUserMessage), "removeUser")]
[JsonDerivedType(typeof(CloudOrphanGroupsMessage), "orphanGroups")]
[JsonDerivedType(typeof(CloudIdentityMessage), "identity")]
[JsonDerivedType(typeof(CloudResolveOrphanGroupMessage), "resolveOrphanGroup")]
[JsonDerivedType(typeof(CloudReportAdbPairedMessage), "reportAdbPaired")]
[JsonDerivedType(typeof(CloudReportAdbUnpairedMessage), "reportAdbUnpaired")]
[JsonDerivedType(typeof(CloudRecheckDeviceMessage), "recheckDevice")]
[JsonDerivedType(typeof(CloudErrorMessage), "error")]
public abstract record CloudControlMessage
{
    // Every message carries an Id, so a reply or error can be matched to the request that caused
    // it by comparing Ids.
    public required string Id { get; init; }
}

// First message on a dashboard connection. [UserToken] is the dashboard's bearer token.
public sealed record CloudHelloMessage : CloudControlMessage
{
    /// <summary>
    /// Checked against the MinProtocolVersion and ProtocolVersion in the reply.
    /// </summary>
    public required int ProtocolVersion { get; init; }
    public string? UserToken { get; init; }
}

// [UserId], [Name] and [IsAdmin] are optional on the wire.
public sealed record CloudHelloAckMessage : CloudControlMessage
{
    public required int ProtocolVersion { get; init; }
    /// <summary>
    /// The server sends the oldest protocol version it still accepts alongside its own, so a client
    /// can tell whether it is too old or too new.
    /// </summary>
    public required int MinProtocolVersion { get; init; }
    public required DateTimeOffset ServerTime { get; init; }
    public string? UserId { get; init; }
    public string? Name { get; init; }
    public bool? IsAdmin { get; init; }
}

public sealed record CloudListDevicesMessage : CloudControlMessage;

public sealed record CloudDevicesMessage : CloudControlMessage
{
    public required IReadOnlyList<CloudDevice> Devices { get; init; }
}

public sealed record CloudListGroupsMessage : CloudControlMessage;

public sealed record CloudGroupsMessage : CloudControlMessage
{
    public required IReadOnlyList<CloudGroup> Groups { get; init; }
}

public sealed record CloudGroup
    : IEquatable<CloudGroup>
{
    public required Guid GroupId { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Without a value on the wire this falls to the enum's first member, Managed.
    /// </summary>
    public CloudGroupVisibility Visibility { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a group received without members still enumerates cleanly in
    /// Equals and GetHashCode.
    /// </summary>
    public IReadOnlyList<CloudGroupMember> Members { get; init; } = [];

    // The user who created the group (null when not attributed).
    public string? CreatedByUserId { get; init; }

    /// <summary>
    /// Records compare lists by reference, so without this override two groups holding equal member
    /// lists would never be equal. Members are compared in order, so the same members in a
    /// different order count as a different group.
    /// </summary>
    public bool Equals(CloudGroup? other)
    {
        if (other is null)
        {
            return false;
        }

        return GroupId.Equals(other.GroupId)
            && string.Equals(Name, other.Name, StringComparison.Ordinal)
            && Visibility == other.Visibility
            && string.Equals(CreatedByUserId, other.CreatedByUserId, StringComparison.Ordinal)
            && Members.SequenceEqual(other.Members);
    }

    /// <summary>
    /// Must stay in step with Equals: each member is hashed in list order, so reordering members
    /// changes the hash just as it breaks equality. Name and CreatedByUserId use ordinal hashing to
    /// match the ordinal comparison above.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();

        hash.Add(GroupId);
        hash.Add(Name, StringComparer.Ordinal);
        hash.Add(Visibility);
        hash.Add(CreatedByUserId, StringComparer.Ordinal);

        foreach (var member in Members)
        {
            hash.Add(member);
        }

        return hash.ToHashCode();
    }
}

public sealed record CloudGroupMember
{
    public required string UserId { get; init; }
    public required string Name { get; init; }
}

public sealed record CloudCreateGroupMessage : CloudControlMessage
{
    public required string Name { get; init; }
}

public sealed record CloudRenameGroupMessage : CloudControlMessage
{
    public required Guid GroupId { get; init; }
    public required string Name { get; init; }
}

public sealed record CloudSetGroupVisibilityMessage : CloudControlMessage
{
    public required Guid GroupId { get; init; }
    public required CloudGroupVisibility Visibility { get; init; }
}

public sealed record CloudDeleteGroupMessage : CloudControlMessage
{
    public required Guid GroupId { get; init; }
}

public sealed record CloudMoveDeviceMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }
    public required Guid ToGroupId { get; init; }
}

public sealed record CloudForgetDeviceMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }
}

public sealed record CloudListUsersMessage : CloudControlMessage;

public sealed record CloudUsersMessage : CloudControlMessage
{
    public required IReadOnlyList<CloudUser> Users { get; init; }
}

public sealed record CloudCreateUserMessage : CloudControlMessage
{
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to false when the field is absent, so a new user is not an admin unless the sender
    /// says so.
    /// </summary>
    public bool IsAdmin { get; init; }
}

public sealed record CloudUserCreatedMessage : CloudControlMessage
{
    public required CloudUser User { get; init; }
    /// <summary>
    /// The token only ever travels here, beside the user it was issued for; CloudUser itself has no
    /// token field.
    /// </summary>
    public required string Token { get; init; }
}

public sealed record CloudUpdateUserMessage : CloudControlMessage
{
    public required string UserId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Not nullable, so a message that leaves this out resets the user to non-admin rather than
    /// keeping the current setting.
    /// </summary>
    public bool IsAdmin { get; init; }
}

public sealed record CloudRotateTokenMessage : CloudControlMessage
{
    public required string UserId { get; init; }
}

public sealed record CloudRemoveUserMessage : CloudControlMessage
{
    public required string UserId { get; init; }
}

public sealed record CloudOrphanGroupsMessage : CloudControlMessage
{
    /// <summary>
    /// Count is sent next to DomainIds, and nothing here makes the two agree, so a reader should
    /// not assume Count equals the number of ids.
    /// </summary>
    public required IReadOnlyList<int> DomainIds { get; init; }
    public required int Count { get; init; }
}

public sealed record CloudIdentityMessage : CloudControlMessage;

public sealed record CloudResolveOrphanGroupMessage : CloudControlMessage
{
    public required int DomainId { get; init; }

    public required string TargetGroupName { get; init; }
}

public sealed record CloudReportAdbPairedMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }

    public required string PairingServiceType { get; init; }
}

public sealed record CloudReportAdbUnpairedMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }
}

public sealed record CloudRecheckDeviceMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }
}

public sealed record CloudErrorMessage : CloudControlMessage
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Set when the error concerns a single device; null for errors not tied to any endpoint.
    /// </summary>
    public Guid? EndpointId { get; init; }
}

// ────────────────────────────────────────────────────────────────────────────────────────────
// Session messages
// ────────────────────────────────────────────────────────────────────────────────────────────

public sealed record CloudOpenSessionMessage : CloudControlMessage
{
    public required Guid EndpointId { get; init; }
}

public sealed record CloudSessionOpenedMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
    /// <summary>
    /// Every field after SessionId is optional, so a reply can carry just the session id.
    /// DeviceReachable reads false when the field is absent.
    /// </summary>
    public Guid? EndpointId { get; init; }
    public Guid? GroupId { get; init; }
    public string? GroupName { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceKey { get; init; }
    public bool DeviceReachable { get; init; }
}

public sealed record CloudCloseSessionMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
}

public sealed record CloudRequestScreenShareMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
    /// <summary>
    /// Without a value on the wire, this falls to the enum's default member.
    /// </summary>
    public ScreenShareMode Mode { get; init; }
}

public sealed record CloudRequestInstallMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
    public required string ApkPath { get; init; }
}

public sealed record CloudRequestUninstallMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
}

public sealed record CloudSessionStateMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
    public required bool Reachable { get; init; }
}

public sealed record CloudDeviceGoneMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
}
