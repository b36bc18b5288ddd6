namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Human text for the cloud user controls, kept together so a change to the wording is made once.
/// </summary>
public static class CloudUserText
{
	public const string NoUserManagement = "This gateway does not support user management. It is running an older build than this application.";
	public const string BearerShownOnce = "Copy this token now. It is shown only once and cannot be retrieved later. If it is lost, regenerate the token and send the new one.";
	public const string RegenerateOwnHeading = "Regenerate your token?";
	public const string RegenerateAction = "Regenerate";
	public const string RegeneratingYourOwn = "The current token stops working immediately and this computer switches to the new one automatically. Any other computer signed in as you will need the new token.";
	public const string CopyTokenAction = "Copy token";
	public const string Copied = "Copied.";
	public const string NoWindowToCopyThrough = "There was no window to copy through. Select the token and copy it manually.";
	public const string ClipboardRefused = "The clipboard refused. Select the token and copy it manually.";
	public const string LastAdminCannotBeDemoted = "This is the only enabled administrator. Make another user an administrator first.";
	public const string LastAdminCannotBeDisabled = "This is the only enabled administrator. Disabling this account would leave nobody able to manage users.";
	public const string YouCannotDisableYourself = "You cannot disable your own account. Another administrator can do it for you.";
	public const string NoGatewayToRotateAgainst = "No gateway address is saved, so there is nothing to regenerate the token against.";
	public const string RotatedOwnHeading = "Your new token";
	public const string Rotated = "This computer is already using it. Any computer that was signed in as you is signed out until you give it this token.";
	public const string SignedOut = "This computer is signed out of the cloud. The gateway address or token is empty, so any open session has ended.";
	public const string YouCannotRemoveYourself = "You cannot remove your own account. Another administrator can do it for you.";
	public const string OrphansHeading = "Groups without an owner";
	public const string PricingRemoval = "Checking what this removes…";

	/// <summary>
	/// An empty string comes back when there is no identity, so the caller shows nothing rather
	/// than a partial sentence.
	/// </summary>
	public static string ConnectedAs(CloudIdentity? identity) =>
		identity is { IsAdmin: true } admin
			? $"Signed in as {admin.Name} · Administrator"
			: identity is { } member ? $"Signed in as {member.Name}" : "";

	/// <summary>
	/// A missing end always reads as plain "Not connected", even when a last known identity is
	/// given.
	/// </summary>
	public static string NoLongerConnected(CloudIdentity? lastKnown, CloudConnectionEnd? end) =>
		(lastKnown, end) switch
		{
			(_, null) => "Not connected",
			({ } name, { } why) => $"No longer signed in as {name.Name}: {why.Message}",
			(null, { } why) => $"Not connected: {why.Message}"
		};

	/// <remarks>The sentence names somebody else's account, so it is built here around the user's own name rather than left to an interpolated template inside the ViewModel.</remarks>
	public static string RegenerateHeading(string name) => $"Regenerate {name}'s token?";

	public static string RegeneratingSomebodyElse(string name) =>
		$"{name} is signed out immediately and any open session ends. The new token is shown once, and they cannot sign in again until you send it to them.";

	/// <remarks>A value being shown to its owner already names them, so telling them is noise there. It is shown to an administrator copying it for somebody else, where nothing else names them.</remarks>
	public static string BearerFor(string name) => $"Token for {name}";

	/// <summary>
	/// The reason is placed between two fixed sentences, so it is expected to end with its own full
	/// stop.
	/// </summary>
	public static string RotatedButCouldNotReconnect(string reason) =>
		"Your token was replaced, but this computer could not reconnect: " + reason + " The new token is saved and will be used on the next attempt. If it still will not connect, ask an administrator to regenerate your token.";

	/// <summary>
	/// A null identity means the gateway did not name the account, so the sentence names the saved
	/// token instead.
	/// </summary>
	public static string ReconnectedAs(CloudIdentity? identity) =>
		identity is { } user ? $"Reconnected as {user.Name}." : "Reconnected with the saved token. This gateway does not report the account.";

	/// <summary>
	/// Like RotatedButCouldNotReconnect, the reason sits mid-text and has to carry its own closing
	/// punctuation.
	/// </summary>
	public static string CouldNotConnectWithTheSavedToken(string reason) =>
		"The token was saved, but this computer could not connect: " + reason + " The previous connection has ended. Check the gateway address and the token, then save again.";

	/// <summary>Disconnection is what actually retired the tabs' sessions, so the notice says so rather than leaving it to be noticed afterwards.</summary>
	public static string SessionsEnded(int devices) => $"{Devices(devices)} disconnected. A session ends with the token that opened it.";

	public static string OrphanedBy(string name) =>
		$"Disabling {name} left these private groups without an owner. The devices in them stay hidden until each group is transferred, taken over or deleted.";

	public static string OrphanedGroup(CloudOrphanGroup group) => $"{group.Name} ({Devices(group.DeviceCount)})";

	/// <remarks>Says what the deletion will retire, because a name alone leaves somebody unable to choose between this group and keeping their devices.</remarks>
	public static string DeleteRetires(int devices) => devices == 0 ? "Delete" : $"Delete (retires {Devices(devices)})";

	/// <summary>
	/// Group and device verbs and pronouns follow the group count, so one group reads "is deleted …
	/// in it" and two read "are deleted … in them".
	/// </summary>
	public static string Removing(string name, CloudRemovalCost cost)
	{
		// With zero groups the Devices count is not mentioned at all, so no sentence names zero
		// devices.
		var consequences = cost.Groups == 0
			? "No private group depends on them, so nothing else is deleted."
			: $"The {Groups(cost.Groups)} only they could see {(cost.Groups == 1 ? "is" : "are")} deleted and the {Devices(cost.Devices)} in {(cost.Groups == 1 ? "it" : "them")} retired. A retired device " +
				"returns only when its owner opens a new enrollment link.";

		return $"Removing {name} deletes the account permanently and frees the name for a new, separate account. {consequences} They are removed from every shared group, and past sessions stay in the audit log " +
				"with no user name.";
	}

	public static string Removed(string name) => $"{name} was removed. The name is now free for a new user.";

	public static string RemoveHeading(string name) => $"Remove {name}?";

	/// <summary>
	/// Only a count of exactly 1 takes the singular, so zero reads as "0 private groups".
	/// </summary>
	private static string Groups(int count) => count == 1 ? "1 private group" : $"{count} private groups";
	/// <summary>
	/// Same rule as Groups: 0 and 2 both take the plural, 1 takes the singular.
	/// </summary>
	private static string Devices(int count) => count == 1 ? "1 device" : $"{count} devices";

	/// <summary>
	/// An empty string is returned when the gateway gives no Enabled value, so the column stays
	/// blank instead of guessing.
	/// </summary>
	public static string Status(CloudUser user) =>
		user is { Enabled: { } enabled }
			? enabled ? "Enabled" : "Disabled"
			: "";
}
