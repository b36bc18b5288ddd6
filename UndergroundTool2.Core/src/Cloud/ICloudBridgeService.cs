namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Gateway devices bridged to the local adb; see <see cref="CloudBridgeService"/>.
/// </summary>
public interface ICloudBridgeService
{
    event EventHandler? BridgesChanged;

    event EventHandler<CloudBridgeDropped>? BridgeDropped;

    IReadOnlyList<CloudBridgedSession> Sessions { get; }

    Task<CloudBridgedSession> ConnectAsync(CloudDevice device, CloudSessionTarget target, CancellationToken cancellationToken = default);

    Task<CloudBridgedSession> OpenPairingAsync(CloudDevice device, CancellationToken cancellationToken = default);

    Task DisconnectAsync(string sessionId);

    Task DisconnectAllAsync();

    CloudBridge? ForSerial(string serial);

    CloudSessionTarget? TargetOf(string sessionId);

    bool HasStrandedSession(string deviceId);

    Task ReleaseStrandedSessionAsync(string deviceId);
}
