namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What the pairing wizard may say about the team key, decided in one place and tested there.
/// </summary>
public static class CloudPairingText
{
    /// <summary>
    /// The sentence a refusal is shown under, or <c>null</c> when the team key is in effect.
    /// </summary>
    public static string? Refusal(CloudTeamKeyStatus status) => status switch
    {
        CloudTeamKeyStatus.NotServed =>
            "Pairing needs the team key, and the gateway has not provided one.",

        CloudTeamKeyStatus.InEffect => null,

        _ => "The ADB server is using a personal key. Restart it from Settings so the team key takes effect."
    };
}
