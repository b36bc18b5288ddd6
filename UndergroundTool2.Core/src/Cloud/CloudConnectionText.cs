namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Words for what a token probe found, kept in one place so the Settings card and its toasts agree.
/// </summary>
public static class CloudConnectionText
{
    public const string NotEncrypted =
        "The address is not encrypted, so the token travels in the clear. Use https or wss outside a test setup.";

    /// <summary>
    /// One sentence per verdict, with the unencrypted warning added whenever the address is plain
    /// http or ws.
    /// </summary>
    public static string Probe(CloudTokenProbe probe, bool encrypted)
    {
        var said = probe.Verdict switch
        {
            CloudTokenVerdict.Accepted when probe.Identity is { IsAdmin: true } admin =>
                $"The gateway accepted the token. It belongs to {admin.Name}, an administrator.",
            CloudTokenVerdict.Accepted when probe.Identity is { } user =>
                $"The gateway accepted the token. It belongs to {user.Name}.",
            CloudTokenVerdict.Accepted or CloudTokenVerdict.Unidentified =>
                "The gateway accepted the token. It does not say which account the token belongs to.",
            CloudTokenVerdict.Refused => $"The gateway refused the token: {Sentence(probe.GatewayMessage)}",
            CloudTokenVerdict.TooOld =>
                $"The gateway answered, but it is running an older build than this application: {Sentence(probe.GatewayMessage)}",
            _ => $"The gateway did not answer: {Sentence(probe.GatewayMessage)}",
        };
        return encrypted ? said : said + " " + NotEncrypted;
    }

    /// <summary>The gateway's or the network's words, closed with a full stop when they have none.</summary>
    private static string Sentence(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return "no reason was given.";
        }
        return trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? trimmed : trimmed + ".";
    }
}
