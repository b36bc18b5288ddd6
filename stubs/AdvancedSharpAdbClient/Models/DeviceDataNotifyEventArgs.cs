// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Models;

/// <summary>The full device list after an update of the server's tracking stream.</summary>
public class DeviceDataNotifyEventArgs(IEnumerable<DeviceData> devices) : EventArgs
{
    public IEnumerable<DeviceData> Devices { get; } = devices;
}
