namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Installed is listed apart from Confirmed and Unconfirmed.
/// </summary>
public enum CloudAgentUpdateOutcome
{
    Confirmed = 0,
    Unconfirmed = 1,
    Installed = 2,
}
