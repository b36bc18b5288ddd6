using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>What the agent reports as keeping network adb from the device.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudDeviceBlocker>))]
public enum CloudDeviceBlocker
{
    DevOptionsOff,
    WirelessDebuggingOff,
    NoWifi,
    PairingLost,
}
