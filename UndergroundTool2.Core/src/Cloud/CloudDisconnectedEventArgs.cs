namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a lost channel means: why, and the close code it came with.
///
/// <para>
/// <see cref="CloseCode"/> is read from the WebSocket's own close, or null when there was none.
/// </para>
/// </summary>
public sealed record CloudDisconnectedEventArgs(string Reason, CloudCloseCode? CloseCode);
