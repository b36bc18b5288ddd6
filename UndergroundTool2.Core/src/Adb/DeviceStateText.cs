namespace UndergroundTool2.Core.Adb;

/// <summary>
/// What a device's adb state is called and what to do about it, in one place, so the device bar
/// and the device page never disagree about a unit.
/// </summary>
public static class DeviceStateText
{
    /// <summary>The short status line for the active device; null is no device at all.</summary>
    public static string Status(DeviceConnectionState? state) => state switch
    {
        null => "No device connected",
        DeviceConnectionState.Online => "Connected",
        DeviceConnectionState.Connecting => "Connecting…",
        DeviceConnectionState.Offline => "Offline",
        DeviceConnectionState.Authorizing => "Authorizing…",
        DeviceConnectionState.Unauthorized => "Unauthorized",
        DeviceConnectionState.BootLoader => "In bootloader",
        DeviceConnectionState.Recovery => "In recovery",
        DeviceConnectionState.Sideload => "In sideload",
        DeviceConnectionState.NoPermissions => "No USB permission",
        DeviceConnectionState.Host => "Host",
        _ => "Unknown state",
    };

    /// <summary>Why a device that is not ready shows nothing, and the next step.</summary>
    public static DeviceStateNotice Notice(DeviceConnectionState? state) => state switch
    {
        null => new("No device connected",
            "Connect an Android device by USB with USB debugging enabled, or connect one over WLAN.", true),
        DeviceConnectionState.Online => new("Connected", "The device is ready.", false),
        DeviceConnectionState.Connecting => new("Connecting…",
            "adb is connecting to the device. This usually takes a few seconds.", false),
        DeviceConnectionState.Offline => new("The device is offline",
            "The device does not answer adb. Reconnect the cable, or turn USB debugging off and on again.", false),
        DeviceConnectionState.Authorizing => new("Authorizing…",
            "The device is still authorizing this computer. Wait a moment.", false),
        DeviceConnectionState.Unauthorized => new("This computer is not authorized",
            "Unlock the device and accept the \"Allow USB debugging\" prompt for this computer.", true),
        DeviceConnectionState.BootLoader => new("The device is in the bootloader",
            "Use the Fastboot page, or reboot the device to Android.", false),
        DeviceConnectionState.Recovery => new("The device is in recovery",
            "Reboot the device to Android to use it here.", false),
        DeviceConnectionState.Sideload => new("The device is in sideload mode",
            "Finish the sideload, then reboot the device to Android.", false),
        DeviceConnectionState.NoPermissions => new("No permission to use the device's USB connection",
            "This computer's user may not open the device. On Linux, add a udev rule for it, then reconnect the cable.", false),
        DeviceConnectionState.Host => new("The unit is an adb host",
            "It is not a device that can be managed here.", false),
        _ => new("Unknown state", "adb reports a state this app does not know. Reconnect the device.", false),
    };
}

/// <summary>What the device page says about a device that is not ready.</summary>
///
/// <param name="Headline">What is wrong, in one line.</param>
/// <param name="Guidance">What to do about it.</param>
/// <param name="OffersEnableAdbHelp">Whether the how-to-enable-ADB help applies.</param>
public sealed record DeviceStateNotice(string Headline, string Guidance, bool OffersEnableAdbHelp);
