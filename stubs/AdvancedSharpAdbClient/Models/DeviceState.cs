// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Models;

/// <summary>The state words the adb server lists; "device" is <see cref="Online"/>.</summary>
public enum DeviceState
{
    Unknown,
    Online,
    Offline,
    Bootloader,
    Recovery,
    Sideload,
    Rescue,
    Unauthorized,
    Authorizing,
    Connecting,
    Host,
    NoPermissions,
}
