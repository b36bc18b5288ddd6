namespace UndergroundTool2.Core.Adb;

/// <summary>
/// Explains the install failures a person can actually act on. adb reports them as one string of
/// <c>Failure [INSTALL_FAILED_…]</c>, which says nothing about what to do.
///
/// Each explanation keeps the original text under it, so the code is still there when the
/// explanation turns out to be wrong.
/// </summary>
public static class InstallFailureText
{
    /// <summary>
    /// Order matters: the first code found in the message wins.
    /// </summary>
    private static readonly (string Code, string Explanation)[] Known =
    [
        ("INSTALL_FAILED_NO_MATCHING_ABIS",
            "The app has no native code for this device's processor."),
        ("INSTALL_FAILED_OLDER_SDK",
            "The app needs a newer Android version than the device has."),
        ("INSTALL_FAILED_UPDATE_INCOMPATIBLE",
            "An installed copy of the app is signed with another key. Uninstall it first."),
        ("INSTALL_FAILED_MISSING_SPLIT",
            "A part of the app is missing. Install all its parts together as an .apks."),
        ("INSTALL_FAILED_INVALID_APK",
            "The file is not a valid APK."),
    ];

    /// <summary>
    /// A message that matches no known code comes back unchanged.
    /// </summary>
    public static string Explain(string adbMessage)
    {
        foreach (var (code, explanation) in Known)
            if (adbMessage.Contains(code, StringComparison.Ordinal))
                return explanation + "\n" + adbMessage;
        return adbMessage;
    }
}
