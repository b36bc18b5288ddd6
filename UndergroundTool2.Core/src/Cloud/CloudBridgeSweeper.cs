using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Watches the gateway's device reports, and where a device is still held by a session this
/// computer opened and no longer runs (<see cref="ICloudBridgeService.HasStrandedSession"/>), asks
/// the gateway to end that session.
/// </summary>
public sealed class CloudBridgeSweeper : ICloudBridgeSweeper
{
    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudBridgeService _bridges;
    private readonly ILogger<CloudBridgeSweeper> _logger;

    /// <summary>Devices being released now, so a burst of reports starts one release each.</summary>
    private readonly ConcurrentDictionary<string, byte> _releasing = new(StringComparer.Ordinal);

    public CloudBridgeSweeper(ICloudGatewayClient gateway, ICloudBridgeService bridges, ILogger<CloudBridgeSweeper> logger)
    {
        _gateway = gateway;
        _bridges = bridges;
        _logger = logger;
        _gateway.DeviceChanged += OnDeviceChanged;
    }

    public void Dispose() => _gateway.DeviceChanged -= OnDeviceChanged;

    private void OnDeviceChanged(object? sender, CloudDevice device)
    {
        // A device nobody holds has no session left on the gateway to release.
        if (device.InUseBy is null || !_bridges.HasStrandedSession(device.DeviceId) || !_releasing.TryAdd(device.DeviceId, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _bridges.ReleaseStrandedSessionAsync(device.DeviceId).ConfigureAwait(false);
                _logger.LogInformation("{Message}", CloudStrandedSessionText.Released(device.Name));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not release the session still held on {Device}", device.Name);
            }
            finally
            {
                _releasing.TryRemove(device.DeviceId, out _);
            }
        });
    }
}
