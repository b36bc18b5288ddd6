namespace UndergroundTool2.Core.Update;

/// <summary>
/// The argument string for a shell that waits for a process to exit, then
/// starts the given executable. Pure here so the script can be checked
/// without a shell.
/// </summary>
public static class AppRelaunch
{
    /// <summary>
    /// <paramref name="executable" /> is single-quoted, with any single quote
    /// inside it escaped.
    /// </summary>
    public static string ShellArguments(int processId, string executable) =>
        $"-c \"while kill -0 {processId} 2>/dev/null; do sleep 0.2; done; exec '{executable?.Replace("'", "'\\''")}'\"";
}
