using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using UndergroundTool2.Core.Guide;
using FASymbol = FluentAvalonia.UI.Controls.FASymbol;
using FASymbolIcon = FluentAvalonia.UI.Controls.FASymbolIcon;

namespace UndergroundTool2.Desktop.Controls;

/// <summary>
/// Renders a guide page (see <see cref="GuideMarkdown"/>) with native Avalonia controls: one
/// <see cref="SelectableTextBlock"/> per prose block, a bordered grid per table, a copy button on each code
/// block. <i>LinkClicked</i> is raised with the target of any clicked link.
/// </summary>
public sealed class MarkdownView : StackPanel
{
    /// <summary>Cap on how wide a non-final table column's cells grow; longer cells wrap rather than stretch.</summary>
    private const double CellMaxWidth = 320;

    private readonly Dictionary<string, Control> _anchors = new(StringComparer.Ordinal);
    private MarkdownDocument? _document;

    public event EventHandler<string>? LinkClicked;

    /// <summary>Raised with the text of a code block whose copy button was pressed.</summary>
    public event EventHandler<string>? CopyRequested;

    /// <summary>Builds the page; showing the same document again does nothing.</summary>
    public void Show(MarkdownDocument document)
    {
        // Rebuilding is skipped only for the identical instance; an equal but separately parsed
        // document is rebuilt.
        if (ReferenceEquals(document, _document))
            return;
        // Anchors are cleared first so FindAnchor never returns a control from the previous page.
        _anchors.Clear();
        _document = document;
        Children.Clear();
        AddBlocks(this, document);
    }

    /// <summary>The laid-out block of a heading, by its anchor as GuideMarkdown.AnchorOf makes it, if present.</summary>
    public Control? FindAnchor(string anchor) => _anchors.GetValueOrDefault(anchor);

    private void AddBlocks(Panel into, ContainerBlock blocks)
    {
        foreach (var block in blocks)
        {
            var built = Render(block);
            if (built is not null)
                into.Children.Add(built);
        }
    }

    private Control? Render(Block block) => block switch
    {
        HeadingBlock heading => Heading(heading),
        ParagraphBlock paragraph => Text(paragraph.Inline, "guideText"),
        ListBlock list => List(list),
        QuoteBlock quote => Note(quote),
        CodeBlock code => Code(code),
        ThematicBreakBlock => Styled(new Border(), "guideRule"),
        Table table => Table(table),
        _ => null,
    };

    private Control Heading(HeadingBlock heading)
    {
        var text = Text(heading.Inline, $"guideH{heading.Level}");
        // A later heading with the same anchor replaces the earlier one, so FindAnchor returns the
        // last.
        _anchors[GuideMarkdown.AnchorOf(heading)] = text;
        return text;
    }

    /// <summary>
    /// Flattens an inline tree into one run per Markdig leaf, recording the text offsets of links so that
    /// <see cref="GuideTextBlock"/> can hit-test them. Emphasis and links nest as Spans; hard line breaks become
    /// real breaks, soft ones spaces.
    /// </summary>
    private GuideTextBlock Text(ContainerInline? inlines, string style)
    {
        var text = Styled(new GuideTextBlock(), style);
        text.LinkClicked += (_, href) => LinkClicked?.Invoke(this, href);
        var offset = 0;
        AddInlines(text, text.Inlines!, inlines, ref offset);
        return text;
    }

