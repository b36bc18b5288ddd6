namespace UndergroundTool2.Core.Cloud;

/// <summary>Who may see a group: everyone, only its creator, or the people chosen.</summary>
public enum CloudAudienceChoice
{
    Everyone,
    OnlyMe,
    Chosen,
}

/// <summary>One person a group can be shared with, and whether they are ticked.</summary>
public sealed record CloudAudienceCandidate(string UserId, string Name, bool IsSelf, bool Chosen);

/// <summary>
/// A group's audience as the picker shows it. An unmanaged group is seen by everyone; a managed
/// one by its members.
/// </summary>
public static class CloudGroupAudience
{
    /// <summary>Whether two readings of a group give it the same audience, member order aside.</summary>
    public static bool SameAudience(CloudGroup was, CloudGroup now) =>
        was.Visibility == now.Visibility
        && MemberIds(was).SetEquals(MemberIds(now));

    /// <summary>
    /// The people to choose from: the caller first, then the enabled users, then any member the
    /// user list leaves out, so an edit never drops somebody unseen. A managed group ticks its
    /// members; any other ticks the caller.
    /// </summary>
    public static IReadOnlyList<CloudAudienceCandidate> Seed(CloudGroup group, IReadOnlyList<CloudUser> users, CloudIdentity who)
    {
        var chosen = group.Visibility == CloudGroupVisibility.Managed
            ? MemberIds(group)
            : new HashSet<string>(StringComparer.Ordinal) { who.UserId };
        var candidates = new List<CloudAudienceCandidate>();

        void Add(string userId, string name)
        {
            if (!candidates.Any(candidate => candidate.UserId == userId))
                candidates.Add(new CloudAudienceCandidate(userId, name, userId == who.UserId, chosen.Contains(userId)));
        }

        Add(who.UserId, who.Name);
        foreach (var user in users.Where(user => user.Enabled is not false))
            Add(user.UserId, user.Name);
        foreach (var member in group.Members)
            Add(member.UserId, member.Name);
        return candidates;
    }

    /// <summary>The picker's choice for a group: a managed group of the caller alone is "only me".</summary>
    public static CloudAudienceChoice Of(CloudGroup group, CloudIdentity who) =>
        group.Visibility != CloudGroupVisibility.Managed ? CloudAudienceChoice.Everyone
        : group.Members is [{ } only] && only.UserId == who.UserId ? CloudAudienceChoice.OnlyMe
        : CloudAudienceChoice.Chosen;

    private static HashSet<string> MemberIds(CloudGroup group) =>
        group.Members.Select(member => member.UserId).ToHashSet(StringComparer.Ordinal);
}

/// <summary>Words for the audience picker.</summary>
public static class CloudGroupAudienceText
{
    /// <summary>The caller's own entry among the candidates.</summary>
    public static string Yourself(string name) => $"{name} (you)";
}
