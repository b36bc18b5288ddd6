using System.Collections.Frozen;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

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

/// <summary>
/// The wire contract with the gateway: its endpoints, the protocol version and the JSON options
/// messages are read and written with.
/// </summary>
public static class CloudProtocol
{
    /// <summary>
    /// The one version both ends accept.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// These are matched with ordinal comparison against the raw JSON, so the casing here must
    /// match what the gateway sends.
    /// </summary>
    internal const string TypeProperty = "type";
    internal const string DeviceStateType = "deviceState";
    internal const string AttachedType = "attached";

    /// <summary>
    /// The most a control frame may be: 64 KiB.
    /// </summary>
    internal const int MaxControlFrameBytes = 64 * 1024;

    /// <summary>
    /// <c>wss://host/client</c> from either spelling a gateway URL may have been typed as.
    /// </summary>
    internal static Uri ControlUri(Uri baseUrl) => Endpoint(baseUrl, "/client", webSocket: true);

    /// <summary>
    /// The socket a session's device data is carried on.
    /// </summary>
    internal static Uri SessionDataUri(Uri baseUrl) => Endpoint(baseUrl, "/session/data", webSocket: true);

    /// <summary>
    /// Mints an address from an operator token for somebody else to install with.
    /// </summary>
    internal static Uri EnrollMintUri(Uri baseUrl) => Endpoint(baseUrl, "/enroll/mint", webSocket: false);

    /// <summary>Liveness, which answers whether the gateway is up rather than whether this client is in.</summary>
    internal static Uri HealthUri(Uri baseUrl) => Endpoint(baseUrl, "/health", webSocket: false);

    /// <summary>
    /// The agent's APK, from the gateway rather than from anywhere else.
    /// </summary>
    internal static Uri AgentApkUri(Uri baseUrl) => Endpoint(baseUrl, "/agent.apk", webSocket: false);

    /// <summary>
    /// The gateway's own record of which agent build it holds.
    /// </summary>
    internal static Uri AgentVersionUri(Uri baseUrl) => Endpoint(baseUrl, "/agent.json", webSocket: false);

    /// <summary>
    /// The same PEM the enrolment bundle carries, fetched for a device that was enrolled before
    /// the team's key was generated.
    /// </summary>
    internal static Uri TeamKeyUri(Uri baseUrl) => Endpoint(baseUrl, "/team-key", webSocket: false);

    /// <summary>
    /// Reads a gateway URL typed by the operator.
    /// </summary>
    /// <param name="url">The <c>ws</c>, <c>wss</c>, <c>http</c> or <c>https</c> URL of the gateway,
    /// with or without a path.</param>
    /// <returns>The URL, or <c>null</c> when it is not one of those four schemes.</returns>
    public static Uri? ParseBaseUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme is "http" or "https" or "ws" or "wss"
            ? uri
            : null;

    /// <summary>
    /// Whether the gateway's URL uses an encrypted transport.
    /// </summary>
    public static bool IsEncrypted(Uri gateway) =>
        gateway.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.Ordinal) ||
        gateway.Scheme.Equals(Uri.UriSchemeWss, StringComparison.Ordinal);

    /// <summary>The discriminator an object carried, or <c>null</c> when it names none.</summary>
    internal static string? TypeOf(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(TypeProperty, out JsonElement element) &&
        element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// An endpoint of the gateway, keeping the base URL's choice of encryption and refusing any
    /// scheme other than the four a gateway URL may have.
    /// </summary>
    private static Uri Endpoint(Uri baseUrl, string path, bool webSocket)
    {
        string scheme = baseUrl.Scheme switch
        {
            "https" or "wss" => webSocket ? "wss" : "https",
            "http" or "ws" => webSocket ? "ws" : "http",
            _ => throw new ArgumentException(
                $"A gateway URL must be http(s) or ws(s), not '{baseUrl.Scheme}'.", nameof(baseUrl))
        };
        return new UriBuilder(baseUrl)
        {
            Scheme = scheme,
            Path = baseUrl.AbsolutePath.TrimEnd('/') + path,
            Query = string.Empty
        }.Uri;
    }

    /// <summary>
    /// Read off what the attribute declares rather than spelled a second time here, so the
    /// discriminator this program reads back cannot drift from the one it writes out.
    /// </summary>
    private static FrozenSet<string> ReadDiscriminators() =>
        Json.GetTypeInfo(typeof(CloudControlMessage)).PolymorphismOptions!.DerivedTypes
            .Select(derived => (string)derived.TypeDiscriminator!)
            .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Camel-cased because that is this wire's casing, with nulls left off what is written.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    /// <summary>
    /// The message types this build knows, as declared on <see cref="CloudControlMessage"/>.
    /// </summary>
    internal static FrozenSet<string> KnownTypes { get; } = ReadDiscriminators();
}
