using System.Reflection;

namespace UndergroundTool2.Core;

/// <summary>
/// The application's own identity. Anything the user sees reads from here
/// instead of trusting the assembly name.
/// </summary>
public static class AppInfo
{
    /// <summary>The package's id.</summary>
    public const string PackageId = "SoltaLin.UndergroundTool2";

    /// <summary>
    /// Resolved once, at type initialisation; the same string is reported for the whole process.
    /// </summary>
    public static string Version { get; } = ResolveVersion();

    /// <summary>
    /// Where to ask for a newer version — a directory carrying a
    /// <c>latest.json</c>, baked in like <see cref="InstallKind" />. MSI builds
    /// read the Windows installer from it and check it against the downloaded
    /// file's hash; deb builds read only the version, apt doing the downloading.
    /// </summary>
    public static string UpdateFeedUrl { get; } = typeof(AppInfo).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .Single(a => a.Key == "UpdateFeedUrl").Value;

    /// <summary>
    /// Which package this build came in, baked in as assembly metadata the same
    /// way UpdateFeedUrl is.
    /// </summary>
    public static InstallKind InstallKind { get; } = ParseInstallKind(typeof(AppInfo).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .SingleOrDefault(a => a.Key == "InstallKind")?.Value);

    /// <summary>
    /// Case-insensitive, so "MSI" and "Deb" count; null, missing or anything else is None, a build
    /// that cannot update itself.
    /// </summary>
    internal static InstallKind ParseInstallKind(string value) => value?.ToLowerInvariant() switch
    {
        "msi" => InstallKind.Msi,
        "deb" => InstallKind.Deb,
        _ => InstallKind.None,
    };

    /// <summary>
    /// Falls back from the informational version to the assembly version, then to "unknown".
    /// </summary>
    private static string ResolveVersion()
    {
        var assembly = typeof(AppInfo).Assembly;

        // The informational version is preferred; any build metadata after a
        // '+' is dropped.
        var version = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "unknown";
        // A version without '+' comes back whole; "1.4.0+abc123" becomes "1.4.0".
        return version.Split('+')[0];
    }
}
