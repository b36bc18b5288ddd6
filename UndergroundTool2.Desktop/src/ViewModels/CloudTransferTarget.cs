namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>A user an orphaned group can be transferred to.</summary>
public sealed record CloudTransferTarget(string UserId, string Name);
