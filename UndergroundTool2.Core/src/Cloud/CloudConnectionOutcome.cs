namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What an operator's connect, or a change of the enabled switch, came to, and the words to show for it.
/// </summary>
public sealed record CloudConnectionOutcome(CloudConnectionState State, string Message);
