namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Puts the agent on a device and keeps it current.
/// </summary>
public interface ICloudOnboardingService
{
    /// <summary>
    /// Installs the gateway's agent on the device attached as <paramref name="serial"/>, switches on
    /// what adb can switch on for it, and hands it the enrolment <paramref name="link"/>.
    /// </summary>
    /// <returns>What was switched on, as words to go into a sentence; empty when nothing was.</returns>
    Task<string> EnableAsync(string serial, string link, IProgress<string> progress, CancellationToken cancellationToken);

    /// <summary>Fetches the gateway's agent APK (<c>/agent.apk</c>) to a local file and returns its path.</summary>
    Task<string> DownloadAgentAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Runs an install over a device's own session, watching for the device to report a new agent
    /// in case the install replaced the agent carrying that session.
    /// </summary>
    Task<CloudAgentUpdateOutcome> InstallOverTheSessionAsync(
        string deviceId,
        string serial,
        Func<CancellationToken, Task<string>> install,
        Func<string?, bool> isNewVersion,
        IProgress<string> progress,
        CancellationToken cancellationToken);
}
