using System.Globalization;
using System.Linq;
using UndergroundTool2.Core.Apk;

namespace UndergroundTool2.Core.Adb;

/// <summary>
/// What the app manager says about an action before asking for it and after
/// confirming it -- kept here because they are choices about what to claim,
/// not controls: "permission granted" is not a fact about a permission that
/// was refused, and "part" is not an honest name for an APK that installs a
/// whole app.
/// </summary>
public static class AppActionText
{
	/// <summary>
	/// What is spoken when asked to uninstall a system app: it cannot be, and
	/// is disabled instead.
	/// </summary>
	public const string SystemAppNotUninstallable = "System apps cannot be uninstalled. Disable it instead.";

	/// <summary>
	/// One name is quoted, and any other count is given as a number, so an empty list reads "0
	/// apps".
	/// </summary>
	public static string ConfirmClearData(IReadOnlyList<string> packageNames)
		=> packageNames.Count == 1
			? $"All data of '{packageNames[0]}' is deleted, its accounts and settings included."
			: $"All data of {packageNames.Count} apps is deleted, their accounts and settings included.";

	public static string ConfirmDisable(IReadOnlyList<string> packageNames)
		=> packageNames.Count == 1
			? $"'{packageNames[0]}' stops and cannot run until it is enabled again."
			: $"{packageNames.Count} apps stop and cannot run until they are enabled again.";

	public static string PermissionGranted(string permission)
		=> $"{permission} granted.";

	public static string PermissionRevoked(string permission)
		=> $"{permission} revoked. The app was stopped.";

	/// <summary>
	/// What is spoken once a download has been read -- package and version,
	/// and how many parts it is.
	/// </summary>
	public static string Bundle(ApkManifest manifest, int partCount)
		=> $"{manifest.Package} {manifest.VersionName ?? manifest.VersionCode.ToString(CultureInfo.InvariantCulture)} ({partCount} parts)";

	/// <summary>
	/// What is saved reaches the handset, where a normal installer cannot take
	/// it further while it is split -- an app's parts need UndergroundTool or a
	/// split APK installer. Said so rather than left for the file to explain.
	/// </summary>
	public static string Downloaded(IReadOnlyList<AppDownload> downloads)
	{
		// A single download is named by its file, without its directory.
		string report = downloads.Count == 1
			? Path.GetFileName(downloads[0].FilePath) + " saved."
			: $"{downloads.Count} apps saved.";

		// A lone split download gets its own part count and what installs it.
		if (downloads.Count == 1 && downloads[0].PartCount > 1)
			return report + $" It has {downloads[0].PartCount} parts and needs UndergroundTool 2 or a split APK installer.";

		// With several downloads, one sentence covers all of them if any is split, and none is
		// named.
		return downloads.Any(d => d.PartCount > 1)
			? report + " Split apps need UndergroundTool 2 or a split APK installer."
			: report;
	}

	/// <summary>
	/// What is spoken once an action has been confirmed -- the count when more
	/// than one app answered. <paramref name="pastTense"/> is the verb already
	/// inflected (cleared, disabled, enabled, stopped).
	/// </summary>
	public static string Done(IReadOnlyList<string> packageNames, string pastTense)
		=> packageNames.Count == 1
			? $"{packageNames[0]} {pastTense}."
			: $"{packageNames.Count} apps {pastTense}.";
}
