namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Overlaying a change onto the list being rendered, rather than substituting a newly parsed one.
/// </summary>
public static class CloudRenderedDevices
{
    /// <summary>
    /// What the rendered list becomes once <paramref name="changed"/> has been heard from.
    /// The device is matched by id and every other row is kept as it was.
    /// </summary>
    public static IReadOnlyList<CloudDevice> With(IReadOnlyList<CloudDevice> rendered, CloudDevice changed) =>
        [.. rendered.Select(device => string.Equals(device.DeviceId, changed.DeviceId, StringComparison.Ordinal)
            ? changed
            : device)];

    /// <summary>
    /// What is left of the rendered list once a device has been removed.
    /// </summary>
    public static IReadOnlyList<CloudDevice> Without(IReadOnlyList<CloudDevice> rendered, string deviceId) =>
        [.. rendered.Where(device => !string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal))];

    /// <summary>
    /// The rendered list without the devices whose group is no longer on the directory; a device
    /// in no group is kept.
    /// </summary>
    public static IReadOnlyList<CloudDevice> InGroups(
        IReadOnlyList<CloudDevice> rendered, IReadOnlyList<CloudGroup> groups)
    {
        // Only the group ids matter here. Duplicate groups collapse in the set, and an empty
        // directory removes every device that has a group.
        HashSet<Guid> visible = [.. groups.Select(group => group.GroupId)];
        // A device with no GroupId is always kept. Every other device is kept only if its group is
        // still in the set.
        return [.. rendered.Where(device => device.GroupId is not { } group || visible.Contains(group))];
    }
}
