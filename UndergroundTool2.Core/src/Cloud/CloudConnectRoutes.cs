namespace UndergroundTool2.Core.Cloud;

/// <summary>Which ways into a cloud device a row offers: over adb, through the agent, both or neither.</summary>
public readonly record struct CloudConnectRoutes(bool Adb, bool Agent)
{
    public bool Both => Adb && Agent;
    public bool Any => Adb || Agent;
    public bool ExactlyOne => Adb != Agent;

    /// <summary>
    /// Nothing is offered into a device already bridged from here, or one that is offline or
    /// switched off. A route is offered while the device is reachable that way; whether it is
    /// free is the connect button's business. An adb route that already failed from here gives
    /// way to the agent, where there is one.
    /// </summary>
    public static CloudConnectRoutes For(CloudDevice device, bool isBridged, bool adbHasFailedHere)
    {
        if (isBridged || !device.Online || device.Disabled)
            return default;

        var agent = device.SyntheticAvailable;
        return new CloudConnectRoutes(device.AdbdReachable && !(adbHasFailedHere && agent), agent);
    }
}
