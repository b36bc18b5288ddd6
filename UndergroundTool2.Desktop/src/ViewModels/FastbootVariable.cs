namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>One variable reported back by the bootloader, as a name/value pair.</summary>
public sealed record FastbootVariable(string Name, string Value);
