/*
 * Covers GuideCatalog link resolution, page-to-chapter lookup, manifest validation and
 * release-note parsing, all from a loader that maps resource names to text. This catalog gives two
 * chapters page names and mixes heading levels and formats in the release notes, showing which
 * headings count as versions.
 */
using UndergroundTool2.Core.Guide;

namespace UndergroundTool2.Tests.Core;

public class GuideTests
{
    private static GuideCatalog Catalog() => GuideCatalog.Load(name => name switch
    {
        "guide/guide.json" => """{"chapters":[{"id":"start","title":"Start","file":"start.md"},{"id":"logs","title":"Logs","file":"logs.md","page":"LogsPage"},{"id":"svc","title":"Service","file":"svc.md","page":"FastbootPage","serviceOnly":true}]}""",
        "guide/start.md" => "# Start\n\nSee [logs](logs.md#filters).\n",
        "guide/logs.md" => "# Logs\n\n## Filters\n\nText.\n",
        "guide/svc.md" => "# Service\n",
        "RELEASE_NOTES.md" => "# Release notes\n\n## v1.2.0 — later\n\n### 1.1.9 fixes\n\n## 1.1.0\n\n## Older\n",
        _ => null,
    });

    [Fact]
    public void Resolve_FilesAnchorsAndHiddenChapters()
    {
        var catalog = Catalog();
        var start = catalog.GettingStarted;

        // Resolve takes the link text and the chapter it appears in. A bare #x stays in that
        // chapter, an empty anchor after a file gives a null Anchor, and a lone # gives no link at
        // all. File names match case-sensitively, and a service-only chapter resolves only in
        // service mode.
        var link = catalog.Resolve("logs.md#filters", start, serviceMode: false)!;
        Assert.Equal("logs", link.Chapter.Id);
        Assert.Equal("filters", link.Anchor);
        Assert.Null(catalog.Resolve("logs.md#", start, false)!.Anchor);
        Assert.Same(start, catalog.Resolve("#x", start, false)!.Chapter);
        Assert.Null(catalog.Resolve("#", start, false));
        Assert.Null(catalog.Resolve("Logs.md", start, false));
        Assert.Null(catalog.Resolve("svc.md", start, false));
        Assert.NotNull(catalog.Resolve("svc.md", start, true));
    }

    [Fact]
    public void ForPage_FallsBackToGettingStarted()
    {
        var catalog = Catalog();
        // A page whose chapter is hidden in the current mode, or a null page, falls back to the
        // start chapter. The release notes are appended as the last chapter.
        Assert.Equal("logs", catalog.ForPage("LogsPage", false).Id);
        Assert.Equal("start", catalog.ForPage("FastbootPage", false).Id);
        Assert.Equal("svc", catalog.ForPage("FastbootPage", true).Id);
        Assert.Equal("start", catalog.ForPage(null, true).Id);
        Assert.Equal(GuideCatalog.ReleaseNotesId, catalog.Chapters[^1].Id);
    }

    [Fact]
    public void Load_RefusesUnknownManifestKeysAndMissingFiles()
    {
        // A $schema key is refused like any other unknown manifest key. A listed chapter whose
        // file the loader returns as null raises InvalidDataException.
        Assert.ThrowsAny<Exception>(() => GuideCatalog.Load(name => name == "guide/guide.json"
            ? """{"$schema":"x","chapters":[]}""" : "# x\n"));
        Assert.Throws<InvalidDataException>(() => GuideCatalog.Load(name => name == "guide/guide.json"
            ? """{"chapters":[{"id":"a","title":"A","file":"a.md"}]}""" : null));
    }

    [Fact]
    public void ReleaseNotes_OnlyLevelTwoVersionHeadings()
    {
        // Only level-two headings with a three-part version count, and a leading v is accepted;
        // the ### 1.1.9 and ## Older headings are skipped. NewerThan is strict, so 1.1.0 itself is
        // left out.
        var notes = Catalog().ReleaseNotes;
        Assert.Equal([new Version(1, 2, 0), new Version(1, 1, 0)], notes.Sections.Select(s => s.Version));
        Assert.Equal([new Version(1, 2, 0)], notes.NewerThan(new Version(1, 1, 0)).Select(s => s.Version));
        // A two-part version is refused, and so is a version with a very long third part.
        Assert.False(ReleaseNotes.TryParseVersion("1.2", out _));
        Assert.False(ReleaseNotes.TryParseVersion("1.2.1234567890", out _));
    }
}
