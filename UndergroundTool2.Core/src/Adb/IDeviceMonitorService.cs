/*
 * Exposes the known devices and one active device, raises an event when either changes, and must
 * be disposed; SelectDevice picks by serial.
 */
namespace UndergroundTool2.Core.Adb;

public interface IDeviceMonitorService : IDisposable
{
    IReadOnlyList<DeviceInfo> Devices { get; }
    DeviceInfo? ActiveDevice { get; }

    event EventHandler? DevicesChanged;
    event EventHandler? ActiveDeviceChanged;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task RestartMonitorAsync(CancellationToken cancellationToken = default);
    void SelectDevice(string serial);
}
