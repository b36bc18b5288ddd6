namespace UndergroundTool2.Core.Adb;

/// <summary>One part of a split installation: install-multiple takes every part, base.apk too.</summary>
public sealed record AppPart(string DevicePath, long SizeBytes, string Sha256)
{
    /// <summary>The part's file name on the device.</summary>
    public string FileName => DevicePath[(DevicePath.LastIndexOf('/') + 1)..];
}
