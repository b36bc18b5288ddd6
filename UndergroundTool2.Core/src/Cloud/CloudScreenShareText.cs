namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The words for asking a device's owner to allow what is still missing, in one place so every
/// screen that offers it says the same thing.
/// </summary>
public static class CloudScreenShareText
{
    /// <summary>The ask.</summary>
    public const string Ask = "Ask the owner";

    /// <summary>
    /// What the press does, said before anybody presses it.
    /// </summary>
    public const string AskExplained =
        "Ask the owner to allow whichever is missing: screen sharing, remote tapping, or both. A notice appears " +
        "on their device and opens the agent when they tap it. Allowing it is theirs to do, at the " +
        "device.";

    /// <summary>What to say once the request has gone — see <see cref="CloudPackageText.UninstallAsked"/> for the shape.</summary>
    public static string Asked(string deviceName) =>
        $"Asked {deviceName}'s owner to allow whatever is missing. Nothing is waiting on an answer, " +
        "and what they allow shows up on its own.";
}
