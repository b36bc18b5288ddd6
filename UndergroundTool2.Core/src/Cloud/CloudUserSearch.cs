namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Filters the page already on screen.
/// </summary>
public static class CloudUserSearch
{
	/// <summary>Searches the account name and the display name.</summary>
	public static bool Matches(CloudUser user, string query) =>
		!CloudSearchTerm.IsActive(query) ||
		CloudSearchTerm.Carries(user.Name, CloudSearchTerm.Of(query)) ||
		CloudSearchTerm.Carries(user.DisplayName, CloudSearchTerm.Of(query));
}
