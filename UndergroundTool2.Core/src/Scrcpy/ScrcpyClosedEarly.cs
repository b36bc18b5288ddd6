namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// Raised when scrcpy exits with a non-zero exit code too quickly to have been an intentional close (within
/// <see cref="ScrcpyService" />'s fail-threshold after launch). This indicates scrcpy failed to open the
/// device window or surface. Callers (UI) can show a notification to the operator with this information.
/// </summary>
/// <param name="Serial">The device serial that was being mirrored when scrcpy failed.</param>
/// <param name="ExitCode">scrcpy's exit code, useful for diagnostics and UI display.</param>
/// <param name="Arguments">The command-line arguments that were passed to scrcpy (excluding its executable path), for displaying in notifications or logs.</param>
public sealed record ScrcpyClosedEarly(string Serial, int ExitCode, string Arguments);
