using System;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Compares the agent version a handset is running with the version that was
/// published. Both come straight off the wire as strings (<c>0.12.0</c>,
/// <c>v0.12.0</c>, maybe with a prerelease suffix), so this normalises them
/// before comparing rather than letting <see cref="Version"/> throw.
///
/// Comparing on the numeric triple only; <see cref="IsBehindPublished"/>
/// never counts a prerelease agent as behind (see <see cref="IsPrerelease"/>).
/// </summary>
public static class AgentVersion
{
    /// <summary>
    /// Both sides must parse for a verdict; an unparseable or missing version on either side is
    /// never reported as behind, so garbage off the wire cannot raise an update nudge.
    /// </summary>
    public static bool IsBehind(string? installed, string? published)
    {
        if (Parse(installed) is { } installedVersion && Parse(published) is { } publishedVersion)
            return installedVersion < publishedVersion;
        return false;
    }

    /// <summary>
    /// A version carrying a prerelease suffix. The app only publishes clean
    /// releases, so one of these on the installed side means a locally built
    /// agent rather than one that is out of date.
    /// </summary>
    public static bool IsPrerelease(string? version) =>
        version is not null && version.Contains('-', StringComparison.Ordinal);

    /// <summary>
    /// What the Devices screen surfaces: a clean release is behind, a prerelease is not.
    /// </summary>
    public static bool IsBehindPublished(string? installed, string? published) =>
        !IsPrerelease(installed) && IsBehind(installed, published);

    /// <summary>
    /// Returns a Major.Minor.Build triple or null. Example: " v0.12.3-rc1+abc " trims, drops the v,
    /// cuts at '-', and yields 0.12.3; "1.4" yields 1.4.0.
    /// </summary>
    private static Version? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var span = value.AsSpan().Trim();
        if (span.Length > 0 && (span[0] == 'v' || span[0] == 'V')) span = span[1..];
        // Prerelease and build metadata are cut off, so "0.12.0-dev" compares equal to "0.12.0".
        var cut = span.IndexOfAny(['-', '+']);
        if (cut >= 0) span = span[..cut];

        // Build is -1 when absent, so it is clamped to 0; otherwise "1.4" would sort below
        // "1.4.0". Any revision part is dropped so only the triple counts.
        return Version.TryParse(span, out var parsed) ? new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)) : null;
    }
}
