namespace UndergroundTool2.Core.Adb;

/// <summary>What a name search below a device folder found.</summary>
///
/// <param name="Hits">Folders first, then files, each sorted by path.</param>
/// <param name="Truncated">A cap was reached, so more matches may exist.</param>
/// <param name="Refused">The device would not let part of the tree be searched.</param>
public sealed record DeviceSearchResult(IReadOnlyList<DeviceSearchHit> Hits, bool Truncated, bool Refused);

/// <summary>One search match: an absolute device path and whether it is a folder.</summary>
public sealed record DeviceSearchHit(string Path, bool IsDirectory)
{
    /// <summary>The folder holding the match, ending in '/', as the file listing names folders.</summary>
    public string Folder => Path[..(Path.LastIndexOf('/') + 1)];

    /// <summary>The match's own name, without its folder.</summary>
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];
}
