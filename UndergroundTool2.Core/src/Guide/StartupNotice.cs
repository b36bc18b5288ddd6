namespace UndergroundTool2.Core.Guide;

/// <summary>
/// What to show on startup and what it says, decided without any UI.
/// </summary>
/// <remarks>
/// This takes a settings flag and version strings rather than reading the settings
/// store itself, which leaves the storage and the reading with their owners and
/// keeps this testable without a settings file.
/// </remarks>
public sealed record StartupNotice
{
    /// <summary>Nothing to show.</summary>
    public static readonly StartupNotice None = new(StartupNoticeKind.None, null);

    /// <summary>The welcome callout.</summary>
    public static readonly StartupNotice GettingStarted = new(StartupNoticeKind.GettingStarted, null);

    private StartupNotice(StartupNoticeKind kind, ReleaseNotesSection? section)
    {
        Kind = kind;
        Section = section;
    }

    /// <summary>Which callout, if any.</summary>
    public StartupNoticeKind Kind { get; }

    /// <summary>The release notes shown, when <see cref="Kind"/> is WhatsNew.</summary>
    public ReleaseNotesSection? Section { get; }

    /// <summary>The what's-new callout for one version.</summary>
    public static StartupNotice WhatsNew(ReleaseNotesSection section) => new(StartupNoticeKind.WhatsNew, section);

    /// <summary>
    /// Decides what the window shows on startup.
    /// </summary>
    /// <param name="settingsExisted">Whether the settings file was there before this run.</param>
    /// <param name="lastSeenVersion">
    /// The version shown on a previous run, or null on a first run, as raw text.
    /// </param>
    /// <param name="currentVersion">The version the guide is rendered for.</param>
    /// <param name="notes">
    /// The release notes. Read lazily, because on an ordinary run the version has not
    /// moved and this is not needed at all.
    /// </param>
    public static StartupNotice Decide(
        bool settingsExisted,
        string? lastSeenVersion,
        string currentVersion,
        Func<ReleaseNotes> notes)
    {
        // A missing settings file means a first run, so the welcome wins even if the version
        // changed.
        if (!settingsExisted)
        {
            return GettingStarted;
        }
        if (!ReleaseNotes.TryParseVersion(currentVersion, out var current))
        {
            return None;
        }
        // An unreadable last-seen value is treated like a first run, not as an error, so a corrupt
        // setting still yields a sensible notice.
        Version? seen = lastSeenVersion != null && ReleaseNotes.TryParseVersion(lastSeenVersion, out var parsed)
            ? parsed
            : null;
        // A downgrade shows nothing, so running an older build never offers notes for a version
        // the user has moved past.
        if (seen != null && seen >= current)
        {
            //Already seen, or an older build than the last one run.
            return None;
        }
        //No version seen yet, or an upgrade: the newest section the guide has
        //after the last seen version and up to this one.
        var section = (seen == null ? notes().Sections.Where(section => section.Version == current) : notes().NewerThan(seen).Where(section => section.Version <= current)).MaxBy(section => section.Version);
        // No matching section, for instance the guide not yet listing this version, gives no
        // callout rather than an empty one.
        return section == null ? None : WhatsNew(section);
    }
}
