namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a device asks for so it appears as itself in the cloud.
///
/// Sent on the way into the control channel, and answered with a <see cref="CloudEnrollment"/>.
/// </summary>
public sealed record CloudEnrollmentRequest
{
    /// <summary>
    /// What the owner typed for the device, or what the operator printed for the block of hardware it
    /// was minted for.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>The group the device joins, or null for no group.</summary>
    public Guid? GroupId { get; init; }

    /// <summary>Whether the owner is asked before a session starts. They always hear about it.</summary>
    public CloudConsentPolicy ConsentPolicy { get; init; } = CloudConsentPolicy.Prompt;

    /// <summary>
    /// The id of a device that is enrolled again, so it keeps its identity, or null when the
    /// enrollment is minted for hardware still to arrive.
    /// </summary>
    public string? DeviceId { get; init; }
}
