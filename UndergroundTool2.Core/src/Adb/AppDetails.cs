namespace UndergroundTool2.Core.Adb;

/// <summary>What the device's package manager reports about an installed app.</summary>
public sealed record AppDetails(
    string PackageName,
    AppType? Type,
    string? VersionName,
    string? VersionCode,
    string? MinSdk,
    string? TargetSdk,
    string? PrimaryAbi,
    string? SecondaryAbi,
    string? SigningScheme,
    string? SignatureDigest,
    long ApkSizeBytes,
    string? FirstInstallTime,
    string? LastUpdateTime,
    string? Installer,
    string? DataDir,
    string? CodePath,
    IReadOnlyList<AppPermission> Permissions,
    IReadOnlyList<string> Activities,
    IReadOnlyList<string> Services,
    IReadOnlyList<string> Receivers,
    IReadOnlyList<string> Providers);
