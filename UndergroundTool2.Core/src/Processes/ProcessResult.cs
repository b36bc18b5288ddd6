namespace UndergroundTool2.Core.Processes;

/// <summary>
/// The outcome of running an external process: exit code plus everything the process wrote before it exited.
/// </summary>
/// <param name="ExitCode">
/// The process's exit code. What it means is up to the caller — <c>0</c> is success.
/// </param>
/// <param name="StandardOutput">Everything the process wrote to stdout, in full.</param>
/// <param name="StandardError">Everything the process wrote to stderr, in full.</param>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>True when the process exited zero.</summary>
    public bool Success => ExitCode == 0;

    /// <summary>Standard output and standard error concatenated, for tools that report the same outcome on either.</summary>
    public string CombinedOutput => StandardOutput + StandardError;
}
