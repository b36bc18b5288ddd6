/*
 * Parses guide markdown with one shared pipeline, reads the heading ids that the pipeline's
 * auto-identifier extension attaches, reports constructs outside the supported grammar, and
 * flattens inline content to plain text. Unsupported relies on InlineText to reject headings that
 * hold no letter or digit.
 */
using System.Text;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.Tables;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace UndergroundTool2.Core.Guide;

/// <summary>
/// Parsing the guide's markdown, with pipe tables and GitHub-style heading identifiers.
/// </summary>
public static class GuideMarkdown
{
    /// <summary>
    /// Heading ids exist only on documents parsed with this pipeline; for a heading parsed any
    /// other way, AnchorOf finds no attributes and returns "".
    /// </summary>
    internal static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseAutoIdentifiers(AutoIdentifierOptions.GitHub)
        .Build();

    public static MarkdownDocument Parse(string markdown) => global::Markdig.Markdown.Parse(markdown, Pipeline);

    /// <summary>The heading's id as the renderer emits it, undecorated.</summary>
    public static string AnchorOf(HeadingBlock heading) =>
        heading.TryGetAttributes()?.Id ?? "";

    /// <summary>
    /// What the chapter uses beyond the supported grammar. Anything this returns is text that
    /// would render wrongly or disappear.
    /// </summary>
    internal static IEnumerable<string> Unsupported(MarkdownDocument document)
    {
        foreach (var node in document.Descendants())
        {
            // The first matching arm wins, so the order matters: a level-5 heading inside a list
            // is reported only for its level. A reference-definition group passes, but each
            // definition inside it is reported. Any node type not listed falls to the last arm and
            // is reported by its type name.
            string? what = node switch
            {
                HeadingBlock { Level: > 4 } heading => $"a level {heading.Level} heading",
                HeadingBlock { Parent: not MarkdownDocument } => "a heading inside a list or quote",
                HeadingBlock heading when !InlineText(heading.Inline!).Any(char.IsLetterOrDigit) => "a heading without words",
                HeadingBlock => null,
                LinkInline { IsImage: true } => "an image",
                LinkInline => null,
                LinkReferenceDefinitionGroup => null,
                LinkReferenceDefinition => "a link reference definition",
                ParagraphBlock or ListBlock or ListItemBlock or QuoteBlock or CodeBlock or ThematicBreakBlock
                    or Table or TableRow or TableCell => null,
                LiteralInline or EmphasisInline or CodeInline or AutolinkInline or LineBreakInline
                    or HtmlEntityInline => null,
                _ => node.GetType().Name,
            };
            if (what is not null)
                yield return $"line {node.Line + 1}: {what}";
        }
    }

    /// <summary>The text a node shows, for headings and search bodies.</summary>
    public static string InlineText(ContainerInline container)
    {
        var text = new StringBuilder();
        AppendText(container, text);
        return text.ToString();
    }

    private static void AppendText(ContainerInline? container, StringBuilder text)
    {
        // A null container yields nothing. Inline kinds not matched below add no text.
        for (var inline = container?.FirstChild; inline is not null; inline = inline.NextSibling)
            switch (inline)
            {
                case LiteralInline literal:
                    text.Append(literal.Content.AsSpan());
                    break;
                case CodeInline code:
                    text.Append(code.Content);
                    break;
                case AutolinkInline autolink:
                    text.Append(autolink.Url);
                    break;
                case HtmlEntityInline entity:
                    text.Append(entity.Transcoded.AsSpan());
                    break;
                // A soft or hard break becomes a space, so words on separate source lines stay
                // apart.
                case LineBreakInline:
                    text.Append(' ');
                    break;
                // Emphasis and link inlines are containers, so their text is taken in order; for
                // example, "**a** b" gives "a b".
                case ContainerInline child:
                    AppendText(child, text);
                    break;
            }
    }
}
