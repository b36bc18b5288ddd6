namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What the cloud hands back when a session opens: the identifiers to run under.
///
/// <para>
/// <see cref="SessionId"/> is the cloud's session, not the device's: the id is minted by the
/// cloud, issued once, and echoed from then on.
/// </para>
/// </summary>
public sealed record CloudSessionTicket(string SessionId, string DeviceId, string DataToken);
