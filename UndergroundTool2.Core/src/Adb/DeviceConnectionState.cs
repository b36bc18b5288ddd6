/*
 * Eleven connection states numbered 0 to 10, where Unknown is zero and so the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum DeviceConnectionState
{
    Unknown = 0,
    Connecting = 1,
    Offline = 2,
    Online = 3,
    Authorizing = 4,
    Unauthorized = 5,
    BootLoader = 6,
    Recovery = 7,
    Sideload = 8,
    NoPermissions = 9,
    Host = 10,
}
