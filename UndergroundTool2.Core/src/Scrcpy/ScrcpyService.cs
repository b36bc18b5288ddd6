using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Processes;

namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// Launches the bundled scrcpy binary so the operator can see a device's screen.
/// </summary>
/// <remarks>
/// Each device gets at most one window, keyed by serial.
/// </remarks>
public sealed class ScrcpyService : IScrcpyService
{
    private readonly IProcessRunner _processRunner;
    private readonly ILogger<ScrcpyService> _logger;

    /// <summary>
    /// Anything that exited sooner than this counts as having failed to open, rather than having been closed.
    /// </summary>
    private const long FailedToOpenMs = 15_000;

    /// <summary>Enough of scrcpy's own explanation to be worth keeping when it gives up this early.</summary>
    private const int OutputLinesKept = 20;

    /// <summary>A device's window can only be opened once at a time, keyed by its serial.</summary>
    private readonly ConcurrentDictionary<string, Process> _windows = new(StringComparer.Ordinal);

    public ScrcpyService(IProcessRunner processRunner, ILogger<ScrcpyService> logger)
    {
        _processRunner = processRunner;
        _logger = logger;
    }

    /// <summary>
    /// Raised if scrcpy exits with a non-zero code within <see cref="FailedToOpenMs"/> of launching. That is a
    /// quicker close than the operator could reasonably have been using the window, so it failed to open.
    /// </summary>
    /// <remarks>
    /// Subscribers hear this on a process thread, not the caller's, so they should marshal back to whatever
    /// context the UI lives on rather than doing work here.
    /// </remarks>
    public event Action<ScrcpyClosedEarly>? ClosedEarly;

    /// <summary>
    /// Opens scrcpy on <paramref name="serial"/> unless that device is already being shown, then returns
    /// immediately.
    /// </summary>
    public bool Launch(string serial, ScrcpyOptions? options = null)
    {
        if (IsShowing(serial))
        {
            // Launching several times over would stack windows without this.
            _logger.LogInformation("scrcpy is already showing {Serial} — not starting another window", serial);
            return false;
        }

        var arguments = BuildArguments(serial, options ?? ScrcpyOptions.Usb);

        _logger.LogInformation("Launching scrcpy for {Serial}: {Arguments}", serial, arguments);

        // The last of the output, kept in case there is no entry in the console log to find this in later.
        var output = new ConcurrentQueue<string>();

        var window = _processRunner.Start(
            AppPaths.ScrcpyExe,
            arguments,
            AppPaths.ToolsDirectory,
            environment: new Dictionary<string, string> { ["ADB"] = AppPaths.AdbExe },
            onOutputLine: line =>
            {
                // The queue is capped: when the 21st line arrives, the oldest is dropped, so only
                // about the last 20 lines are kept.
                output.Enqueue(line);

                if (output.Count > OutputLinesKept)
                    output.TryDequeue(out _);
            });

        // The entry is stored before the Exited handler is attached. The handler removes it again,
        // which lets a later Launch for this serial open a fresh window.
        _windows[serial] = window;

        var startedAt = Environment.TickCount64;

        window.Exited += (_, _) =>
        {
            // Only this window's own entry: a newer Launch for the serial may already have replaced it.
            _windows.TryRemove(new KeyValuePair<string, Process>(serial, window));

            // An unreadable code comes back as 0, so that exit can never count as failed to open.
            var exitCode = ReadExitCode(window);
            // TickCount64 is not moved by wall-clock changes. For example, an exit at 4,000 ms
            // with code 1 counts as failed to open, while the same code at 16,000 ms is ignored.
            var elapsedMs = Environment.TickCount64 - startedAt;

            // Reading the exit code doesn't drain the rest of the process's
            // output, so on a fast failure the lines we want may not have arrived yet. Give the pipe a moment.
            var failedToOpen = elapsedMs <= FailedToOpenMs && exitCode != 0;

            // A parameterless WaitForExit also waits for the redirected output callbacks to
            // finish. This way the queue holds scrcpy's final lines before they are logged.
            if (failedToOpen)
                DrainOutput(window);

            // Disposal happens only after draining, because DrainOutput needs the live process.
            window.Dispose();

            if (!failedToOpen)
                return;

            _logger.LogWarning(
                "scrcpy for {Serial} closed after {Elapsed} ms with exit code {ExitCode}: {Arguments}{NewLine}{Output}",
                serial,
                elapsedMs,
                exitCode,
                arguments,
                Environment.NewLine,
                string.Join(Environment.NewLine, output));

            // This is raised on the process's exit thread, after the process has been disposed.
            // Only serial, code and arguments are passed on.
            ClosedEarly?.Invoke(new ScrcpyClosedEarly(serial, exitCode, arguments));
        };

        return true;
    }

    private static void DrainOutput(Process window)
    {
        try
        {
            window.WaitForExit();
        }
        catch (InvalidOperationException)
        {
            // Already disposed.
        }
    }

    private static int ReadExitCode(Process window)
    {
        try
        {
            // A code that can't be read counts as a clean exit.
            return window.ExitCode;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    // A window the operator has closed may still be in the dictionary, so check rather than trusting it.
    private bool IsShowing(string serial)
    {
        if (!_windows.TryGetValue(serial, out var window))
            return false;

        try
        {
            if (!window.HasExited)
                return true;
        }
        catch (InvalidOperationException)
        {
            // Disposed while we were asking it.
        }

        // A stale entry for an exited or disposed process is dropped here, so Launch goes on to
        // start a new window.
        _windows.TryRemove(serial, out _);
        return false;
    }

    private static string BuildArguments(string serial, ScrcpyOptions options)
    {
        // With Remote this gives "-s <serial> --video-bit-rate=2000000 --max-size=1024
        // --max-fps=30 --no-audio". Invariant culture keeps the numbers free of locale formatting.
        var arguments = new List<string>(capacity: 2) { "-s", serial };

        if (options.VideoBitRate is { } videoBitRate)
            arguments.Add("--video-bit-rate=" + videoBitRate.ToString(CultureInfo.InvariantCulture));

        if (options.MaxSize is { } maxSize)
            arguments.Add("--max-size=" + maxSize.ToString(CultureInfo.InvariantCulture));

        if (options.MaxFps is { } maxFps)
            arguments.Add("--max-fps=" + maxFps.ToString(CultureInfo.InvariantCulture));

        if (!options.Audio)
            arguments.Add("--no-audio");

        return string.Join(' ', arguments);
    }
}
