using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using Markdig.Syntax;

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
        chapters.Add(new GuideChapter(ReleaseNotesId, "Release notes", ReleaseNotesName, page: null, serviceOnly: false, releaseNotes));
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

/// <summary>A heading inside a chapter, with the id that in-chapter links jump to.</summary>
public sealed record GuideHeading(int Level, string Text, string Anchor);

/// <summary>A chapter's content cut at its headings: the text each heading's body holds.</summary>
internal sealed record GuideSection(int Level, string Heading, string Anchor, string Body);

/// <summary>
/// One guide chapter. Holds its markdown and the parsed document: <see cref="Headings"/>
/// (level 2 and 3), <see cref="Anchors"/> (every heading anchor, for link checks) and the
/// section split behind both search and export rewriting.
/// </summary>
public sealed class GuideChapter
{
    public GuideChapter(string id, string title, string file, string? page,
        bool serviceOnly, string markdown)
    {
        Id = id;
        Title = title;
        File = file;
        Page = page;
        ServiceOnly = serviceOnly;
        Markdown = markdown;
        Document = GuideMarkdown.Parse(markdown);

        var headings = new List<GuideHeading>();
        var anchors = new HashSet<string>(StringComparer.Ordinal);
        // Headings are found in document order, so the first level-1 heading becomes TopAnchor;
        // later level-1 headings still count as anchors.
        foreach (var heading in Document.Descendants<HeadingBlock>())
        {
            var anchor = GuideMarkdown.AnchorOf(heading);
            anchors.Add(anchor);
            // Level 4 headings add an anchor for link checks but are not listed in Headings.
            if (heading.Level == 1)
                TopAnchor ??= anchor;
            else if (heading.Level is 2 or 3)
                headings.Add(new GuideHeading(heading.Level, GuideMarkdown.InlineText(heading.Inline!), anchor));
        }
        Headings = headings;
        Anchors = anchors;
        Sections = Split(Document);
    }

    public string Id { get; }
    public string Title { get; }
    public string File { get; }

    /// <summary>The page the chapter belongs to, or null.</summary>
    public string? Page { get; }

    public bool ServiceOnly { get; }
    public string Markdown { get; }
    public MarkdownDocument Document { get; }
    public IReadOnlyList<GuideHeading> Headings { get; }
    internal IReadOnlyList<GuideSection> Sections { get; }

    /// <summary>Every heading anchor in this chapter, level 1 to 4.</summary>
    internal IReadOnlySet<string> Anchors { get; }

    /// <summary>The level-1 anchor: where a link to the chapter itself lands, or null meaning top.</summary>
    internal string? TopAnchor { get; }

    public bool HasAnchor(string anchor) => Anchors.Contains(anchor);

    /// <summary>Cuts the document at its headings; code-block lines are body text, not headings.</summary>
    private static IReadOnlyList<GuideSection> Split(MarkdownDocument document)
    {
        var sections = new List<GuideSection>();
        HeadingBlock? heading = null;
        var body = new StringBuilder();

        // Text before the first heading becomes a level-1 section with an empty heading and
        // anchor; a heading with no body still makes a section.
        void Close()
        {
            if (heading is not null || body.Length > 0)
                sections.Add(new GuideSection(
                    heading?.Level ?? 1,
                    heading is null ? "" : GuideMarkdown.InlineText(heading.Inline!),
                    heading is null ? "" : GuideMarkdown.AnchorOf(heading),
                    // Collapse runs of whitespace: bodies are for matching and snippets.
                    string.Join(' ', body.ToString().Split((char[]?)null,
                        StringSplitOptions.RemoveEmptyEntries))));
            body.Clear();
        }

        // Descendants also walks blocks nested in lists, quotes and tables, so their text lands in
        // the current section in document order.
        foreach (var block in document.Descendants<Block>())
            switch (block)
            {
                case HeadingBlock h:
                    Close();
                    heading = h;
                    break;
                // Code blocks take their raw lines because they have no inline content; this case
                // must come before the LeafBlock one.
                case CodeBlock code:
                    body.Append(' ').Append(code.Lines.ToString());
                    break;
                // Leaf blocks with no inline content, such as thematic breaks, add nothing.
                case LeafBlock { Inline: { } inline }:
                    body.Append(' ').Append(GuideMarkdown.InlineText(inline));
                    break;
            }
        // Flushes the last section, which no following heading would close.
        Close();
        return sections;
    }
}
