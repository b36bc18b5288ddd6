namespace UndergroundTool2.Core.Adb;

/// <summary>
/// The words Explore's outcome line shows for a listing and a find. Kept apart from the screen so
/// the things a reply can say - a folder read, a folder refused, a find answered - are worded in
/// one place, the plural too.
/// </summary>
public static class DeviceListingText
{
    /// <summary>A folder that came back: "3 files in /sdcard/Download".</summary>
    public static string Listed(string path, int count) => $"{count} file{(count == 1 ? "" : "s")} in {path}";

    /// <summary>
    /// A folder the device would not list. Shown instead of an empty listing, so a permission
    /// refusal is never mistaken for an empty folder.
    /// </summary>
    public static string Refused(string path) => $"This device would not list {path}. That is a refusal, not an empty folder.";

    /// <summary>
    /// A listing the device refused part way: some entries came back, but the rest would not be
    /// listed, so a partially refused listing is never presented as complete.
    /// </summary>
    public static string PartlyRefused(string path, int count) => $"Partly listed: {count} file{(count == 1 ? "" : "s")} in {path}, and the device would not list the rest.";

    /// <summary>A find that answered and matched nothing.</summary>
    public static string NothingMatched(string path, string term) => $"Nothing under {path} matches “{term}”";

    /// <summary>
    /// A find that answered: how many matched, and where the device stopped when it did.
    /// </summary>
    public static string Matched(string term, int count, int? stoppedAt) =>
        $"{count} match{(count == 1 ? "" : "es")} for “{term}”" + (stoppedAt is { } depth ? $" (the device stopped at {depth})" : "");

    /// <summary>A find the device would not search all of, and matched nothing in the part it did.</summary>
    public static string SearchRefused(string path, string term) =>
        $"This device would not search all of {path}. Nothing in the part it did search matches “{term}”.";

    /// <summary>A find the device would not search all of, which still found something.</summary>
    public static string SearchPartlyRefused(string path, string term, int count, int? stoppedAt) =>
        $"Partly searched: {Matched(term, count, stoppedAt)}, and the device would not search all of {path}.";

    /// <summary>
    /// A read the device refused, so it is not shown as an empty document.
    /// </summary>
    public static string NotRead(string path) => $"This device would not read {path}. That is a refusal, not the file's contents.";
}
