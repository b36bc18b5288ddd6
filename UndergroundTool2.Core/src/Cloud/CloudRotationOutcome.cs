namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a token rotation or reconnect came to, and the words to show for it.
/// </summary>
public sealed record CloudRotationOutcome(CloudRotationResult Result, string Message, int SessionsEnded = 0, string? Token = null);
