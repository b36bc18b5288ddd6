namespace UndergroundTool2.Core.Adb;

/// <summary>
/// The status lines a person sees about a log stream, whether it comes from logcat or from the
/// agent's own log.
/// </summary>
public static class LogStreamText
{
    /// <summary>
    /// Running, and how long the newest line is from the far end.
    /// </summary>
    public static string Streaming(int lines, TimeSpan? sinceTheDeviceSent, bool fromTheAgentOnly = false)
    {
        string what = fromTheAgentOnly ? "the agent's log" : "logcat";
        string who = fromTheAgentOnly ? "the agent" : "the device";
        string count = Count(lines);
        string fresh = sinceTheDeviceSent is { } age
            ? $"{who} last sent {Ago(age)}"
            : $"nothing from {who} yet";
        return $"Streaming {what} · {count}, {fresh}";
    }

    public static string Stopped(int lines) => "Stopped · " + Count(lines);

    /// <summary>
    /// The stream ended without being stopped from here: the device stopped sending, or the
    /// connection to it went away.
    /// </summary>
    public static string Ended(int lines) =>
        $"The log stream ended after {Count(lines)}. The device stopped sending, or the connection to it went away. It was not stopped from here.";

    private static string Count(int lines) => $"{lines} line{(lines == 1 ? "" : "s")}";

    private static string Ago(TimeSpan age)
    {
        // Truncates, so 1.9 s reads "just now" and 119 s reads "1 min ago".
        int seconds = (int)age.TotalSeconds;
        return seconds < 2 ? "just now"
             : seconds < 60 ? $"{seconds} s ago"
             : seconds < 3600 ? $"{seconds / 60} min ago"
             : $"{seconds / 3600} h {seconds % 3600 / 60} min ago";
    }
}
