using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The team's adb identity, made effective for this process.
/// </summary>
public static class TeamAdbKey
{
	private const string KeySearchPattern = "*.adb_key";
	private const string VendorKeysVariable = "ADB_VENDOR_KEYS";

	private const string MdnsAutoConnectVariable = "ADB_MDNS_AUTO_CONNECT";

	private const string MdnsVariable = "ADB_MDNS";

	internal const string MdnsTlsConnectSuffix = "._adb-tls-connect._tcp";

	/// <remarks>
	/// Stops the tool from connecting to devices it was never asked to reach — another team's devices on an open Wi-Fi appear on ADB's own mDNS discovery.
	/// </remarks>
	public static void RefuseDiscoveredDevices(ILogger logger)
	{
		// Both variables are set because auto-connect and discovery are controlled separately.
		// They only affect an adb server started by this process after this call.
		// "0" turns auto-connect off; an empty value would remove the variable and leave adb's default.
		Environment.SetEnvironmentVariable(MdnsAutoConnectVariable, "0");
		Environment.SetEnvironmentVariable(MdnsVariable, "0");
		logger.LogDebug("adb mDNS discovery disabled; only devices this tool connects will appear");
	}

	/// <remarks>
	/// The key directory is prepended to the variable so that any adb server spawned later in this process inherits the team key first.
	/// </remarks>
	public static bool Arm(string keyDirectory, ILogger logger)
	{
		string[] keys;
		try
		{
			// A missing directory counts as no keys rather than an error, and leads to the
			// informational path below.
			keys = Directory.Exists(keyDirectory) ? Directory.GetFiles(keyDirectory, KeySearchPattern) : [];
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			logger.LogWarning(ex, "Could not read the shared adb key directory {Directory}", keyDirectory);
			// A false result means the variable was left untouched.
			return false;
		}

		if (keys.Length == 0)
		{
			logger.LogInformation("No shared adb key in {Directory}; devices will authorize this machine's own key instead", keyDirectory);
			return false;
		}

		var preexisting = Environment.GetEnvironmentVariable(VendorKeysVariable) ?? string.Empty;
		// The directory goes in front of any value already present, joined with the platform path
		// separator, so keys listed earlier are kept and searched after the team key.
		Environment.SetEnvironmentVariable(VendorKeysVariable, preexisting.Length == 0 ? keyDirectory : keyDirectory + Path.PathSeparator + preexisting);
		logger.LogInformation("Armed {Count} shared adb key(s) from {Directory}", keys.Length, keyDirectory);
		return true;
	}
}
