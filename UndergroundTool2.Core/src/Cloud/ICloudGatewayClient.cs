namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The control channel to the cloud gateway (<c>WS /client</c>) and its HTTP endpoints.
/// </summary>
/// <remarks>
/// Events are raised on the connection's own receive thread, never on the UI thread.
/// </remarks>
public interface ICloudGatewayClient
{
    /// <summary>The gateway and bearer of the live connection, or null while not connected.</summary>
    CloudGatewayEndpoint? Endpoint { get; }

    bool IsConnected { get; }

    /// <summary>Who the gateway says this connection belongs to, or null when it named nobody or there is no connection.</summary>
    CloudIdentity? CurrentUser { get; }

    /// <summary>A device's record changed (<c>deviceState</c>, or each device of a <c>devices</c> push).</summary>
    event EventHandler<CloudDevice>? DeviceChanged;

    event EventHandler<CloudSessionStateMessage>? SessionStateChanged;

    /// <summary>The gateway pushed the user list without being asked.</summary>
    event EventHandler<IReadOnlyList<CloudUser>>? UsersChanged;

    event EventHandler<IReadOnlyList<CloudOrphanGroup>>? OrphanGroupsReported;

    /// <summary>The gateway restated who this connection belongs to.</summary>
    event EventHandler<CloudIdentity>? IdentityChanged;

    /// <summary>
    /// The live connection ended without this client asking for it. A <see cref="DisconnectAsync"/>,
    /// or a <see cref="ConnectAsync"/> replacing the connection, raises nothing.
    /// </summary>
    event EventHandler<CloudDisconnectedEventArgs>? Disconnected;

    /// <summary>The gateway pushed the whole device list (also raised as <see cref="DeviceChanged"/> per device).</summary>
    event EventHandler<IReadOnlyList<CloudDevice>>? DevicesChanged;

    /// <summary>The gateway pushed the whole group list.</summary>
    event EventHandler<IReadOnlyList<CloudGroup>>? GroupsChanged;

    /// <summary>A device left the gateway's lists, by its id.</summary>
    event EventHandler<string>? DeviceGone;

    /// <summary>Replaces any live connection with one on <paramref name="endpoint"/>; throws when the gateway does not let it in.</summary>
    Task ConnectAsync(CloudGatewayEndpoint endpoint, CancellationToken cancellationToken);

    Task DisconnectAsync();

    /// <summary>Asks what the gateway makes of a token on a socket of its own, leaving the live connection alone.</summary>
    Task<CloudTokenProbe> ProbeTokenAsync(CloudGatewayEndpoint endpoint, CancellationToken cancellationToken);

    Task<CloudSessionTicket> OpenSessionAsync(string deviceId, CloudSessionTarget target, CancellationToken cancellationToken);

    Task CloseSessionAsync(string sessionId);

    Task RecheckDeviceAsync(string deviceId);

    Task RequestInstallAsync(string deviceId, string devicePath);

    Task RequestUninstallAsync(string deviceId, string packageName);

    Task RequestScreenShareAsync(string deviceId, CancellationToken cancellationToken);

    Task<CloudUserBearer> RotateTokenAsync(string userId, CancellationToken cancellationToken = default);

    Task<CloudEnrollment> MintEnrollmentAsync(CloudEnrollmentRequest request);

    Task<IReadOnlyList<CloudDevice>> ListDevicesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudGroup>> ListGroupsAsync(CancellationToken cancellationToken = default);

    Task CreateGroupAsync(string name, CloudGroupVisibility? visibility, IReadOnlyList<string>? members);

    Task RenameGroupAsync(Guid groupId, string name);

    Task DeleteGroupAsync(Guid groupId);

    Task SetGroupVisibilityAsync(Guid groupId, CloudGroupVisibility visibility, IReadOnlyList<string> members);

    Task MoveDeviceAsync(string deviceId, Guid? groupId);

    Task ForgetDeviceAsync(string deviceId);

    Task ReportAdbPairedAsync(string deviceId);

    /// <summary>The agent version the gateway publishes (<c>/agent.json</c>), or null when it names none.</summary>
    Task<string?> GetPublishedAgentVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>The team's adb key (<c>GET /team-key</c>), or null when the gateway holds none.</summary>
    Task<byte[]?> GetTeamKeyAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudUser>> ListUsersAsync();

    Task<CloudUserBearer> CreateUserAsync(string name, string? displayName, bool isAdmin);

    /// <summary>Sends only what is given; an update with nothing in it makes the gateway report the user's orphaned groups again.</summary>
    Task<IReadOnlyList<CloudUser>> UpdateUserAsync(string userId, string? displayName = null, bool? isAdmin = null, bool? isEnabled = null);

    Task<IReadOnlyList<CloudUser>> RemoveUserAsync(string userId);

    Task ResolveOrphanGroupAsync(Guid groupId, CloudOrphanAction action, string? userId);
}
