/*
 * Holds the fixed wording for the agent update prompt, plus a formatter that pairs the installed
 * and published version strings.
 */
namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Copy for the agent update nudge.
/// </summary>
public static class CloudAgentUpdateText
{
    public const string Available = "Update available";
    public const string ConnectToUpdate = "Connect over adb first. The install goes over the session.";
    public const string OwnerMustUpdate = "Only the owner can update this one, by opening the app on the handset.";

    /// <summary>
    /// Joins both strings exactly as given, without parsing, so "0.11.0" and "0.12.0" give "0.11.0
    /// · 0.12.0 available".
    /// </summary>
    public static string VersionBehind(string installed, string published) =>
        $"{installed} · {published} available";
}
