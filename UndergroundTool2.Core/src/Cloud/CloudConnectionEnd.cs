namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Why the control connection ended or could not be made, in words that can be shown as they are.
/// </summary>
public sealed record CloudConnectionEnd(string Message);
