namespace UndergroundTool2.Core.Cloud;

/// <summary>What a caller wants to do to a device, for <see cref="CloudDeviceHold.Blocks"/>.</summary>
public enum CloudDeviceVerb
{
    Connect,
    AskTheOwner,
    ReEnrol,
    Move,
    Forget,
}
