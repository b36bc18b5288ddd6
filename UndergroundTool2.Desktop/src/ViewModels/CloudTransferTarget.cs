namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>Преподаватель, которому можно передать брошенную группу.</summary>
public sealed record CloudTransferTarget(string UserId, string Name);
