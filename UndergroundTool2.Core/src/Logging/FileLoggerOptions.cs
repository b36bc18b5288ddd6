namespace UndergroundTool2.Core.Logging;

/// <summary>
/// Both limits are checked only by FileLogWriter; a MaxRetainedFiles of zero or less deletes every
/// file except the current one.
/// </summary>
public sealed class FileLoggerOptions
{
    /// <summary>
    /// Directory where log files live. Always inside the portable install — never /var, never
    /// %AppData%. Typical: <c>bin/logs/</c> next to scrcpy, server.
    /// </summary>
    public required string LogDirectory { get; init; }

    /// <summary>Hard cap per log file. When a file exceeds this size, the writer rotates the file
    /// (renames it with a timestamp) and starts a new one. 10 MB matches the old implementation.</summary>
    public long MaxFileSizeBytes { get; init; } = 10 * 1024 * 1024;

    /// <summary>Number of rotated files to retain (date-stamped + size-stamped both count). Older
    /// files are deleted on next write. 5 mirrors the old implementation.</summary>
    public int MaxRetainedFiles { get; init; } = 5;
}
