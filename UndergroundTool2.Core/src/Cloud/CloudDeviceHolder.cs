namespace UndergroundTool2.Core.Cloud;

/// <summary>Who holds a device's session, as seen by one caller; see <see cref="CloudDeviceHold"/>.</summary>
public enum CloudDeviceHolder
{
    Nobody,
    Me,
    SomebodyElse,
}
