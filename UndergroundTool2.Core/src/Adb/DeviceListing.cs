namespace UndergroundTool2.Core.Adb;

/// <summary>
/// One listing of a device folder, as the device read it: the names it returned, whether the
/// device refused the listing, and how many entries were left out because they were of a kind
/// that is not shown.
/// </summary>
public sealed record DeviceListing(IReadOnlyList<string> Entries, bool Refused, int OtherKind = 0)
{
    /// <summary>
    /// Whether the folder was read at all: it named something, or it held only entries of a kind
    /// that is not shown.
    /// </summary>
    public bool Opened => Entries.Count > 0 || OtherKind > 0;
}
