namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The one-liner shown when a handset is not ready to connect to. The same
/// handset has to read the same way wherever it shows up.
/// </summary>
public static class CloudBlockerText
{
    public static string For(CloudDevice device)
    {
        // No network adb: the only way in is the agent, if it can serve a
        // session at all.
        if (device.HasNoNetworkAdb)
            return device.IsSyntheticAvailable
                ? AgentIsTheRoute
                : AgentCannotServe;

        // With network adb, the cause comes first and the agent route is appended, e.g. "Wireless
        // debugging is off, reachable through agent".
        var cause = Cause(device);
        return device.IsSyntheticAvailable ? $"{cause}, reachable through agent" : cause;
    }

    /// <summary>The cause alone, for callers that name the route on a second line.</summary>
    internal static string Cause(CloudDevice device)
    {
        // Checked before Blocker so a handset without network adb always reads as such, whatever
        // blocker it also reports.
        if (device is { HasNoNetworkAdb: true })
            return NoNetworkAdb;
        return device.Blocker switch
        {
            CloudDeviceBlocker.DevOptionsOff => "Developer options are off",
            CloudDeviceBlocker.WirelessDebuggingOff => "Wireless debugging is off",
            CloudDeviceBlocker.NoWifi => "Not on Wi-Fi",
            CloudDeviceBlocker.PairingLost => PairingLost(device),
            _ => Unreachable,
        };
    }

    /// <summary>
    /// A lost pairing only reads as "Not paired" while wireless debugging is on; otherwise the
    /// generic unreachable text is used.
    /// </summary>
    private static string PairingLost(CloudDevice device) =>
        device.IsWirelessDebugging ? "Not paired" : Unreachable;

    private const string Unreachable = "adb is not reachable on the device";
    private const string AgentIsTheRoute = "No ADB, reachable through agent";

    /// <summary>
    /// Shown for handsets whose Android version offers no network adb.
    /// </summary>
    public const string NoNetworkAdb = "Not available below Android 11";

    private const string AgentCannotServe = "No ADB, and this agent version cannot serve a session";
}