    private void AddInlines(GuideTextBlock owner, InlineCollection into, ContainerInline? container, ref int offset)
    {
        for (var inline = container?.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    AddRun(into, literal.Content.ToString(), null, ref offset);
                    break;
                case CodeInline code:
                    AddRun(into, code.Content, "guideCode", ref offset);
                    break;
                case HtmlEntityInline entity:
                    AddRun(into, entity.Transcoded.ToString(), null, ref offset);
                    break;
                case LineBreakInline linebreak:
                    AddRun(into, linebreak.IsHard ? "\n" : " ", null, ref offset);
                    break;
                case AutolinkInline autolink:
                    var autoSpan = Styled(new Span(), "guideLink");
                    into.Add(autoSpan);
                    var autoStart = offset;
                    AddRun(autoSpan.Inlines, autolink.Url, null, ref offset);
                    // The range covers exactly the URL text just added, e.g. a 19-character URL
                    // starting at offset 40 records (40, 19).
                    owner.AddLink(autoStart, offset - autoStart, autolink.Url);
                    break;
                case LinkInline link when !link.IsImage:
                    var linkSpan = Styled(new Span(), "guideLink");
                    into.Add(linkSpan);
                    var linkStart = offset;
                    // Link text is walked recursively so emphasis inside a link keeps its style,
                    // and the range spans all nested runs.
                    AddInlines(owner, linkSpan.Inlines, link, ref offset);
                    owner.AddLink(linkStart, offset - linkStart, link.Url ?? "");
                    break;
                case EmphasisInline emphasis:
                    // One delimiter (*x*) gives italic; two or more (**x**) give bold.
                    Span styled = emphasis.DelimiterCount < 2 ? new Italic() : new Bold();
                    into.Add(styled);
                    AddInlines(owner, styled.Inlines, emphasis, ref offset);
                    break;
                default:
                    // images and anything unknown are skipped
                    break;
            }
        }
    }

    // the offset counts the rendered text, so link ranges match the laid-out text
    private static void AddRun(InlineCollection into, string text, string? style, ref int offset)
    {
        // The offset advances before the empty-text check so link ranges keep counting every piece
        // of rendered text, including pieces that add no run.
        offset += text.Length;
        if (text.Length == 0)
            return;
        var run = new Run(text);
        if (style is not null)
            run.Classes.Add(style);
        into.Add(run);
    }

    private Control List(ListBlock list)
    {
        var stack = Styled(new StackPanel(), "guideList");
        // OrderedStart "3" numbers items 3., 4., ...; a missing or unparsable start falls back to
        // 1.
        var number = list.IsOrdered && int.TryParse(list.OrderedStart, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var start) ? start : 1;
        foreach (Block item in list)
        {
            // Only list items produce rows; any other child block is skipped without using a
            // number.
            if (item is not ListItemBlock listItem)
                continue;
            var marker = Styled(new TextBlock
            {
                Text = list.IsOrdered ? $"{number++}." : "•",
            }, "guideMarker");
            var content = Styled(new StackPanel(), "guideItem");
            AddBlocks(content, listItem);      // loose lists wrap a paragraph per item
            Grid.SetColumn(content, 1);
            stack.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { marker, content },
            });
        }
        return stack;
    }

    private Control Note(QuoteBlock quote)
    {
        var stack = Styled(new StackPanel(), "guideItem");
        AddBlocks(stack, quote);
        return Styled(new Border { Child = stack }, "guideNote");
    }

    private Control Code(CodeBlock code)
    {
        // Copy passes exactly this text, so the button copies what is shown.
        var text = code.Lines.ToString();
        var view = Styled(Styled(new SelectableTextBlock(), "mono"), "guideCodeText");
        var offset = 0;
        AddRun(view.Inlines!, text, null, ref offset);
        var scroller = Styled(new ScrollViewer
        {
            Content = view,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        }, "gutter");
        var copy = Styled(new Button
        {
            Content = new FASymbolIcon { Symbol = FASymbol.Copy },
            VerticalAlignment = VerticalAlignment.Top,
        }, "iconGhost");
        ToolTip.SetTip(copy, "Copy");
        AutomationProperties.SetName(copy, "Copy code");
        // The lambda captures this block's text, so each button copies only its own block.
        copy.Click += (_, _) => CopyRequested?.Invoke(this, text);
        Grid.SetColumn(copy, 1);
        return Styled(new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { scroller, copy },
            },
        }, "guideCode");
    }

    private Control Table(Table table)
    {
        var grid = Styled(new Grid(), "guideTable");
        var columns = table.ColumnDefinitions.Count;
        // Every column but the last sizes to content, and the last takes the remaining width so
        // the table fills the view.
        for (var i = 0; i < columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(i == columns - 1 ? GridLength.Star : GridLength.Auto));
        var row = 0;
        foreach (Block block in table)
        {
            if (block is not TableRow tableRow)
                continue;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var column = 0;
            foreach (Block cellBlock in tableRow)
            {
                // Cells beyond the declared column count are dropped, so a ragged row cannot place
                // a cell outside the grid.
                if (cellBlock is not TableCell cell || column >= columns)
                    continue;
                var content = new StackPanel();
                AddBlocks(content, cell);
                var border = Styled(new Border { Child = content }, tableRow.IsHeader ? "guideHeaderCell" : "guideCell");
                // The last column is left uncapped because its star width already limits it.
                if (column < columns - 1)
                    border.MaxWidth = CellMaxWidth;
                Grid.SetRow(border, row);
                Grid.SetColumn(border, column);
                grid.Children.Add(border);
                column++;
            }
            // The row index advances only for real rows, keeping Grid.Row aligned with the added
            // row definitions.
            row++;
        }
        return grid;
    }

    private static T Styled<T>(T element, string style) where T : StyledElement
    {
        element.Classes.Add(style);
        return element;
    }

    /// <summary>
    /// Mouse handling for guide links: the text ranges of the links are hit-tested against the layout, showing
    /// a hand cursor over them and raising <see cref="LinkClicked"/> on a click.
    /// </summary>
    private sealed class GuideTextBlock : SelectableTextBlock
    {
        private static readonly Cursor Hand = new(StandardCursorType.Hand);
        private readonly List<(int Start, int Length, string Href)> _links = new();

        /// <summary>
        /// Reusing the SelectableTextBlock style key lets this subclass pick up that control's
        /// theme.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

        /// <summary>Raised with the target of a clicked link.</summary>
        public event EventHandler<string>? LinkClicked;

        public void AddLink(int start, int length, string href) => _links.Add((start, length, href));

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            // Skipping hit-testing on blocks without links avoids a layout query on every mouse
            // move.
            Cursor = _links.Count > 0 && LinkAt(e.GetPosition(this)) is not null ? Hand : Cursor.Default;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // an empty selection means a click rather than a drag-select
            if (e.InitialPressMouseButton == MouseButton.Left && SelectionStart == SelectionEnd &&
                LinkAt(e.GetPosition(this)) is { } href)
                LinkClicked?.Invoke(this, href);
        }

        private string? LinkAt(Point point)
        {
            // Hit-test rectangles are in text-layout space, which starts inside the padding, so
            // the pointer is shifted to match.
            var layoutPoint = new Point(point.X - Padding.Left, point.Y - Padding.Top);
            foreach (var (start, length, href) in _links)
                foreach (var rect in TextLayout.HitTestTextRange(start, length))
                    if (rect.Contains(layoutPoint))
                        return href;
            return null;
        }
    }
}
