namespace UndergroundTool2.Core.Settings;

// Persisted user settings, stored as JSON.
public sealed class AppSettings
{
    // Tracing is for diagnosing a bad install, not everyday use, so it defaults off.
    public bool DebugLoggingEnabled { get; set; }

    // Where pulled reports, apps, fastboot bundles and similar actually go.
    public string? OutputDirectory { get; set; }

    public string? AdbIpAddress { get; set; }

    // The hosted cloud gateway. It is user-configured rather than baked into the release
    // so the same build can point at a dev or prod environment.
    public string? CloudGatewayUrl { get; set; }

    public string? CloudUserToken { get; set; }

    // Connect to the gateway at startup.
    public bool CloudGatewayEnabled { get; set; } = true;

    /// <summary>
    /// Defaults on, so the adb server is stopped when the tool exits unless the user opts out.
    /// </summary>
    public bool KillAdbOnExit { get; set; } = true;

    public bool CheckUpdatesAtStartup { get; set; } = true;

    // UI theme.
    public AppTheme Theme { get; set; }

    // The version whose What's New dialog the user most recently dismissed.
    public string? LastSeenVersion { get; set; }
}
