using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What the packages screen says, decided in one place rather than wherever the words land.
///
/// Installing and removing over the agent are not reported back: Android shows its own
/// confirmation on the handset and somebody answers it there, so the wording says what was asked
/// rather than what happened.
/// </summary>
public static class CloudPackageText
{
    /// <summary>
    /// What part of installing and removing happens where, said before anybody presses anything.
    /// </summary>
    public const string ThroughAndroidsOwnInstaller =
        "The agent cannot install or remove packages itself. It asks Android to, and the handset " +
        "shows its own confirmation for one package at a time. The owner answers it, or support " +
        "does over remote tapping. Nothing reports the answer, so refresh the list to see. Over " +
        "the device's own adb an install is silent and says whether it worked.";

    /// <summary>
    /// One at a time, and the consequence of it.
    /// </summary>
    public const string OneAtATime =
        "One at a time on this session. Each one opens a confirmation on the handset, and " +
        "nothing here is told when it has been answered.";

    /// <summary>
    /// Why a split app cannot be installed over the agent.
    /// </summary>
    public const string NoSplitApps =
        "An .apks needs the device's own adb. The agent can hand Android one APK file only.";

    /// <summary>
    /// What follows when continuing would disconnect the device.
    /// </summary>
    public const string MustEnrolAgain = "The device must be enrolled again.";

    /// <summary>
    /// The confirm body for asking a handset to remove a package.
    ///
    /// It is said before anything happens, because once the request has left there is nothing
    /// here left to say.
    /// </summary>
    public static string ConfirmUninstall(string packageName, string deviceName) =>
        $"Ask {deviceName} to remove '{packageName}'? Android's own confirmation opens on the " +
        "handset, and somebody has to answer it there.";

    /// <summary>
    /// What to say once the gateway has asked and before any listing has been refreshed.
    ///
    /// It has to say the request is on its way rather than that it happened, and has to point at
    /// where the answer appears rather than promise that it will.
    /// </summary>
    public static string InstallAsked(string fileName, string deviceName) =>
        $"{fileName} is on {deviceName}, and Android's installer was asked to open. Somebody " +
        "answers it there; refresh the list to see whether it took.";

    /// <summary>
    /// The warning for an action that would end the connection to the device.
    /// </summary>
    public static string WouldEndTheConnection(string deviceName) =>
        $"This would end the connection to {deviceName}.";

    /// <summary>
    /// What to say once the handset has been asked to remove a package — worded about the
    /// confirmation rather than about the outcome, because it still waits on a person at the
    /// device.
    /// </summary>
    public static string UninstallAsked(string packageName, string deviceName) =>
        $"{deviceName} was asked to remove {packageName}. Somebody answers the confirmation " +
        "there; refresh the list to see whether it went.";
}
