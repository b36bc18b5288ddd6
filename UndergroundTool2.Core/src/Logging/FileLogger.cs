/*
 * Formats each enabled log call as one text entry (local timestamp with milliseconds in invariant
 * culture, level label, category, then the formatted message) and passes it to the writer shared
 * through the provider. The level check reads the provider's MinimumLevel on every call, so
 * changing it affects loggers already created.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Logging;

internal sealed class FileLogger : ILogger
{
    private readonly string categoryName;
    private readonly FileLoggerProvider provider;
    private readonly FileLogWriter writer;

    public FileLogger(string categoryName, FileLoggerProvider provider, FileLogWriter writer)
    {
        this.categoryName = categoryName;
        this.provider = provider;
        this.writer = writer;
    }

    public IDisposable? BeginScope<TState>(TState state) => null;

    /// <summary>
    /// None is excluded on its own because it is the highest LogLevel value and would otherwise
    /// pass any minimum.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider.MinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var line = new StringBuilder()
            .Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append("] ")
            .Append('[').Append(LevelLabel(logLevel)).Append("] ")
            // Note: we deliberately do NOT append eventId — keeping log lines machine-parseable'ish
            // for our own logs-viewer while staying human-readable. The category in brackets
            // identifies the source class (DeviceActivationService, etc.).
            .Append('[').Append(categoryName).Append("] ")
            .Append(formatter(state, exception));

        if (exception != null)
        {
            // The exception's full text follows on an indented new line, so one entry can span
            // several lines in the file.
            line.AppendLine().Append("  ").Append(exception);
        }

        writer.WriteLine(line.ToString());
    }

    /// <summary>
    /// Trace and Debug share one label; any other unlisted value falls back to its upper-cased enum
    /// name.
    /// </summary>
    private static string LevelLabel(LogLevel level) => level switch
    {
        LogLevel.Trace or LogLevel.Debug => "DEBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARNING",
        LogLevel.Error => "ERROR",
        LogLevel.Critical => "FATAL",
        _ => level.ToString().ToUpperInvariant(),
    };
}
