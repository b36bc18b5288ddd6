namespace UndergroundTool2.Desktop.Services;

// The pickers answer with the paths the user chose and how many chosen files were skipped.
public sealed record PickedFiles(IReadOnlyList<string> Paths, int SkippedCount)
{
    /// <summary>
    /// Counts paths only; skipped files are not included.
    /// </summary>
    public int Count => Paths.Count;
}
