/*
 * Formats a byte count as a short invariant-culture string in KB, MB or GB.
 */
using System.Globalization;

namespace UndergroundTool2.Desktop;

internal static class Formatting
{
	public static string Bytes(long bytes)
	{
		var invariant = CultureInfo.InvariantCulture;
		// Units are 1024-based and KB has no decimal, so 3072 gives "3 KB" and 1572864 gives "1.5
		// MB".
		return bytes switch
		{
			>= 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", invariant) + " GB",
			>= 1024L * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", invariant) + " MB",
			_ => (bytes / 1024.0).ToString("0", invariant) + " KB"
		};
	}
}
