namespace UndergroundTool2.Core;

/// <summary>
/// Every path is computed once at type initialisation and none is created here.
/// </summary>
public static class AppPaths
{
    public const string AppName = "UndergroundTool2";

    /// <summary>
    /// Resolved without <see cref="Environment.SpecialFolderOption.Create" />:
    /// read-only checks must not materialise the folder. Writers create what
    /// they write.
    /// </summary>
    internal static string UserFolder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The platform-tools subfolder for an OS (<c>win</c> or <c>linux</c>).</summary>
    internal static string OsFolder(bool isWindows) => isWindows ? "win" : "linux";

    /// <summary>Host binaries carry a <c>.exe</c> on Windows only.</summary>
    internal static string ToolFileName(string tool, bool isWindows) => isWindows ? tool + ".exe" : tool;

    /// <summary>Where a tool ships inside a platform's platform-tools directory.</summary>
    internal static string ResolveToolPath(string platformToolsDirectory, string tool, bool isWindows) =>
        Path.Combine(platformToolsDirectory, OsFolder(isWindows), ToolFileName(tool, isWindows));

    /// <summary>
    /// Uses the running OS; the overload taking a bool exists so either OS's layout can be resolved
    /// anywhere.
    /// </summary>
    private static string ToolPath(string tool) => ResolveToolPath(PlatformToolsDirectory, tool, OperatingSystem.IsWindows());

    /// <summary>
    /// Whether a path is the adb copy bundled with this application, for this
    /// OS's folder.
    /// </summary>
    public static bool IsPinnedAdbPath(string path) => IsPinnedAdbPath(path, OperatingSystem.IsWindows());

    /// <summary>
    /// That check with the OS supplied by the caller.
    /// </summary>
    internal static bool IsPinnedAdbPath(string? path, bool isWindows)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Both the pinned suffix and the input are built with this OS's separator, so a path
        // written with '/' or '\' compares the same.
        var separator = Path.DirectorySeparatorChar;
        var pinned = $"platform-tools{separator}{OsFolder(isWindows)}{separator}{ToolFileName("adb", isWindows)}";
        var normalized = path.Replace('/', separator).Replace('\\', separator);

        // Either separator is accepted, and the casing is ignored.
        var at = normalized.Length - pinned.Length;
        return normalized.EndsWith(pinned, StringComparison.OrdinalIgnoreCase)
            && (at == 0 || normalized[at - 1] == separator);
    }

    /// <summary>
    /// Roaming data: settings, service state and keys; logs go under local data instead.
    /// </summary>
    private static readonly string AppDataDirectory = Path.Combine(UserFolder(Environment.SpecialFolder.ApplicationData), AppName);

    public static string LogDirectory { get; } = Path.Combine(UserFolder(Environment.SpecialFolder.LocalApplicationData), AppName, "logs");
    public static string SettingsFile { get; } = Path.Combine(AppDataDirectory, "settings.json");
    public static string ServiceStateFile { get; } = Path.Combine(AppDataDirectory, ".service");
    public static string ServiceOptionsStateFile { get; } = Path.Combine(AppDataDirectory, ".service-options");
    /// <summary>
    /// Settable inside the assembly, so it can point elsewhere than the user's folder.
    /// </summary>
    public static string TeamAdbKeyDirectory { get; internal set; } = Path.Combine(AppDataDirectory, "adb-keys");

    /// <summary>
    /// Staging lives under the temp directory, which the OS or the updater may clear; nothing here
    /// is meant to outlast it.
    /// </summary>
    public static string AgentStagingDirectory { get; } = Path.Combine(Path.GetTempPath(), AppName, "agent");
    public static string UpdateStagingDirectory { get; } = Path.Combine(Path.GetTempPath(), AppName, "update");
    public static string DragStagingDirectory { get; } = Path.Combine(Path.GetTempPath(), AppName, "drag");
    public static string EditStagingDirectory { get; } = Path.Combine(Path.GetTempPath(), AppName, "edit");

    /// <summary>
    /// Relative to the executable's directory, not the working directory, so it holds however the
    /// app was started.
    /// </summary>
    public static string PlatformToolsDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "platform-tools");
    public static string ThirdPartyNoticesFile { get; } = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
    /// <summary>This platform's folder inside the platform-tools directory.</summary>
    public static string ToolsDirectory { get; } = Path.Combine(PlatformToolsDirectory, OsFolder(OperatingSystem.IsWindows()));
    public static string AdbExe { get; } = ToolPath("adb");
    public static string FastbootExe { get; } = ToolPath("fastboot");
    public static string ScrcpyExe { get; } = ToolPath("scrcpy");
    public static string FFmpegDirectory { get; } = Path.Combine(ToolsDirectory, "ffmpeg");
}
