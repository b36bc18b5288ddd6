namespace UndergroundTool2.Core.Adb;

/// <summary>
/// Reading the answer to <c>adb -s serial connect …</c>.
/// </summary>
public static class AdbConnectResult
{
	/// <remarks>Scans text that a future build of <c>adb</c> could reword.</remarks>
	public static AdbConnectOutcome Classify(string result)
	{
		if (Says(result, "already connected"))
		{
			// Checked before "connected to", which it contains. Matching in the other order reports every device that is already held as a connection that just succeeded.
			return AdbConnectOutcome.AlreadyConnected;
		}
		if (Says(result, "connected to"))
		{
			return AdbConnectOutcome.Connected;
		}
		// These phrases are checked before "failed to connect", so a line containing both is
		// reported as Refused.
		if (Says(result, "no such device") || Says(result, "cannot connect"))
		{
			return AdbConnectOutcome.Refused;
		}
		if (Says(result, "failed to authenticate"))
		{
			// Authentication is the one failure that retrying the address cannot change.
			return AdbConnectOutcome.Unauthorized;
		}
		if (Says(result, "failed to connect"))
		{
			return AdbConnectOutcome.Unanswered;
		}
		// Any text that matches none of the phrases, including an empty reply, falls through to
		// Failed.
		return AdbConnectOutcome.Failed;
	}

	/// <summary>
	/// Only a new connection or an existing one counts as attached. Every other outcome, Failed
	/// included, does not.
	/// </summary>
	public static bool Attached(this AdbConnectOutcome outcome) =>
		outcome is AdbConnectOutcome.Connected or AdbConnectOutcome.AlreadyConnected;

	/// <summary>Ordinal on purpose: <c>adb</c> reports these lines in English regardless of locale, and a culture-aware comparison of text this method has no control over would turn one that works now into a clue hidden in one machine's settings.</summary>
	private static bool Says(string result, string phrase) =>
		result.Contains(phrase, StringComparison.OrdinalIgnoreCase);
}
