using System.Diagnostics;

namespace UndergroundTool2.Core.Processes;

/// <summary>
/// Runs external processes; see <see cref="ProcessRunner"/>.
/// </summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(
        string fileName,
        string arguments,
        Action<string>? onOutputLine = null,
        bool captureOutput = true,
        TimeSpan? timeout = null,
        bool quiet = false,
        CancellationToken cancellationToken = default);

    Task<ProcessResult> RunToFileAsync(
        string fileName,
        string arguments,
        string outputFilePath,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Process Start(
        string fileName,
        string arguments = "",
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onOutputLine = null);
}
