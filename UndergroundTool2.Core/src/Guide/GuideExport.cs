using System.Text;
using System.Text.RegularExpressions;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace UndergroundTool2.Core.Guide;

/// <summary>
/// Saving the guide as markdown: the visitor's version, i.e. as this build reads it —
/// the mode's chapters only — with every internal link pointing into the saved file.
/// </summary>
public static partial class GuideExport
{
    public static string GuideFileName(string version) => $"UndergroundTool2-guide-{version}.md";

    public static string Guide(GuideCatalog catalog, bool serviceMode)
    {
        var chapters = catalog.Visible(serviceMode);

        // A heading anchor used by more than one chapter would collide in one file, so it is
        // renamed wherever it is shared.
        var shared = chapters.SelectMany(chapter => chapter.Anchors.Select(Base).Distinct(StringComparer.Ordinal))
            .GroupBy(anchor => anchor, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

        var text = new StringBuilder();
        foreach (var chapter in chapters)
        {
            // Chapters are separated by a blank line.
            if (text.Length > 0) text.Append('\n');
            text.Append(Joinable(chapter, catalog, serviceMode, shared));
        }
        return text.ToString();
    }

    // A chapter's own text with its links re-pointed into this file.
    private static string Joinable(GuideChapter chapter, GuideCatalog catalog, bool serviceMode, HashSet<string> shared)
    {
        // A shared anchor is prefixed with the owning chapter's id; for chapter "setup",
        // "install-1" becomes "setup-install-1".
        string InFile(GuideChapter owner, string anchor) =>
            shared.Contains(Base(anchor)) ? owner.Id + "-" + anchor : anchor;

        var edits = new List<(int Start, int Length, string With)>();
        foreach (var heading in chapter.Document.Descendants<HeadingBlock>())
        {
            var anchor = GuideMarkdown.AnchorOf(heading);
            if (shared.Contains(Base(anchor)))
                edits.Add((heading.Span.Start, 0, "<a id=\"" + InFile(chapter, anchor) + "\"></a>\n\n"));
        }

        foreach (var link in chapter.Document.Descendants<LinkInline>())
        {
            if (link.IsImage || link.Url is null) continue;
            var target = catalog.Resolve(link.Url, chapter, serviceMode);
            if (target is not null)
            {
                // A link to a chapter with no level-1 heading falls back to "#", the top of the
                // file.
                var anchor = target.Anchor ?? target.Chapter.TopAnchor ?? "";
                edits.Add((link.UrlSpan.Start, link.UrlSpan.Length, "#" + InFile(target.Chapter, anchor)));
            }
        }

        var result = new StringBuilder(chapter.Markdown);
        // Edits are applied from the end backwards so earlier span offsets stay valid after each
        // insertion or replacement.
        foreach (var (start, length, with) in edits.OrderByDescending(edit => edit.Start))
            result.Remove(start, length).Insert(start, with);
        return result.ToString();
    }

    /// <summary>
    /// Strips the "-N" suffix the identifier generator adds to repeated headings, so "usage-2" and
    /// "usage" share the base "usage".
    /// </summary>
    private static string Base(string anchor) => RepeatNumber().Replace(anchor, "");

    [GeneratedRegex("-[0-9]+$")]
    private static partial Regex RepeatNumber();
}
