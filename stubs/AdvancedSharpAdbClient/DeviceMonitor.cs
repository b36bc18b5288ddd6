// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using AdvancedSharpAdbClient.Models;
using Microsoft.Extensions.Logging;

namespace AdvancedSharpAdbClient;

public interface IDeviceMonitor : IDisposable
{
    /// <summary>Raised with the full current list after each update of the server's tracking stream.</summary>
    event EventHandler<DeviceDataNotifyEventArgs>? DeviceListChanged;

    IReadOnlyCollection<DeviceData> Devices { get; }

    bool IsRunning { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Follows <c>host:track-devices-l</c> on one connection: each update is a length-prefixed device list.
/// When the server goes away the loop ends, <see cref="IsRunning"/> turns false and an empty list is raised.
/// </summary>
public sealed class DeviceMonitor(IAdbSocket socket, ILogger<DeviceMonitor>? logger = null) : IDeviceMonitor
{
    private readonly CancellationTokenSource stop = new();
    private IReadOnlyCollection<DeviceData> devices = [];

    public event EventHandler<DeviceDataNotifyEventArgs>? DeviceListChanged;

    public IReadOnlyCollection<DeviceData> Devices => devices;

    public bool IsRunning { get; private set; }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }
        await socket.SendAdbRequestAsync("host:track-devices-l", cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        // The server's first list is read before StartAsync returns, so Devices already holds it for the caller.
        Update(DeviceData.ParseList(await AdbSocket.ReadStringAsync(socket.Socket.GetStream(), cancellationToken).ConfigureAwait(false)));
        IsRunning = true;
        _ = Task.Run(ReadLoopAsync, CancellationToken.None);
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (true)
            {
                string list = await AdbSocket.ReadStringAsync(socket.Socket.GetStream(), stop.Token).ConfigureAwait(false);
                Update(DeviceData.ParseList(list));
            }
        }
        catch (Exception exception)
        {
            if (!stop.IsCancellationRequested)
            {
                logger?.LogInformation(exception, "The adb server's device tracking ended");
            }
        }
        IsRunning = false;
        // A monitor stopped by Dispose raises nothing more: its owner has already let go of it.
        if (stop.IsCancellationRequested)
        {
            devices = [];
        }
        else
        {
            Update([]);
        }
    }

    private void Update(List<DeviceData> list)
    {
        devices = list;
        DeviceListChanged?.Invoke(this, new DeviceDataNotifyEventArgs(list));
    }

    public void Dispose()
    {
        stop.Cancel();
        socket.Dispose();
    }
}
