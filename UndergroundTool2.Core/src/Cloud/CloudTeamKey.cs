using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Provisions the team private key that makes every machine hold the same adb
/// identity, so a device's "Allow USB access" can be granted once instead of
/// being re-prompted on every machine.
/// </summary>
public static class CloudTeamKey
{
	/// <summary>
	/// The private key's file name inside the adb directory. One fixed name, so
	/// there is exactly one identity on offer and no way to pick a stale one.
	/// </summary>
	internal const string PrivateKeyFileName = ".adb_key";

	/// <summary>
	/// Where the user's own adb private key was moved while the team key is in
	/// force. Installing the team key replaces <c>~/.android/adbkey</c>; this
	/// keeps the personal key from being lost for good.
	/// </summary>
	private const string PersonalKeyBackup = ".personal_adbkey_backup";

	/// <summary>
	/// Whether a team key has been provisioned on this machine.
	/// </summary>
	public static bool IsActive(string keyDirectory)
	{
		return File.Exists(Path.Combine(keyDirectory, PrivateKeyFileName));
	}

	/// <summary>
	/// Whether the team key is installed AS the machine's adb identity: in
	/// effect, not merely present somewhere on disk.
	/// </summary>
	/// <remarks>
	/// Compared by content rather than by file name.
	/// </remarks>
	internal static bool IsInstalledAsAdbIdentity(string keyDirectory, string userAdbDirectory)
	{
		string teamKey = Path.Combine(keyDirectory, PrivateKeyFileName);
		string installed = Path.Combine(userAdbDirectory, "adbkey");
		if (!File.Exists(teamKey) || !File.Exists(installed))
		{
			return false;
		}

		try
		{
			return File.ReadAllBytes(teamKey).AsSpan().SequenceEqual(File.ReadAllBytes(installed));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>
	/// Installs the team key as the machine's adb identity, backing up the
	/// personal key before overwriting it.
	/// </summary>
	/// <returns>True when the team key was installed.</returns>
	public static bool InstallAsAdbIdentity(string keyDirectory, ILogger logger)
	{
		string teamKey = Path.Combine(keyDirectory, PrivateKeyFileName);
		if (!File.Exists(teamKey))
		{
			return false;
		}

		try
		{
			string userDirectory = UserAdbDirectory;
			Directory.CreateDirectory(userDirectory);
			string installed = Path.Combine(userDirectory, "adbkey");

			// Backed up before the copy below overwrites adbkey; a failure here stops the install
			// before the personal key is touched.
			BackupPersonalKey(keyDirectory, installed, logger);

			File.Copy(teamKey, installed, overwrite: true);
			SetOwnerOnly(installed);

			// A stale .pub from the personal key must not sit beside the team key.
			// File.Delete does nothing when the .pub is absent, so this is harmless on a first
			// install.
			File.Delete(installed + ".pub");

			logger.LogInformation("Team key installed as adb identity");
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Not fatal: the app's own copy is still there.
			logger.LogWarning(ex, "Could not install the team key as adb identity");
			return false;
		}
	}

	/// <summary>
	/// Puts the user's own adb private key back once the team key has been
	/// removed everywhere.
	/// </summary>
	public static void RestorePersonalKey(string keyDirectory, ILogger logger)
	{
		RestorePersonalKey(keyDirectory, UserAdbDirectory, logger);
	}

	internal static void RestorePersonalKey(string keyDirectory, string userAdbDirectory, ILogger logger)
	{
		string backup = Path.Combine(keyDirectory, PersonalKeyBackup);
		if (!File.Exists(backup))
		{
			return;
		}

		string installed = Path.Combine(userAdbDirectory, "adbkey");

		// A key there that is not the team key was put there by somebody else
		// since, and restoring over it would destroy it.
		if (File.Exists(installed) && !IsInstalledAsAdbIdentity(keyDirectory, userAdbDirectory))
		{
			logger.LogWarning("~/.android/adbkey is not the team key, so the personal key was not restored over it; the backup is kept");
			return;
		}

		try
		{
			File.Copy(backup, installed, overwrite: true);
			// The backup is deleted only after the copy succeeded, so a failed copy leaves the
			// personal key still backed up.
			File.Delete(backup);

			File.Delete(installed + ".pub");

			logger.LogInformation("Personal adb key restored from backup");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			logger.LogWarning(ex, "Could not restore the personal adb key");
		}
	}

	/// <summary>
	/// Applies a key fetched from the gateway and reports whether it changed
	/// what the adb server must use.
	/// </summary>
	/// <param name="fetchedKey">The key bytes, or <see langword="null"/> when the gateway holds none.</param>
	/// <param name="keyDirectory">The app-owned adb key directory.</param>
	/// <param name="logger">Receives the outcome.</param>
	public static TeamKeyResult Apply(byte[]? fetchedKey, string keyDirectory, ILogger logger)
	{
		if (fetchedKey is null || fetchedKey.Length == 0)
		{
			logger.LogDebug("No team key from the gateway; using per-machine key");
			return TeamKeyResult.NotAvailable;
		}

		string teamKey = Path.Combine(keyDirectory, PrivateKeyFileName);
		bool existed = File.Exists(teamKey);
		// Equal bytes skip the write, so the file is not rewritten and no adb restart is asked
		// for.
		if (existed && File.ReadAllBytes(teamKey).AsSpan().SequenceEqual(fetchedKey))
		{
			logger.LogDebug("Team key unchanged");
			return TeamKeyResult.Unchanged;
		}

		Directory.CreateDirectory(keyDirectory);
		// WriteAllBytes replaces the whole file, so a shorter rotated key leaves no old bytes
		// behind.
		File.WriteAllBytes(teamKey, fetchedKey);
		SetOwnerOnly(teamKey);

		if (existed)
		{
			logger.LogInformation("Team key rotated; adb server restart required");
			return TeamKeyResult.Rotated;
		}

		logger.LogInformation("Team key provisioned for the first time");
		return TeamKeyResult.Provisioned;
	}

	/// <summary>
	/// Restores the user's own key, then deletes the team key: the order that
	/// keeps the personal key rather than destroying both.
	/// </summary>
	public static void Delete(string keyDirectory, ILogger logger)
	{
		Delete(keyDirectory, UserAdbDirectory, logger);
	}

	internal static void Delete(string keyDirectory, string userAdbDirectory, ILogger logger)
	{
		// The restore runs while the team key file still exists, because the comparison that
		// guards it reads that file.
		if (File.Exists(Path.Combine(keyDirectory, PersonalKeyBackup)))
		{
			RestorePersonalKey(keyDirectory, userAdbDirectory, logger);
		}
		else
		{
			// Without a backup, the team key may still be installed as the
			// user's own ~/.android/adbkey.
			DeleteInstalledKey(keyDirectory, userAdbDirectory, logger);
		}

		try
		{
			// Deleted last, after the installed copy was compared against it.
			File.Delete(Path.Combine(keyDirectory, PrivateKeyFileName));
			logger.LogInformation("Team key deleted after access revocation");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			logger.LogWarning(ex, "Could not delete the team key");
		}
	}

	private static void DeleteInstalledKey(string keyDirectory, string userAdbDirectory, ILogger logger)
	{
		string installed = Path.Combine(userAdbDirectory, "adbkey");
		// Content match is required, so an adbkey differing from the team key is never deleted.
		if (!IsInstalledAsAdbIdentity(keyDirectory, userAdbDirectory))
		{
			if (File.Exists(installed))
			{
				// A key there that is not the team key is somebody else's, so it
				// stays.
				logger.LogInformation("~/.android/adbkey is not the team key, so it was left in place");
			}

			return;
		}

		try
		{
			File.Delete(installed);
			File.Delete(installed + ".pub");
			logger.LogInformation("Removed team key from ~/.android after revocation");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			logger.LogWarning(ex, "Could not remove the installed team key");
		}
	}

	private static void BackupPersonalKey(string keyDirectory, string userAdbKey, ILogger logger)
	{
		string backup = Path.Combine(keyDirectory, PersonalKeyBackup);
		if (File.Exists(backup))
		{
			// An earlier install already holds the personal key. Overwriting the
			// backup with the team key would destroy it, so keep the first one.
			return;
		}

		if (!File.Exists(userAdbKey))
		{
			return;
		}

		// Reading the team key file fails if it is missing; the caller has already checked it
		// exists.
		byte[] current = File.ReadAllBytes(userAdbKey);
		byte[] team = File.ReadAllBytes(Path.Combine(keyDirectory, PrivateKeyFileName));
		// An adbkey already equal to the team key is not personal and is not backed up, so the
		// backup only ever holds a key other than the team key.
		if (current.AsSpan().SequenceEqual(team))
		{
			return;
		}

		Directory.CreateDirectory(keyDirectory);
		File.Copy(userAdbKey, backup);
		logger.LogInformation("Personal adb key backed up before team key install");
	}

	private static void SetOwnerOnly(string path)
	{
		// Windows has no Unix file mode, so the key keeps its inherited permissions there.
		if (!OperatingSystem.IsWindows())
		{
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		}
	}

	/// <summary>
	/// The adb directory in the user's home directory, where <c>adb</c> keeps
	/// its identity.
	/// </summary>
	/// <remarks>
	/// Settable so the unit tests can point it at a scratch directory.
	/// </remarks>
	internal static string UserAdbDirectory
	{
		get;
		set;
	} = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android");
}
