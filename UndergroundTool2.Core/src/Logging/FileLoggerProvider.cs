using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Logging;

/// <summary>
/// Microsoft.Extensions.Logging provider that writes plain-text log lines to a single rolling
/// file in <see cref="FileLoggerOptions.LogDirectory"/>, with date-based and per-file rotation.
/// </summary>
/// <remarks>
/// Why a hand-rolled provider?
/// 1) We don't need JSON or structured output — we want a plain human-readable format that
///    matches what the old C++ tool wrote, so users migrating from it find the same files in the
///    same place.
/// 2) We also want <see cref="MinimumLevel"/> to be runtime-mutable from the UI settings toggle
///    (AppSettings.DebugLoggingEnabled → <see cref="LogLevel.Debug"/> vs <see cref="LogLevel.Information"/>).
/// </remarks>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLogWriter writer;

    public FileLoggerProvider(FileLoggerOptions options)
    {
        // One writer is shared by all category loggers, so its lock serialises writes from every
        // category.
        writer = new FileLogWriter(options);
        // The level is read on every IsEnabled call, so changing this property takes effect at
        // once for loggers that already exist.
        MinimumLevel = LogLevel.Information;
    }

    /// <summary>Minimum level emitted. Defaults to <see cref="LogLevel.Information"/>; flips to
    /// <see cref="LogLevel.Debug"/> when the user enables AppSettings.DebugLoggingEnabled.</summary>
    public LogLevel MinimumLevel { get; set; }

    public ILogger CreateLogger(string categoryName)
        => new FileLogger(categoryName, this, writer);

    /// <summary>
    /// Nothing to release: the writer opens and closes the file on each line.
    /// </summary>
    public void Dispose()
    {
    }
}
