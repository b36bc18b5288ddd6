namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What that consent setting promises, as words the owner reads on their own screen. Kept off the
/// settings panel because two kinds of screen have to say it, and wording them differently would
/// be two promises rather than one.
/// </summary>
public static class CloudEnrollmentText
{
    /// <summary>What a device outside any group sees where its group would be.</summary>
    public const string NoGroup = "in no group";

    public const string OwnerIsAsked = "The owner is asked before every session.";

    public const string OwnerIsToldOnly =
        "The owner is told a session started, and it starts anyway.";

    /// <summary>
    /// What an operator is shown when they mint a block of enrollments: who is about to appear, which
    /// group it lands in, and the consent those devices will be told they got.
    /// </summary>
    public static string Minted(string deviceName, string groupName, CloudConsentPolicy policy)
    {
        // A blank or whitespace-only group name is treated the same as no group, so the text never
        // reads "in " followed by nothing.
        var group = string.IsNullOrWhiteSpace(groupName)
            ? NoGroup
            : "in " + groupName;
        // Every policy other than Prompt gets the told-only wording, including any value added to
        // the enum later.
        var consent = policy == CloudConsentPolicy.Prompt
            ? OwnerIsAsked
            : OwnerIsToldOnly;
        // Example: "Lab 3, in no group. The owner is asked before every session."
        return $"{deviceName}, {group}. {consent}";
    }
}
