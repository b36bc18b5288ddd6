namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Somewhere to identify this device, and how long the offer lasts.
///
/// The URL is returned rather than assumed: the cloud decides where its own devices talk to it.
/// </summary>
public sealed record CloudEnrollment
{
    /// <summary>
    /// The server issues the token; the device treats it as an opaque value.
    /// </summary>
    public required string Token { get; init; }

    /// <summary>
    /// The server supplies this URL and it is used as given.
    /// </summary>
    public required string Url { get; init; }

    /// <summary>
    /// After this the offer is no longer good.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }
}
