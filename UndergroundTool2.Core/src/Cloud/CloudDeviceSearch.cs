namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The cloud list's narrowing, and the names it reports back.
/// </summary>
/// <remarks>
/// A device is found by its name, its id, who makes it and what it is,
/// and the group it lives in, through <see cref="CloudSearchTerm.Carries"/>.
/// </remarks>
public static class CloudDeviceSearch
{
    /// <summary>
    /// What the list says when nothing matches, naming the term as the
    /// search used it.
    /// </summary>
    public static string NothingMatches(string term) =>
        $"No device matches “{CloudSearchTerm.Of(term)}”.";

    /// <summary>
    /// Whether <paramref name="device"/>, which lives in the group named
    /// <paramref name="groupName"/> —
    /// null for one in no group — is one the term finds. A blank term
    /// finds everything.
    /// </summary>
    public static bool Matches(CloudDevice device, string? groupName, string? term)
    {
        // Blank or inactive terms match every device, which keeps the full list showing when the
        // search is cleared.
        if (!CloudSearchTerm.IsActive(term))
            return true;

        // The term is normalised once and the same key is checked against every field; any one
        // field matching is enough.
        var key = CloudSearchTerm.Of(term!);
        return CloudSearchTerm.Carries(device.Name, key)
            || CloudSearchTerm.Carries(device.DeviceId, key)
            || CloudSearchTerm.Carries(device.Manufacturer, key)
            || CloudSearchTerm.Carries(device.Model, key)
            || CloudSearchTerm.Carries(groupName, key);
    }
}
