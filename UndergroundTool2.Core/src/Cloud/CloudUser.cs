namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The gateway's word for who a credential belongs to.
/// </summary>
public sealed record CloudIdentity(string UserId, string Name, bool IsAdmin)
{
    /// <summary>
    /// Builds the identity an answer names, or null when it names nobody.
    /// </summary>
    /// <remarks>
    /// An answer with no user identifier is no account at all. The name falls back to
    /// the identifier, and a missing admin flag counts as not an administrator.
    /// </remarks>
    public static CloudIdentity? Of(string? userId, string? name, bool? isAdmin) =>
        userId is { Length: > 0 } id ? new CloudIdentity(id, name ?? id, isAdmin ?? false) : null;
}

/// <summary>
/// One entry in the gateway's account list.
/// </summary>
public sealed record CloudUser
{
    /// <summary>The gateway's own identifier for this account.</summary>
    public required string UserId { get; init; }

    /// <summary>The name used where the account is shown.</summary>
    public required string Name { get; init; }

    /// <summary>The name the administrator chose for this account, or null when none was given.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Whether the account is an administrator.</summary>
    public bool? IsAdmin { get; init; }

    /// <summary>Whether the account is allowed to act at all.</summary>
    public bool? Enabled { get; init; }

    /// <summary>When the account was created, as the gateway recorded it.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>How many orphaned groups the gateway reports for this account, when it reports it.</summary>
    public int? OrphanedGroupCount { get; init; }
}

/// <summary>
/// Whether a new name differs from what an account already carries.
/// </summary>
/// <remarks>
/// The edit is trimmed before it is compared, so whitespace around it is not
/// reported as a change. The comparison is ordinal and exact otherwise, so
/// "Maria" and "maria" are two different names here.
/// </remarks>
public static class CloudUserDisplayName
{
    /// <summary>What an edit comes down to before it is sent or compared.</summary>
    public static string ForUpdate(string edited) => edited.Trim();

    /// <summary>Whether saving <paramref name="edited"/> changes anything about <paramref name="user"/>.</summary>
    public static bool HasChanged(CloudUser user, string edited) =>
        !string.Equals(user.DisplayName ?? "", ForUpdate(edited), StringComparison.Ordinal);
}
