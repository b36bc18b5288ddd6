using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// One device's detail panel, kept current by the gateway's broadcasts.
/// </summary>
/// <remarks>
/// It subscribes to <see cref="ICloudGatewayClient.DeviceChanged"/>, which
/// carries a device's updated record, and <see
/// cref="ICloudBridgeService.BridgesChanged"/>, which the stay-reachable
/// button is read off, so the rows follow the device without reopening it.
/// </remarks>
public sealed class CloudDevicePanel : IDisposable
{
    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudBridgeService _bridges;
    private readonly IAdbService _adbService;
    private readonly Func<string?>? _publishedAgentVersion;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _granting, Device and Sections, which gateway and bridge events can update from other
    /// threads.
    /// </summary>
    private readonly Lock _sync = new();
    private bool _granting;

    private CloudDevicePanel(ICloudGatewayClient gateway, ICloudBridgeService bridges,
        IAdbService adbService, CloudDevice device, Func<string?>? publishedAgentVersion,
        ILogger logger)
    {
        _gateway = gateway;
        _bridges = bridges;
        _adbService = adbService;
        _publishedAgentVersion = publishedAgentVersion;
        _logger = logger;
        Device = device;
        Sections = Build(device);
    }

    /// <summary>The freshest copy of the device this panel is about.</summary>
    public CloudDevice Device { get; private set; }

    /// <summary>What the panel says about it right now.</summary>
    public IReadOnlyList<CloudDetailSection> Sections { get; private set; }

    /// <summary>Raised when any of it changes.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Opens a panel on the device, subscribes it to the gateway and the
    /// bridges, and asks an online device to look again.
    /// </summary>
    public static CloudDevicePanel Open(ICloudGatewayClient gateway,
        ICloudBridgeService bridges, IAdbService adbService, CloudDevice device,
        Func<string?> publishedAgentVersion, ILogger logger)
    {
        var panel = new CloudDevicePanel(gateway, bridges, adbService, device,
            publishedAgentVersion, logger);
        // Subscriptions are made before the first Render so no change that lands in between is
        // lost.
        gateway.DeviceChanged += panel.OnDeviceChanged;
        bridges.BridgesChanged += panel.OnBridgesChanged;
        panel.Render();
        if (device.Online)
            _ = panel.RecheckAsync();
        return panel;
    }

    public void Dispose()
    {
        _gateway.DeviceChanged -= OnDeviceChanged;
        _bridges.BridgesChanged -= OnBridgesChanged;
    }

    /// <summary>
    /// Grants <c>WRITE_SECURE_SETTINGS</c> over the adb connection that
    /// holds the session.
    /// </summary>
    /// <returns>
    /// The reason the device refused, or <c>null</c> when the grant
    /// succeeded or could not start.
    /// </returns>
    public async Task<string?> GrantAsync()
    {
        var deviceId = Device.DeviceId;
        // The session is looked up before taking the lock; with none, the call returns null
        // without rendering anything.
        var session = AdbdSession(deviceId);
        using (_sync.EnterScope())
        {
            // A second press while a grant is running is ignored, so the command never runs twice
            // at once.
            if (_granting || session is null)
                return null;

            _granting = true;
        }
        // Re-renders so the button shows Granting while the command runs.
        Render();

        string? refusal;
        try
        {
            var output = (await _adbService.ExecuteShellAsync(
                serial: session.Serial,
                command: CloudDeviceDetails.HoldWirelessCommand,
                cancellationToken: CancellationToken.None).ConfigureAwait(false)).Trim();
            // A pm grant that succeeds prints nothing, so any output at all is taken as the
            // refusal text.
            refusal = output.Length > 0 ? output : null;
        }
        catch (Exception e)
        {
            refusal = e.Message;
        }

        // The flag is cleared on every path, a throw included, so the button can never stay stuck
        // on Granting.
        using (_sync.EnterScope())
            _granting = false;
        Render();

        if (refusal is not null)
        {
            _logger.LogWarning("{DeviceId} refused the stay-reachable grant: {Refusal}",
                deviceId, refusal);
            return CloudDeviceDetails.WhyRefused(refusal);
        }
        _logger.LogInformation("Granted {DeviceId} the stay-reachable permission over {Serial}",
            deviceId, session.Serial);
        // After a grant, the gateway is asked to look again so CanHoldWirelessDebugging can change
        // and the row turns to yes.
        await RecheckAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Asks the gateway to look again. Best effort: a failure is logged and
    /// the verdict, when it lands, is what speaks.
    /// </summary>
    private async Task RecheckAsync()
    {
        var deviceId = Device.DeviceId;
        try
        {
            await _gateway.RecheckDeviceAsync(deviceId).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Could not ask {DeviceId} to look again", deviceId);
        }
    }

    private void OnDeviceChanged(object? sender, CloudDevice device)
    {
        // A broadcast carries any device's record, not only this one's.
        if (!string.Equals(device.DeviceId, Device.DeviceId, StringComparison.Ordinal))
            return;
        Render(device);
    }

    private void OnBridgesChanged(object? sender, EventArgs e) => Render();

    private void Render(CloudDevice? device = null)
    {
        var raised = false;
        using (_sync.EnterScope())
        {
            var updated = device ?? Device;
            var sections = Build(updated);
            // A rename counts as a change even where the sections do not differ.
            raised = !string.Equals(updated.Name, Device.Name, StringComparison.Ordinal)
                || !SameRows(sections, Sections);
            if (raised)
                Sections = sections;
            Device = updated;
        }

        // Changed is raised outside the lock so a handler can read the panel without deadlocking.
        if (raised)
            CloudEvent.Raise(() => Changed?.Invoke(this, EventArgs.Empty), _logger, "cloud device panel");
    }

    private IReadOnlyList<CloudDetailSection> Build(CloudDevice device)
    {
        // The offer follows the session, and only exists once there is one.
        var grant = AdbdSession(device.DeviceId) is null ? null
            : new CloudGrantButton(_granting);
        return CloudDeviceDetails.For(device, _publishedAgentVersion?.Invoke(), grant);
    }

    /// <summary>
    /// A live session on this device reached over the network's adb — the one
    /// thing the grant can run over.
    /// </summary>
    private CloudBridgedSession? AdbdSession(string deviceId) =>
        _bridges.Sessions.FirstOrDefault(session =>
            string.Equals(session.DeviceId, deviceId, StringComparison.Ordinal) &&
            _bridges.TargetOf(session.SessionId) == CloudSessionTarget.Adbd);

    private static bool SameRows(IReadOnlyList<CloudDetailSection> left,
        IReadOnlyList<CloudDetailSection> right) =>
        left.Count == right.Count &&
        left.Zip(right).All(pair =>
            string.Equals(pair.First.Header, pair.Second.Header, StringComparison.Ordinal) &&
            pair.First.Rows.SequenceEqual(pair.Second.Rows));
}
