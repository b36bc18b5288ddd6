/*
 * Checks guide search, the single-file guide export and the startup notice against one in-memory
 * catalog. Catalog feeds GuideCatalog.Load a switch from resource name to text: three chapters,
 * one of them service-only, plus release notes, and null for any other name. The notes text is a
 * parameter, so it can be replaced for a test that needs other versions.
 */
using UndergroundTool2.Core.Guide;

namespace UndergroundTool2.Tests.Core;

public class GuideSearchExportNoticeTests
{
    /// <summary>
    /// The Usage section of logs.md puts 60 filler words on each side of "log save tag", so the
    /// snippet around the match has to be cut at both ends.
    /// </summary>
    private static GuideCatalog Catalog(string notes = "# Release notes\n\n## 1.2.0\n\n## 1.1.0\n\n## 1.0.0\n") => GuideCatalog.Load(name => name switch
    {
        "guide/guide.json" => """{"chapters":[{"id":"start","title":"Start","file":"start.md"},{"id":"logs","title":"Logs","file":"logs.md"},{"id":"svc","title":"Service","file":"svc.md","serviceOnly":true}]}""",
        "guide/start.md" => "# Start\n\nOpen the [filters](logs.md#filters), the [logs](logs.md) or [service](svc.md).\n\n## Usage\n\nSave a log here.\n",
        "guide/logs.md" => "# Logs\n\n## Filters\n\nPick a tag.\n\n## Save a log\n\nChoose a folder.\n\n## Usage\n\n"
            + string.Join(' ', Enumerable.Repeat("word", 60)) + " log save tag " + string.Join(' ', Enumerable.Repeat("more", 60)) + "\n",
        "guide/svc.md" => "# Service\n\nSave the log of a service.\n",
        "RELEASE_NOTES.md" => notes,
        _ => null,
    });

    [Fact]
    public void Search_NeedsEveryTermRanksHeadingsFirstAndKeepsToTheMode()
    {
        var catalog = Catalog();

        // The query is in upper case and in the reverse order of the text, so terms match
        // regardless of case and order. The hit whose heading matches, Logs › Save a log, ranks
        // ahead of the two Usage sections that match only in body text.
        var hits = GuideSearch.Search(catalog, serviceMode: false, "LOG save");
        Assert.Equal(["Logs › Save a log", "Start › Usage", "Logs › Usage"], hits.Select(h => h.Title));
        Assert.Equal("save-a-log", hits[0].Anchor);
        // The service-only chapter's hit appears only in service mode.
        Assert.Contains("Service", GuideSearch.Search(catalog, serviceMode: true, "log save").Select(h => h.Title));
        Assert.Empty(GuideSearch.Search(catalog, false, "save nowhere"));
        Assert.Empty(GuideSearch.Search(catalog, false, "  "));
        // A version string finds nothing, so the release-note headings are not searched.
        Assert.Empty(GuideSearch.Search(catalog, false, "1.2.0"));

        // The 60 words on each side exceed the snippet budget, so both ends are trimmed and marked
        // with an ellipsis, and the whole snippet stays within 142 characters.
        var snippet = hits[2].Snippet;
        Assert.StartsWith("…", snippet);
        Assert.EndsWith("…", snippet);
        Assert.Contains("log save tag", snippet);
        Assert.True(snippet.Length <= 142);
    }

    [Fact]
    public void Export_JoinsTheModesChaptersWithLinksIntoTheFile()
    {
        // Links between exported chapters become in-page anchors, while the link to the hidden
        // service chapter stays a file link. The two Usage headings get anchors prefixed with
        // their chapter id, which keeps them unique in the joined file.
        var guide = GuideExport.Guide(Catalog(), serviceMode: false);

        Assert.StartsWith("# Start", guide);
        Assert.Contains("[filters](#filters)", guide);
        Assert.Contains("[logs](#logs)", guide);
        Assert.Contains("[service](svc.md)", guide);
        Assert.DoesNotContain("# Service", guide);
        Assert.Contains("<a id=\"start-usage\"></a>\n\n## Usage", guide);
        Assert.Contains("<a id=\"logs-usage\"></a>\n\n## Usage", guide);
        Assert.Contains("# Service", GuideExport.Guide(Catalog(), serviceMode: true));
        Assert.Equal("UndergroundTool2-guide-1.2.0.md", GuideExport.GuideFileName("1.2.0"));
    }

    /// <summary>
    /// With notes 1.2.0, 1.1.0 and 1.0.0, a first run gets GettingStarted. Otherwise WhatsNew shows
    /// the newest section at or below the current version, so current 1.1.5 shows 1.1.0. Nothing is
    /// shown when that section is not newer than lastSeen (1.2.0 → 1.3.0 still finds 1.2.0) or when
    /// either version fails to parse.
    /// </summary>
    [Theory]
    [InlineData(false, "1.0.0", "1.2.0", StartupNoticeKind.GettingStarted, null)]
    [InlineData(true, "1.2.0", "1.2.0", StartupNoticeKind.None, null)]
    [InlineData(true, "1.3.0", "1.2.0", StartupNoticeKind.None, null)]
    [InlineData(true, "1.0.0", "1.2.0", StartupNoticeKind.WhatsNew, "1.2.0")]
    [InlineData(true, "1.0.0", "1.1.5", StartupNoticeKind.WhatsNew, "1.1.0")]
    [InlineData(true, null, "1.1.0", StartupNoticeKind.WhatsNew, "1.1.0")]
    [InlineData(true, "garbage", "1.1.5", StartupNoticeKind.None, null)]
    [InlineData(true, "1.0.0", "dev", StartupNoticeKind.None, null)]
    [InlineData(true, "1.2.0", "1.3.0", StartupNoticeKind.None, null)]
    public void Decide_WelcomesFirstRunsAndShowsTheNewestSectionUpToThisVersion(
        bool settingsExisted, string? lastSeen, string current, StartupNoticeKind kind, string? section)
    {
        var notice = StartupNotice.Decide(settingsExisted, lastSeen, current, () => Catalog().ReleaseNotes);

        Assert.Equal(kind, notice.Kind);
        Assert.Equal(section, notice.Section?.Heading);
    }

    [Fact]
    public void Decide_ReadsNoNotesOnAnOrdinaryStart()
    {
        // The notes delegate throws, so this passes only if the notes are never read when the last
        // seen version equals the current one.
        Assert.Equal(StartupNotice.None, StartupNotice.Decide(true, "1.2.0", "1.2.0", () => throw new InvalidOperationException()));
    }
}
