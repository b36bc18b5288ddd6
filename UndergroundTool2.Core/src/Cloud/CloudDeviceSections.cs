using System.Collections.ObjectModel;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// One group's stretch of the device list — and the group itself, if it has
/// one. Ungrouped devices carry neither.
/// </summary>
public sealed class CloudDeviceSection
{
    /// <summary>
    /// The group's id, or null for the devices no group holds. The id, not the
    /// name — two groups may share a name.
    /// </summary>
    public required Guid? GroupId { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// The group itself, for a section that is one. Null for the ungrouped
    /// devices and for a group whose record is not known.
    /// </summary>
    public CloudGroup? Group { get; init; }
    public required IReadOnlyList<CloudDevice> Devices { get; init; }
}

/// <summary>
/// How the device list is laid out: grouped, one section per group.
/// </summary>
public static class CloudDeviceSections
{
    /// <summary>
    /// Every known group's stretch first in name order — an empty group
    /// included — then any group the list carries devices for but whose name
    /// is not known, then the ungrouped devices, if there are any.
    /// </summary>
    public static IReadOnlyList<CloudDeviceSection> Plan(
        IReadOnlyList<CloudDevice> devices, IReadOnlyList<CloudGroup> groups)
    {
        // ToDictionary throws when two groups share an id; a shared name is fine because groups
        // are keyed by id.
        var names = groups.ToDictionary(group => group.GroupId, group => group.Name);
        // The lookup returns an empty sequence for a missing key, so a known group with no devices
        // still gets its section.
        var byGroup = devices.ToLookup(device => device.GroupId);
        var sections = new List<CloudDeviceSection>();

        foreach (var group in groups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase))
            sections.Add(Section(group.GroupId, group.Name, byGroup[group.GroupId], group));

        // A group the list carries devices for but whose name is not known.
        // Never folded into "Ungrouped": their devices did not leave their group.
        foreach (var group in byGroup
                     .Where(group => group.Key is { } id && !names.ContainsKey(id))
                     .OrderBy(group => GroupName(group.Key, names), StringComparer.CurrentCultureIgnoreCase))
            sections.Add(Section(group.Key, GroupName(group.Key, names), group));

        // Unlike the group sections, the ungrouped section is added only when it has devices.
        if (byGroup[null].Any())
            sections.Add(Section(null, GroupName(null, names), byGroup[null]));

        return sections;
    }

    private static CloudDeviceSection Section(Guid? groupId, string name,
        IEnumerable<CloudDevice> devices, CloudGroup? group = null) =>
        new()
        {
            GroupId = groupId,
            Name = name,
            Group = group,
            Devices = new ReadOnlyCollection<CloudDevice>(devices
                .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList()),
        };

    /// <summary>What a section is called: its own name, or a short form of its id.</summary>
    private static string GroupName(Guid? groupId, Dictionary<Guid, string> names) =>
        groupId is { } id
            ? names.TryGetValue(id, out var name) ? name : $"Group {id.ToString("N")[..8]}"
            : "Ungrouped";
}
