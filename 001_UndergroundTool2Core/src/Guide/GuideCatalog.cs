using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Guide;

/// <summary>
/// The embedded user guide: chapters in reading order, loaded once from the manifest. Everything
/// is embedded resources (see csproj) — the guide lives inside the binary, with no extra asset to
/// ship, lose or have deleted.
/// </summary>
public sealed class GuideCatalog
{
    /// <summary>
    /// Reserved chapter id of the release notes, which are appended after the manifest's chapters
    /// and exposed through <see cref="UndergroundTool2.Core.Guide.ReleaseNotes.Of"/>.
    /// </summary>
    public const string ReleaseNotesId = "release-notes";

    private const string ManifestName = "guide/guide.json";
    private const string ReleaseNotesName = "RELEASE_NOTES.md";

    private GuideCatalog(IReadOnlyList<GuideChapter> chapters)
    {
        Chapters = chapters;
        List<GuideChapter> visible = [];
        // The filtered list is built once, because Visible is called on every lookup.
        visible.AddRange(chapters.Where(chapter => !chapter.ServiceOnly));
        _public = visible.AsReadOnly();
        // Load always appends the release notes last, so chapters[^1] is that chapter; the
        // constructor relies on this order.
        ReleaseNotes = Core.Guide.ReleaseNotes.Of(chapters[^1]);
    }

    /// <summary>Every chapter including service-only ones.</summary>
    public IReadOnlyList<GuideChapter> Chapters { get; }

    /// <summary>Service-only chapters dropped — what normal mode displays.</summary>
    private readonly IReadOnlyList<GuideChapter> _public;

    /// <summary>What the app opens the guide to.</summary>
    public GuideChapter GettingStarted => Chapters[0];

    /// <summary>The release notes, built from the last chapter of the catalog.</summary>
    public ReleaseNotes ReleaseNotes { get; }

    /// <summary>The guide shipped inside this binary.</summary>
    public static GuideCatalog LoadEmbedded()
    {
        var assembly = typeof(GuideCatalog).Assembly;
        return Load(name =>
        {
            using var stream = assembly.GetManifestResourceStream(name);
            // A missing resource returns null so that Require can report the name; resource names
            // depend on the embedding set up in the csproj.
            return stream is null ? null : new StreamReader(stream).ReadToEnd();
        });
    }

    internal static GuideCatalog Load(Func<string, string?> read)
    {
        Manifest manifest = JsonSerializer.Deserialize<Manifest>(Require(read, ManifestName), JsonOptions)
            ?? throw new InvalidDataException("guide/guide.json is empty");

        List<GuideChapter> chapters = [];
        foreach (ManifestEntry entry in manifest.Chapters)
        {
            // Chapter files are looked up under "guide/" while the release notes are read from the
            // root name.
            string source = Require(read, "guide/" + entry.File);
            chapters.Add(new GuideChapter(entry.Id, entry.Title, entry.File, entry.Page, entry.ServiceOnly, source));
        }

        // The release notes sit past the end of the reading order.
        string releaseNotes = Require(read, ReleaseNotesName);
        // The release notes always show, even when serviceMode is off.
        chapters.Add(new GuideChapter(ReleaseNotesId, "Release notes", ReleaseNotesName, Page: null, ServiceOnly: false, releaseNotes));
        return new GuideCatalog(chapters);
    }

    /// <summary>Chapters to display: service-only ones are dropped in normal mode.</summary>
    public IReadOnlyList<GuideChapter> Visible(bool serviceMode)
        => serviceMode ? Chapters : _public;

    public GuideChapter? Find(string id, bool serviceMode)
        => Visible(serviceMode).FirstOrDefault(chapter => chapter.Id == id);

    /// <summary>
    /// The guide chapter a help button points at, falling back to Getting Started when there is no
    /// button (<c>null</c>) or its chapter has been hidden by the current mode.
    /// </summary>
    public GuideChapter ForPage(string? page, bool serviceMode)
        => Visible(serviceMode).FirstOrDefault(chapter => page is not null && chapter.Page == page)
            ?? GettingStarted;

    /// <summary>
    /// Whether a markdown link is a web link, which the guide hands to the system browser rather
    /// than presenting in-page. Case-insensitive and scheme-exact: "httpsfoo" is not a match, and
    /// neither is "mailto".
    /// </summary>
    public static bool IsWebLink(string href)
        => Uri.TryCreate(href, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Resolves a link written inside chapter <paramref name="from"/>: a bare file name jumps to
    /// that chapter, a bare <c>#anchor</c> targets the current one. A file not in the guide yields
    /// <c>null</c>; <see cref="IsWebLink"/> is the guide's job.
    /// </summary>
    public GuideLink? Resolve(string href, GuideChapter from, bool serviceMode)
    {
        int hash = href.IndexOf('#', StringComparison.Ordinal);
        string file = hash < 0 ? href : href[..hash];
        // A trailing '#' counts as no anchor; for example "a.md#" gives file "a.md" and anchor
        // null, while "#x" gives file "" and anchor "x".
        string? anchor = hash < 0 || hash == href.Length - 1 ? null : href[(hash + 1)..];

        if (file.Length == 0)
        {
            // A lone "#" or an empty href resolves to null.
            return anchor is null ? null : new GuideLink(from, anchor);
        }

        // Matching is exact and case-sensitive against the manifest's File value; a chapter hidden
        // in the current mode resolves to null.
        GuideChapter? chapter = Visible(serviceMode).FirstOrDefault(chapter => chapter.File == file);
        return chapter is null ? null : new GuideLink(chapter, anchor);
    }

    private static string Require(Func<string, string?> read, string name)
        => (read(name) ?? throw new InvalidDataException($"The user guide has no {name}"))
            .ReplaceLineEndings("\n");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        // A typo in the manifest must fail loading, not silently drop a chapter.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private sealed record Manifest(IReadOnlyList<ManifestEntry> Chapters);

    private sealed record ManifestEntry(
        string Id,
        string Title,
        string File,
        string? Page = null,
        bool ServiceOnly = false);
}

/// <summary>
/// A cross-reference inside the guide: which chapter, and (optionally) which subsection of it.
/// </summary>
public sealed record GuideLink(GuideChapter Chapter, string? Anchor);
