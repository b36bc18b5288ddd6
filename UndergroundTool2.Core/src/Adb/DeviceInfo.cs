namespace UndergroundTool2.Core.Adb;

/// <summary>
/// A device: a serial number and the state adb last reported for it. A wireless serial is
/// "host:port" and so carries a colon; that is how IsWireless is told.
/// </summary>
public sealed record DeviceInfo(string Serial, DeviceConnectionState State, string Model = "", string Product = "", string Name = "")
{
    /// <summary>True if a command can run: adb online, bootloader, or sideload.</summary>
    public bool IsConnected => State is DeviceConnectionState.Online or DeviceConnectionState.BootLoader or DeviceConnectionState.Sideload;

    /// <summary>True if the serial carries a colon, so it is a "host:port" wireless device.</summary>
    public bool IsWireless => Serial.Contains(':');
}
