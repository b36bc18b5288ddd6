namespace UndergroundTool2.Core.Adb;

/// <summary>
/// The packages one user profile has installed, together with which user the list was read for,
/// because the act that follows has to name the same user.
/// </summary>
public sealed record PackageList(int UserId, IReadOnlyList<InstalledPackage> Packages);
