namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>A short device flag, optionally marked as a warning.</summary>
public sealed record DeviceFlag(string Text, bool IsWarning);
