namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The outcome of asking whether an admin credential is named as one the gateway
/// will accept, or gave a reason for turning it away.
/// </summary>
public sealed record CloudTokenProbe(CloudTokenVerdict Verdict, CloudIdentity? Identity, string GatewayMessage)
{
    /// <summary>How the gateway answered, when it answered in the new way.</summary>
    public CloudTokenVerdict Verdict { get; init; } = Verdict;

    /// <summary>
    /// What the gateway identifies the credential as, when it answered in the new way
    /// and the credential is one it knows.
    /// </summary>
    public CloudIdentity? Identity { get; init; } = Identity;

    /// <summary>Whatever the gateway said, or the reason nothing answered; words only.</summary>
    public string GatewayMessage { get; init; } = GatewayMessage;

    /// <summary>
    /// Whether the admin credential was admitted.
    /// </summary>
    /// <remarks>
    /// One place that decides what an answer means, so nothing downstream has to
    /// remember which verdicts count as admission.
    /// </remarks>
    public bool Accepted => Verdict is CloudTokenVerdict.Accepted or CloudTokenVerdict.Unidentified;

    /// <summary>The probe could not produce an answer.</summary>
    public static CloudTokenProbe NoAnswer(string reason) => new(CloudTokenVerdict.NoAnswer, null, reason);

    /// <summary>The gateway refused.</summary>
    public static CloudTokenProbe Refused(string reason) => new(CloudTokenVerdict.Refused, null, reason);

    /// <summary>The gateway answered but does not know this request.</summary>
    public static CloudTokenProbe TooOld(string reason) => new(CloudTokenVerdict.TooOld, null, reason);

    /// <summary>Classifies a successful acknowledgement by what it named, if anything.</summary>
    public static CloudTokenProbe Answered(CloudIdentity? identity) => identity is null
        ? new CloudTokenProbe(CloudTokenVerdict.Unidentified, null, "")
        : new CloudTokenProbe(CloudTokenVerdict.Accepted, identity, "");
}
