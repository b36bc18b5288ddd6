/*
 * Carries a found update's version and notes from the check to the download.
 */
namespace UndergroundTool2.Core.Update;

/// <summary>
/// DownloadAsync refuses an update whose Version differs from the last checked manifest.
/// </summary>
public record AvailableUpdate(string Version, string NotesMarkdown = "");
