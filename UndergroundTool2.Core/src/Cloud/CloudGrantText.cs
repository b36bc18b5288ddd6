namespace UndergroundTool2.Core.Cloud;

/// <summary>Words for what setting up the agent over the cable switched on.</summary>
public static class CloudGrantText
{
    /// <summary>
    /// The closing line of a set-up. <paramref name="switchedOn"/> lists what the agent is now
    /// allowed, already joined into words; empty when nothing could be switched on.
    /// </summary>
    public static string SetUpDone(string switchedOn) => string.IsNullOrEmpty(switchedOn)
        ? "Done: the agent is installed and has the link. Nothing more could be switched on over the cable; the device panel offers it again."
        : $"Done: the agent is installed, has the link and is allowed {switchedOn}.";
}
