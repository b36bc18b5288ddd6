using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Processes;

/// <summary>
/// Runs external processes (ADB, scrcpy, pkexec ...) with logging, timeout and cancellation
/// support, and without shell interpretation (no command injection).
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    private readonly ILogger<ProcessRunner> logger;

    public ProcessRunner(ILogger<ProcessRunner> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// <paramref name="quiet"/> demotes this run's start logging from debug to trace, for
    /// commands run on a fast poll (heading probes, status checks) — otherwise the log file is
    /// dominated by them.
    /// </summary>
    public Task<ProcessResult> RunAsync(
        string fileName,
        string arguments,
        Action<string>? onOutputLine = null,
        bool captureOutput = true,
        TimeSpan? timeout = null,
        bool quiet = false,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(fileName, arguments, onOutputLine, captureOutput, stdoutFilePath: null, timeout, quiet, cancellationToken);

    public Task<ProcessResult> RunToFileAsync(
        string fileName,
        string arguments,
        string outputFilePath,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(fileName, arguments, onOutputLine: null, captureOutput: true, stdoutFilePath: outputFilePath, timeout, quiet: false, cancellationToken);

    public Process Start(
        string fileName,
        string arguments = "",
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onOutputLine = null)
    {
        // An empty working directory means the child inherits the current directory of this
        // process.
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? string.Empty,
            RedirectStandardOutput = onOutputLine != null,
            RedirectStandardError = onOutputLine != null,
        };
        // Environment only when explicitly supplied: setting the dictionary — even empty —
        // makes .NET build a sanitized copy of the inherited environment, which then shadows
        // LD_*/bundle library paths.
        if (environment != null)
        {
            foreach (var (key, value) in environment)
            {
                startInfo.Environment[key] = value;
            }
        }

        // EnableRaisingEvents lets callers subscribe to Exited on the returned process, which the
        // caller owns and must dispose.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        if (onOutputLine != null)
        {
            process.OutputDataReceived += (_, e) => { if (e.Data != null) onOutputLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) onOutputLine(e.Data); };
        }

        logger.LogDebug("Starting (no wait): {File} {Args}", fileName, arguments);
        try
        {
            // If the start fails, the half-built Process is disposed here because the caller never
            // receives it.
            process.Start();
        }
        catch
        {
            process.Dispose();
            throw;
        }
        if (onOutputLine != null)
        {
            // Asynchronous reading can only begin after Start; without it a chatty child could
            // block on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        return process;
    }

    private async Task<ProcessResult> RunCoreAsync(
        string fileName,
        string arguments,
        Action<string>? onOutputLine,
        bool captureOutput,
        string? stdoutFilePath,
        TimeSpan? timeout,
        bool quiet,
        CancellationToken cancellationToken)
    {
        // The process is disposed when this method returns, so the exit code and captured text are
        // read before leaving it.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // UTF-8 regardless of the container locale: "C" locale would corrupt any
                // non-ASCII text (scrcpy window titles, device pretty names shown in the UI).
                StandardOutputEncoding = stdoutFilePath == null ? Encoding.UTF8 : null,
                StandardErrorEncoding = Encoding.UTF8,
            },
        };

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        // When stdout goes to a file it must stay unread by the line reader, because the raw base
        // stream is copied below; reading it both ways would split the bytes between the two.
        if (stdoutFilePath is null)
        {
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                if (captureOutput) stdout.AppendLine(e.Data);
                onOutputLine?.Invoke(e.Data);
            };
        }

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            if (captureOutput) stderr.AppendLine(e.Data);
            onOutputLine?.Invoke(e.Data);
        };

        logger.Log(quiet ? LogLevel.Trace : LogLevel.Debug, "Running: {File} {Args}", fileName, arguments);
        process.Start();
        if (stdoutFilePath is null) process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The linked source lets one catch handle both the caller's cancellation and the timeout;
        // a null timeout means no time limit.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout is { } t)
        {
            linkedCts.CancelAfter(t);
        }

        try
        {
            if (stdoutFilePath is not null)
            {
                // Binary stream straight onto disk. scrcpy-server goes through here:
                // `adb shell cat file` hits a read-to-EOF-instead-of-expected-length bug on
                // some phones (no exit, blank output); exec/sync does not.
                await using var output = File.Create(stdoutFilePath);
                await process.StandardOutput.BaseStream.CopyToAsync(output, linkedCts.Token).ConfigureAwait(false);
            }

            // For the file path the copy finishes at end of stream, so this wait only covers the
            // short gap until the exit is observed.
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The process is killed whatever caused the cancellation, so no child outlives this
            // call.
            TryKill(process, fileName);
            // Caller cancellation is rethrown as cancellation; only the timer leads to the
            // TimeoutException below.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"'{Path.GetFileName(fileName)} {arguments}' timed out after {timeout}");
        }
        catch
        {
            // Any other failure, such as an output file that cannot be written, leaves the child's
            // output unread, so it is killed too rather than left blocked past this call.
            TryKill(process, fileName);
            throw;
        }

        // Belt-and-braces for the output-read race: the streams are closed by the time the
        // process has exited, but wait for the reader's flush with a hard cap so it can never hang.
        process.WaitForExit(milliseconds: 5_000);

        // With captureOutput false, or with stdout sent to a file, the matching text here is
        // empty.
        return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// Kill can throw if the process has already exited between the cancellation and this call.
    /// </summary>
    private void TryKill(Process process, string fileName)
    {
        try
        {
            process.Kill();
        }
        catch (Exception ex)
        {
            // Process might have exited on its own already — nothing to do, but log it.
            logger.LogWarning(ex, "Failed to kill timed-out/cancelled process {File}", fileName);
        }
    }
}
