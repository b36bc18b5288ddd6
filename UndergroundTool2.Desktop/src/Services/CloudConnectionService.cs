using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.Services;

// Starts the cloud control connection with the host and, when it ends, logs the reason and
// tells the user with a warning toast.
public sealed class CloudConnectionService : IHostedService
{
    readonly CloudConnectionOwner _connection;
    readonly IToastService _toastService;
    readonly ILogger<CloudConnectionService> _logger;
    // Held only so the sweeper is built with the host and watches from the start.
    readonly ICloudBridgeSweeper _sweeper;
    CancellationTokenSource? _lifetime;

    public CloudConnectionService(CloudConnectionOwner connection, IToastService toastService, ICloudBridgeSweeper sweeper, ILogger<CloudConnectionService> logger)
    {
        _sweeper = sweeper;
        _connection = connection;
        _toastService = toastService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked to the start token and cancelled in StopAsync, so the connection ends with the
        // host.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _connection.ConnectionLost += OnConnectionLost;
        // Not awaited: startup does not wait for the connection, and failures must surface through
        // ConnectionLost.
        _connection.StartAsync(_lifetime.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribed before cancelling so the shutdown itself raises no warning toast.
        _connection.ConnectionLost -= OnConnectionLost;
        _lifetime?.Cancel();
        return Task.CompletedTask;
    }

    void OnConnectionLost(object? sender, CloudConnectionEnd end)
    {
        _logger.LogWarning("The cloud control connection ended: {Reason}", end.Message);
        // The toast service may be called from the connection's own thread.
        _toastService.ShowWarning("Cloud", end.Message);
    }
}
