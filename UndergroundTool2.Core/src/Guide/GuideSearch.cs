namespace UndergroundTool2.Core.Guide;

/// <summary>One search hit: the section that matched, where it is and what it says.</summary>
public sealed record GuideSearchResult(GuideChapter Chapter, string Anchor, string Title, string Snippet);

/// <summary>
/// The in-guide search box, over the chapters this mode reads. Plain text only, all terms
/// required, heading matches rank above body matches; matching is ordinal and
/// case-insensitive. The release notes chapter is not searched.
/// </summary>
public static class GuideSearch
{
    private const int SnippetLead = 40, SnippetLength = 140;
    private const StringComparison Comparison = StringComparison.OrdinalIgnoreCase;

    public static IReadOnlyList<GuideSearchResult> Search(GuideCatalog catalog, bool serviceMode, string query)
    {
        // Terms split on any whitespace; duplicates that differ only in case count once, so the
        // heading-match count is not inflated.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (terms.Length == 0) return [];

        var hits = new List<(GuideSearchResult Result, int Heading)>();
        foreach (var chapter in catalog.Visible(serviceMode))
        {
            if (chapter.Id == GuideCatalog.ReleaseNotesId) continue;
            foreach (var section in chapter.Sections)
            {
                // Every term must appear in the section, though each may be in either the heading
                // or the body.
                if (!terms.All(term => Has(section.Heading, term) || Has(section.Body, term))) continue;
                // A section with level above 1 shows as "Chapter › Heading"; the level-1 or
                // untitled lead section shows the chapter title only.
                var title = section.Level > 1 ? chapter.Title + " › " + section.Heading : chapter.Title;
                var result = new GuideSearchResult(chapter, section.Anchor, title,
                    Snippet(section.Body, terms));
                // The rank is how many terms appear in the heading.
                hits.Add((result, terms.Count(term => Has(section.Heading, term))));
            }
        }

        // OrderByDescending is stable, so equal ranks keep chapter and section order.
        return [.. hits
            .OrderByDescending(hit => hit.Heading)
            .Select(hit => hit.Result)];

        static bool Has(string text, string term) => text.Contains(term, Comparison);

        // Earliest matched term, then a window a little before it and snapped to words.
        static string Snippet(string body, string[] terms)
        {
            if (body.Length <= SnippetLength) return body;
            // If no term is in the body, because all matched the heading, the window starts at 0.
            var at = terms.Select(term => body.IndexOf(term, Comparison)).Where(index => index >= 0).DefaultIfEmpty(0).Min();
            var start = Math.Max(0, at - SnippetLead);
            // A start that falls mid-word moves forward to the next word, but only within the
            // 40-character lead before the match.
            if (start > 0 && body[start - 1] != ' ')
            {
                var space = body.IndexOf(' ', start, at - start);
                if (space >= 0) start = space + 1;
            }
            var end = Math.Min(body.Length, start + SnippetLength);
            if (end < body.Length)
            {
                // The end moves back to a word boundary only if that keeps the matched position
                // inside the window; otherwise the word is cut.
                var space = body.LastIndexOf(' ', end);
                if (space > at) end = space;
            }
            return (start > 0 ? "…" : "") + body[start..end].Trim() + (end < body.Length ? "…" : "");
        }
    }
}
