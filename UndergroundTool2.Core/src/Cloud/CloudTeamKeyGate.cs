namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Tracks whether the team key is actually in effect: that it is installed AND
/// that the live adb server is the one that picked it up.
/// </summary>
/// <remarks>
/// The key being on disk is not the same fact as the team identity being in
/// use. adb reads its keys once, when the daemon starts, so a daemon that was
/// already running when the team key landed holds the personal key in memory
/// until it restarts.
/// </remarks>
public sealed class CloudTeamKeyGate
{
	private readonly string _keyDirectory;
	private readonly string _userAdbDirectory;
	private volatile bool _serverStartedWithTeamKey;

	public CloudTeamKeyGate()
		: this(AppPaths.TeamAdbKeyDirectory, CloudTeamKey.UserAdbDirectory)
	{
	}

	/// <summary>Tests target a scratch directory rather than the live one.</summary>
	internal CloudTeamKeyGate(string keyDirectory, string userAdbDirectory)
	{
		_keyDirectory = keyDirectory;
		_userAdbDirectory = userAdbDirectory;
	}

	/// <summary>
	/// Records that the adb server has just started, and whether that start
	/// came right after the team key was installed as the adb identity.
	/// </summary>
	/// <param name="afterKeyInstall">
	/// Whether <c>InstallAsAdbIdentity</c> ran immediately before this start.
	/// </param>
	public void ServerStarted(bool afterKeyInstall)
	{
		// The install is checked again here, so a false flag from a failed install, or a key
		// changed since, is not recorded as in effect.
		_serverStartedWithTeamKey = afterKeyInstall
			&& CloudTeamKey.IsInstalledAsAdbIdentity(_keyDirectory, _userAdbDirectory);
	}

	/// <summary>
	/// Records that the adb server is about to stop, so a leftover key cannot
	/// be mistaken for the key the next server started with.
	/// </summary>
	public void ServerRestarting()
	{
		_serverStartedWithTeamKey = false;
	}

	/// <summary>
	/// Whether the team key is provisioned, installed and unchanged, and was
	/// picked up by the running adb server.
	/// </summary>
	public CloudTeamKeyStatus Check()
	{
		if (!CloudTeamKey.IsActive(_keyDirectory))
		{
			return CloudTeamKeyStatus.NotServed;
		}

		// Installation is checked on each call, so a key rotated or removed after the server
		// started shows as not in effect.
		if (!_serverStartedWithTeamKey || !CloudTeamKey.IsInstalledAsAdbIdentity(_keyDirectory, _userAdbDirectory))
		{
			return CloudTeamKeyStatus.NotInEffect;
		}

		return CloudTeamKeyStatus.InEffect;
	}
}
