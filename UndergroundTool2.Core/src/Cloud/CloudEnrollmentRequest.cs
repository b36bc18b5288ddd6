namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a device asks for so it appears as itself, in the archive.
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

    /// <summary>The school the device joins, or null for no group.</summary>
    public Guid? GroupId { get; init; }

    /// <summary>Whether the owner is asked before a session starts. They always hear about it.</summary>
    public CloudConsentPolicy ConsentPolicy { get; init; } = CloudConsentPolicy.Prompt;

    /// <summary>
    /// What the software already has, offered in exchange for the identity it releases, or null when
    /// the enrollment is minted for hardware still to arrive.
    /// </summary>
    public string? DeviceId { get; init; }
}
