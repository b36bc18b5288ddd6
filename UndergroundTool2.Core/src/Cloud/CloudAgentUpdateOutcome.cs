namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Installed is listed apart from Confirmed and PendingConfirmation.
/// </summary>
public enum CloudAgentUpdateOutcome
{
    Confirmed = 0,
    PendingConfirmation = 1,
    Installed = 2,
}
