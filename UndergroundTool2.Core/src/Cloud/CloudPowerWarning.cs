using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What rebooting a cloud device will and will not do, written once so every window that can
/// order a reboot says the same thing.
/// </summary>
public static class CloudPowerWarning
{
    /// <summary>The agent's refusal, shared by both agent-session warnings.</summary>
    private const string AgentRefusesTheReboot =
        "This session is served by the agent, which is an ordinary app, and Android does not let " +
        "an app restart the device. The reboot will be refused and the device will stay up.";

    /// <summary>How the device can be restarted instead.</summary>
    private const string PowerMenuWayOut =
        " Restarting it takes the handset's own power menu: the Remote screen window opens that " +
        "where the owner has allowed remote control, and otherwise it needs someone at the device.";

    /// <summary>
    /// An ordinary reboot asked of a session the agent serves.
    /// </summary>
    public const string AgentSessionReboot = AgentRefusesTheReboot + PowerMenuWayOut;

    /// <summary>
    /// A reboot out of Android asked of a session the agent serves.
    /// </summary>
    private const string AgentSessionLeavesAndroid = AgentRefusesTheReboot +
        " And nothing you could have done from here is lost by that: fastboot, recovery and " +
        "sideload can never be reached over the cloud at all, on this session or any other.";

    /// <summary>A reboot out of Android over adb, which ends cloud access.</summary>
    private const string LeavesAndroid =
        "This device is only reachable while it is running Android. Rebooting it there ends " +
        "cloud access until someone is physically at the device to boot it back. Remote " +
        "fastboot, recovery and sideload can never be reached over the cloud at all.";

    /// <summary>
    /// Wireless debugging may need turning off and on again after a reboot.
    /// </summary>
    private const string WirelessDebuggingReboot =
        "The device should come back on its own, but wireless debugging sometimes needs turning " +
        "off and on again after a reboot before it re-advertises itself. Someone may have to be " +
        "at the device.";

    /// <summary>
    /// ADB over Wi-Fi on a fixed port, with nothing else to reach the device by afterwards.
    /// </summary>
    private const string TcpipReboot =
        "ADB over Wi-Fi ends at the reboot and does not come back on its own: this device cannot " +
        "keep it across a restart, and only somebody at the device can arm it again.";

    /// <summary>
    /// ADB over Wi-Fi on a fixed port, where the agent still reaches the device afterwards.
    /// </summary>
    private const string TcpipRebootWithAgent =
        "ADB over Wi-Fi ends at the reboot and does not come back on its own, so this device " +
        "will be reachable through its agent afterwards rather than over adb.";

    /// <summary>
    /// Neither route to this device is known.
    /// </summary>
    private const string UnknownRouteReboot =
        "Cloud access may not come back on its own after a reboot. Depending on the device, " +
        "somebody at it may have to re-enable wireless debugging or arm ADB over Wi-Fi again.";

    /// <summary>
    /// Picks the one warning that fits a reboot, and the order of the checks decides which one
    /// wins. The session is checked first because an agent session refuses every target alike, so
    /// no fact about the device can change the answer there. A null device, or one with no known
    /// route, falls through to the unknown-route wording rather than failing.
    /// </summary>
    public static string For(CloudDevice? device, RebootTarget target, CloudSessionTarget session)
    {
        // Synthetic sessions are served by the agent, which cannot reboot the device at all.
        if (session == CloudSessionTarget.Synthetic)
        {
            // Only an ordinary system reboot gets the power-menu way out. Any other target is told
            // that fastboot, recovery and sideload were never reachable over the cloud anyway.
            return target == RebootTarget.System ? AgentSessionReboot : AgentSessionLeavesAndroid;
        }

        // Every target other than System leaves Android, and that ends cloud access on any route.
        // So this check has to come before the route checks, which only describe coming back from
        // a restart into Android.
        if (target != RebootTarget.System)
        {
            return LeavesAndroid;
        }

        // Wireless debugging is checked before the fixed port, so a device that reports both gets
        // the wireless-debugging wording.
        if (device is { IsWirelessDebugging: true })
        {
            return WirelessDebuggingReboot;
        }

        if (device is { IsFixedPort: true })
        {
            // The agent's presence only changes the ending: the device stays reachable, just not
            // over adb.
            return device.SyntheticAvailable ? TcpipRebootWithAgent : TcpipReboot;
        }

        return UnknownRouteReboot;
    }
}
