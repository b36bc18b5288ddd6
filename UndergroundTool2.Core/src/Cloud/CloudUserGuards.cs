namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Refuses, before the request is sent, the mistakes the wire is specified to refuse. Duplicating these checks locally turns a round trip and an error page into an immediate, precise sentence.
/// </summary>
public static class CloudUserGuards
{
	/// <summary>A caller always has an enabled account by definition, so its own record is not the one to operate on from a list. Comparing on the identifier leaves the comparison there once the name shown alongside it can change.</summary>
	public static bool IsSelf(CloudUser user, CloudIdentity caller) =>
		string.Equals(user.UserId, caller.UserId, StringComparison.Ordinal);

	/// <summary>Why disabling <paramref name="user"/> must be refused, or <see langword="null"/> when it may proceed.</summary>
	public static string? Disabling(CloudUser user, CloudIdentity caller, IReadOnlyList<CloudUser> users)
	{
		// Self is checked first, so an administrator disabling their own account gets the self
		// message even when they are also the last enabled administrator.
		if (IsSelf(user, caller))
		{
			return CloudUserText.YouCannotDisableYourself;
		}
		// The check looks only at the list passed in, so a list holding one page of users can call
		// somebody the last administrator when others exist elsewhere.
		if (IsLastEnabledAdmin(user, users))
		{
			return CloudUserText.LastAdminCannotBeDisabled;
		}
		return null;
	}

	/// <summary>Why removing <paramref name="user"/> must be refused, or <see langword="null"/> when it may proceed.</summary>
	public static string? Removing(CloudUser user, CloudIdentity caller) =>
		IsSelf(user, caller) ? CloudUserText.YouCannotRemoveYourself : null;

	/// <summary>Why demoting an administrator to a member must be refused, or <see langword="null"/> when it may proceed.</summary>
	public static string? Demoting(CloudUser user, IReadOnlyList<CloudUser> users) =>
		IsLastEnabledAdmin(user, users) ? CloudUserText.LastAdminCannotBeDemoted : null;

	/// <remarks>Judged from the users just listed.</remarks>
	private static bool IsLastEnabledAdmin(CloudUser user, IReadOnlyList<CloudUser> users) =>
		CanManage(user) && !users.Any(other => CanManage(other) && !string.Equals(other.UserId, user.UserId, StringComparison.Ordinal));

	/// <summary>
	/// An account whose Enabled is null counts as enabled, so a gateway that does not report the
	/// flag still has its administrators protected.
	/// </summary>
	private static bool CanManage(CloudUser user) =>
		user is { IsAdmin: true, Enabled: null or true };
}
