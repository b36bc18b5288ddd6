namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What the cloud hands back at a schedule's start time: the identifiers to run under.
///
/// <para>
/// <see cref="SessionId"/> is the archive's session, not the device's: the id is minted by the
/// cloud, issued once, and echoed from then on.
/// </para>
/// </summary>
public sealed record CloudSessionTicket(string SessionId, string DeviceId, string DataToken);
