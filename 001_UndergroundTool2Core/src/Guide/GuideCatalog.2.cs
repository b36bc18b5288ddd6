using System.Text;
using Markdig.Syntax;

namespace UndergroundTool2.Core.Guide;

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
