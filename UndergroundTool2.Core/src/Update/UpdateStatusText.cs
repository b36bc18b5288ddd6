using System.Diagnostics;

namespace UndergroundTool2.Core.Update;

/// <summary>
/// Every updater string the user reads, apart from the release notes and the installer's
/// pages.
/// </summary>
public static class UpdateStatusText
{
    /// <summary>The strip's title when a newer version was found at startup.</summary>
    public const string NoticeTitle = "Update available";

    /// <summary>The toast's title.</summary>
    public const string ToastTitle = "Updates";

    /// <summary>
    /// Shown when CheckAsync returns false.
    /// </summary>
    public const string CheckFailed = "Could not check for updates. See the app log.";

    /// <summary>
    /// Shown when UpdateNowAsync returns false.
    /// </summary>
    public const string UpdateFailed = "The update could not be installed. See the app log.";

    /// <summary>The notice strip's line.</summary>
    public static string Notice(string version)
        => $"Version {version} is available. Update it from Settings.";

    /// <summary>
    /// The outcome toast after a check pass. Null marks a pass that found nothing to say.
    /// </summary>
    public static string? CheckOutcome(UpdatePhase phase, string available)
        => phase switch
        {
            UpdatePhase.UpToDate => "The application is on the latest version.",
            UpdatePhase.Available => $"Version {available} is available.",
            _ => null,
        };

    /// <summary>The Settings line's label for the release notes.</summary>
    public static string WhatsIn(string version) => $"What's in {version}";

    /// <summary>
    /// The Settings line for the current phase.
    /// </summary>
    public static string Line(UpdatePhase phase, string available, int progress)
        => phase switch
        {
            UpdatePhase.Unsupported => "Updates need an installed build.",
            UpdatePhase.Unchecked => "Not checked yet.",
            UpdatePhase.Checking => "Checking for updates…",
            UpdatePhase.UpToDate => "This is the latest version.",
            UpdatePhase.Available => $"Version {available} is available.",
            UpdatePhase.Downloading => $"Downloading version {available} ({progress}%)",
            UpdatePhase.Applying => $"Installing version {available}.",
            _ => throw new UnreachableException($"No line for {phase}"),
        };
}
