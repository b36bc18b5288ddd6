namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What one device's <c>in_use_by</c> says about a caller — whether the
/// caller is the holder at all.
/// </summary>
/// <remarks>
/// Three states: held by nobody, by the caller, or by somebody else. Each
/// surface picks the reading it needs.
/// </remarks>
public static class CloudDeviceHold
{
    /// <summary>
    /// What the record says. <see cref="CloudDeviceHolder.Nobody"/> is a value,
    /// not a fallback: the caller decides what an unheld device means.
    /// </summary>
    public static CloudDeviceHolder For(CloudDevice device, CloudIdentity? caller) =>
        string.IsNullOrEmpty(device.InUseBy) || caller is null ? CloudDeviceHolder.Nobody
        : string.Equals(device.InUseBy, caller.Name, StringComparison.Ordinal) ? CloudDeviceHolder.Me
        : CloudDeviceHolder.SomebodyElse;

    /// <summary>
    /// The name of another holder, or <c>null</c>.
    /// </summary>
    public static string? HeldByAnother(CloudDevice device, CloudIdentity? caller) =>
        For(device, caller) == CloudDeviceHolder.SomebodyElse ? device.InUseBy : null;

    /// <summary>
    /// Why one verb is refused over a device some other caller holds, or
    /// <c>null</c> when nothing blocks it. An unheld device blocks nothing.
    /// </summary>
    public static string? Blocks(CloudDeviceVerb verb, CloudDevice device, CloudIdentity? caller)
    {
        // Only a different holder blocks; a device held by the caller or by nobody returns null
        // for every verb.
        var holder = HeldByAnother(device, caller);
        if (holder is null)
            return null;
        return verb switch
        {
            CloudDeviceVerb.Connect =>
                $"{holder} has a session open on this device, and there is one session at a time.",
            CloudDeviceVerb.AskTheOwner =>
                $"{holder} has a session open on this device. The grants an ask raises are the ones " +
                "their session is using, so while they hold it the ask is theirs to make.",
            CloudDeviceVerb.ReEnrol =>
                $"{holder} has a session open on this device. Re-enrolling replaces the agent's key, " +
                "so their device would be refused at its next reconnect.",
            CloudDeviceVerb.Move =>
                $"{holder} has a session open on this device. A move that takes it out of their " +
                "audience ends their session.",
            CloudDeviceVerb.Forget =>
                $"{holder} has a session open on this device. Retiring it ends their session.",
            _ => null,
        };
    }
}
