namespace UndergroundTool2.Core.Adb;

/// <summary>One installed app: its package name, where its APK lives on the device, whether it ships with the device, and whether it is disabled.</summary>
public sealed record InstalledPackage(string Name, string ApkPath, bool IsSystem, bool IsDisabled);
