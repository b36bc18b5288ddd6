/*
 * Turns a byte or text stream into a cell grid: Feed and FeedText push each character through a
 * parser state machine that prints into the active buffer, moves the cursor, scrolls and erases,
 * then raise Updated once per batch. Parser state, partial UTF-8 sequences, cursor, scroll region
 * and current colours all live in fields, so a sequence split across two Feed calls picks up where
 * it left off. A main buffer and an optional alternate buffer share the same drawing code through
 * Buffer. Rows scrolled off the whole main screen go to a capped scrollback, and Resize moves rows
 * between screen and scrollback.
 */
using System.Text;

namespace UndergroundTool2.Core.Terminal;

// Fixed-size cell grid plus a scrollback that grows with history. Escape handling
// is a small VT100/xterm subset — enough for shell prompts, clear-screen, cursor
// movement and colour. Bytes arrive as-is; UTF-8 is decoded here.
public sealed class TerminalScreen
{
    /// <summary>
    /// CharsetSkip swallows the single character that follows ESC #, ESC ( or ESC ).
    /// </summary>
    private enum ParserState { Ground, Escape, Csi, Osc, CharsetSkip }

    /// <summary>
    /// When the cap is passed the oldest row is dropped first.
    /// </summary>
    private const int MaxScrollback = 2000;

    private readonly List<TerminalCell[]> _scrollback = new();
    private TerminalCell[][] _main;
    /// <summary>
    /// Non-null exactly while the alternate screen is active; its rows are discarded on exit and
    /// never reach scrollback.
    /// </summary>
    private TerminalCell[][]? _alt;

    /// <summary>
    /// The decoder carries an incomplete UTF-8 sequence over to the next Feed call, so a character
    /// split across reads still decodes whole.
    /// </summary>
    private readonly System.Text.Decoder _utf8 = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Reused across calls and only ever grown.
    /// </summary>
    private char[] _decoded = new char[4096];
    private readonly StringBuilder _oscBuffer = new();
    private readonly List<int> _params = new();
    private ParserState _state = ParserState.Ground;
    private bool _csiPrivate;
    /// <summary>
    /// -1 means no digit seen yet for the current parameter, which lets an empty parameter and an
    /// absent one be told apart.
    /// </summary>
    private int _currentParam = -1;
    /// <summary>
    /// Set after ESC inside an OSC string; the next character ends the string.
    /// </summary>
    private bool _oscEscape;

    /// <summary>
    /// -1 means the default colour; otherwise 0–7 basic, 8–15 bright, and up to 255 from the
    /// 256-colour palette.
    /// </summary>
    private short _foreground = -1;
    private short _background = -1;
    private bool _bold;
    private bool _inverse;

    /// <summary>
    /// Written by ESC 7, CSI s and entering the alternate screen; read back by ESC 8, CSI u and
    /// leaving it.
    /// </summary>
    private int _savedRow;
    private int _savedColumn;
    /// <summary>
    /// Inclusive row indices of the scroll region; the defaults cover the whole screen.
    /// </summary>
    private int _scrollTop;
    private int _scrollBottom;

    public TerminalScreen(int columns, int rows)
    {
        _main = NewBuffer(columns, rows);
        _scrollBottom = rows - 1;
        Columns = columns;
        Rows = rows;
        CursorVisible = true;
    }

    public event Action? Updated;
    public event Action<int, int>? Resized;

    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public int CursorRow { get; private set; }
    public int CursorColumn { get; private set; }
    public bool CursorVisible { get; private set; }
    public bool BracketedPaste { get; private set; }
    /// <summary>
    /// Set by the caller; when true a line feed also returns the cursor to column 0.
    /// </summary>
    public bool AutomaticNewline { get; set; }
    public bool IsAlternateScreen => _alt is not null;
    public IReadOnlyList<TerminalCell[]> Scrollback => _scrollback;

    /// <summary>
    /// All drawing goes through this, so the same code serves both screens.
    /// </summary>
    private TerminalCell[][] Buffer => _alt ?? _main;

    /// <summary>
    /// Returns the live row array of whichever screen is active, not a copy.
    /// </summary>
    public TerminalCell[] GetRow(int row) => Buffer[row];

    public void Feed(byte[] bytes, int count)
    {
        // A broken sequence held over from the last read decodes to one character more than its bytes.
        var needed = _utf8.GetCharCount(bytes, 0, count);
        if (needed > _decoded.Length) _decoded = new char[needed];
        var decoded = _utf8.GetChars(bytes, 0, count, _decoded, 0);
        for (var i = 0; i < decoded; i++)
        {
            ProcessChar(_decoded[i]);
        }

        // Raised once per batch rather than per character.
        Updated?.Invoke();
    }

    public void FeedText(string text)
    {
        foreach (var character in text)
        {
            ProcessChar(character);
        }

        Updated?.Invoke();
    }

    private static TerminalCell[][] NewBuffer(int columns, int rows)
    {
        var buffer = new TerminalCell[rows][];
        for (var row = 0; row < rows; row++)
        {
            buffer[row] = NewRow(columns);
        }

        return buffer;
    }

    private void AddToScrollback(TerminalCell[] row)
    {
        _scrollback.Add(row);
        if (_scrollback.Count > MaxScrollback)
        {
            _scrollback.RemoveAt(0);
        }
    }

    private static TerminalCell[] NewRow(int columns)
    {
        var row = new TerminalCell[columns];
        Array.Fill(row, TerminalCell.Blank);
        return row;
    }

    public void Resize(int columns, int rows)
    {
        // Sizes below 1 are raised to 1, so the grid always has at least one cell.
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (columns == Columns && rows == Rows)
        {
            return;
        }

        // While the alternate screen is up, the main screen's cursor lives in _savedRow, so that
        // is the value ResizeMain shifts to keep it on the same line of text.
        var cursor = _alt is null ? CursorRow : _savedRow;
        _main = ResizeMain(columns, rows, ref cursor);
        if (_alt is null)
        {
            CursorRow = cursor;
        }
        else
        {
            _savedRow = cursor;
            // The alternate screen is only cropped or padded; it never trades rows with
            // scrollback.
            _alt = FitGrid(_alt, columns, rows);
        }

        Columns = columns;
        Rows = rows;
        CursorRow = Math.Clamp(CursorRow, 0, rows - 1);
        CursorColumn = Math.Clamp(CursorColumn, 0, columns - 1);
        _savedRow = Math.Clamp(_savedRow, 0, rows - 1);
        _savedColumn = Math.Clamp(_savedColumn, 0, columns - 1);
        // Any scroll region set by a program is dropped and reset to the full new height.
        _scrollTop = 0;
        _scrollBottom = rows - 1;
        Resized?.Invoke(columns, rows);
    }

    // Fits every row to the new width, trims blank rows below the cursor, pushes
    // overflow into scrollback or pulls history back from it, then pads. Always
    // leaves exactly `rows` rows.
    private TerminalCell[][] ResizeMain(int columns, int rows, ref int cursor)
    {
        // Example: 24 rows shrinking to 20 with the cursor on row 5 drops four trailing blank rows
        // and nothing reaches scrollback; with the cursor on row 23 the top four rows go to
        // scrollback and the cursor becomes row 19.
        var buffer = _main.Select(row => Fit(row, columns)).ToList();

        // Stops before it would remove the cursor's own row or any row with content.
        while (buffer.Count > rows && cursor < buffer.Count - 1 && IsBlank(buffer[^1]))
        {
            buffer.RemoveAt(buffer.Count - 1);
        }

        while (buffer.Count > rows)
        {
            AddToScrollback(buffer[0]);
            buffer.RemoveAt(0);
            cursor--;
        }

        // Growing pulls the newest scrollback rows back on top, moving the cursor down by one for
        // each, before padding blank rows at the bottom.
        while (buffer.Count < rows && _scrollback.Count > 0)
        {
            buffer.Insert(0, Fit(_scrollback[^1], columns));
            _scrollback.RemoveAt(_scrollback.Count - 1);
            cursor++;
        }

        while (buffer.Count < rows)
        {
            buffer.Add(NewRow(columns));
        }

        return buffer.ToArray();
    }

    // Keeps existing rows, trimming or padding each to the new width.
    private static TerminalCell[][] FitGrid(TerminalCell[][] buffer, int columns, int rows)
    {
        var grid = new TerminalCell[rows][];
        for (var row = 0; row < rows; row++)
        {
            grid[row] = row < buffer.Length ? Fit(buffer[row], columns) : NewRow(columns);
        }

        return grid;
    }

    private static TerminalCell[] Fit(TerminalCell[] row, int columns)
    {
        // Same width returns the same array instance rather than a copy.
        if (row.Length == columns)
        {
            return row;
        }

        var fitted = new TerminalCell[columns];
        var kept = Math.Min(row.Length, columns);
        Array.Copy(row, fitted, kept);
        Array.Fill(fitted, TerminalCell.Blank, kept, columns - kept);
        return fitted;
    }

    /// <summary>
    /// A row counts as blank only when every cell equals TerminalCell.Blank, so a space with
    /// colours set keeps the row.
    /// </summary>
    private static bool IsBlank(TerminalCell[] row) => Array.TrueForAll(row, cell => cell == TerminalCell.Blank);

    private void ProcessChar(char c)
    {
        switch (_state)
        {
            case ParserState.Ground:
                ProcessGround(c);
                break;

            case ParserState.Escape:
                ProcessEscape(c);
                break;

            case ParserState.Csi:
                ProcessCsi(c);
                break;

            case ParserState.Osc:
                ProcessOsc(c);
                break;

            case ParserState.CharsetSkip:
                // Consumes exactly one character and returns to Ground.
                _state = ParserState.Ground;
                break;
        }
    }

    private void ProcessGround(char c)
    {
        switch (c)
        {
            case '\x1b':
                _state = ParserState.Escape;
                return;

            case '\r':
                CursorColumn = 0;
                return;

            // LF, VT and FF all act as a line feed; the column is kept unless AutomaticNewline is
            // on.
            case '\n' or '\v' or '\f':
                if (AutomaticNewline)
                {
                    CursorColumn = 0;
                }

                LineFeed();
                return;

            case '\b':
                if (CursorColumn > 0)
                {
                    CursorColumn--;
                }

                return;

            case '\t':
                // Tab stops fall every 8 columns, so column 10 moves to 16, capped at the last
                // column.
                CursorColumn = Math.Min(Columns - 1, (CursorColumn / 8 + 1) * 8);
                return;

            case '\a':
                return;
        }

        // Any other control character is dropped.
        if (c < ' ')
        {
            return;
        }

        Print(c);
    }

    private void Print(char c)
    {
        // Wrapping is deferred: printing in the last column leaves CursorColumn equal to Columns,
        // and the wrap happens only when the next printable character arrives.
        if (CursorColumn >= Columns)
        {
            CursorColumn = 0;
            LineFeed();
        }

        Buffer[CursorRow][CursorColumn] = new TerminalCell(c, _foreground, _background, _bold, _inverse);
        CursorColumn++;
    }

    private void LineFeed()
    {
        // At the region's bottom the region scrolls; below the region on the last row the cursor
        // stays put; otherwise it moves down one row.
        if (CursorRow == _scrollBottom)
        {
            ScrollUp();
        }
        else if (CursorRow < Rows - 1)
        {
            CursorRow++;
        }
    }

    private void ScrollUp()
    {
        var buffer = Buffer;

        // Lines leaving through the top fall into scrollback, but only when they
        // scrolled off the live screen — not a region a pager or fzf happens to own.
        if (_alt is null && _scrollTop == 0 && _scrollBottom == Rows - 1)
        {
            AddToScrollback(buffer[0]);
        }

        for (var row = _scrollTop; row < _scrollBottom; row++)
        {
            // Row arrays are moved by reference, not copied.
            buffer[row] = buffer[row + 1];
        }

        // A fresh array is used so the row handed to scrollback is never written again.
        buffer[_scrollBottom] = NewRow(Columns);
    }

    private void ScrollDown()
    {
        var buffer = Buffer;
        for (var row = _scrollBottom; row > _scrollTop; row--)
        {
            buffer[row] = buffer[row - 1];
        }

        buffer[_scrollTop] = NewRow(Columns);
    }

    private void ProcessEscape(char c)
    {
        switch (c)
        {
            case '[':
                _state = ParserState.Csi;
                // A new CSI sequence starts with no parameters and no private marker.
                _params.Clear();
                _currentParam = -1;
                _csiPrivate = false;
                break;

            case ']':
                _state = ParserState.Osc;
                _oscBuffer.Clear();
                _oscEscape = false;
                break;

            case '#' or '(' or ')':
                _state = ParserState.CharsetSkip;
                break;

            case '7':
                _savedRow = CursorRow;
                _savedColumn = CursorColumn;
                _state = ParserState.Ground;
                break;

            case '8':
                // Min keeps a saved position valid after the screen has shrunk.
                CursorRow = Math.Min(_savedRow, Rows - 1);
                CursorColumn = Math.Min(_savedColumn, Columns - 1);
                _state = ParserState.Ground;
                break;

            case 'D':
                LineFeed();
                _state = ParserState.Ground;
                break;

            case 'M':
                // Reverse index: at the region's top the region scrolls down, otherwise the cursor
                // moves up unless already on row 0.
                if (CursorRow == _scrollTop)
                {
                    ScrollDown();
                }
                else if (CursorRow > 0)
                {
                    CursorRow--;
                }

                _state = ParserState.Ground;
                break;

            case 'E':
                CursorColumn = 0;
                LineFeed();
                _state = ParserState.Ground;
                break;

            case 'c':
                Reset();
                _state = ParserState.Ground;
                break;

            // Any other character after ESC is dropped along with the ESC.
            default:
                _state = ParserState.Ground;
                break;
        }
    }

    private void Reset()
    {
        _alt = null;
        // Scrollback survives a full reset.
        _main = NewBuffer(Columns, Rows);
        CursorRow = 0;
        CursorColumn = 0;
        _scrollTop = 0;
        _scrollBottom = Rows - 1;
        _foreground = -1;
        _background = -1;
        _bold = false;
        _inverse = false;
        CursorVisible = true;
    }

    private void ProcessCsi(char c)
    {
        // '?' anywhere in the sequence marks it as a DEC private one.
        if (c == '?')
        {
            _csiPrivate = true;
            return;
        }

        if (c is >= '0' and <= '9')
        {
            // Digits accumulate in decimal, so "12" becomes 1 and then 12.
            _currentParam = _currentParam < 0 ? c - '0' : _currentParam * 10 + (c - '0');
            return;
        }

        if (c == ';')
        {
            // An empty parameter is stored as 0, so ESC[;5H gives a row of 0, which Param treats
            // as the default 1, and column 5.
            _params.Add(Math.Max(0, _currentParam));
            _currentParam = -1;
            return;
        }

        // Intermediate and prefix bytes are skipped; the sequence continues.
        if (c is ' ' or '!' or '"' or '\'' or '=' or '>')
        {
            return;
        }

        // The last parameter is added only if it had digits, so ESC[m arrives with no parameters.
        if (_currentParam >= 0)
        {
            _params.Add(_currentParam);
        }

        // Any other character is the final byte that selects the command.
        ExecuteCsi(c);
        _state = ParserState.Ground;
    }

    /// <summary>
    /// A missing or zero parameter means the command's default, as VT sequences expect.
    /// </summary>
    private int Param(int index, int fallback) =>
        index < _params.Count && _params[index] > 0 ? _params[index] : fallback;

    private void ExecuteCsi(char final)
    {
        switch (final)
        {
            case 'A': // cursor up
                // Vertical moves stop at the scroll region's edges rather than the screen's.
                CursorRow = Math.Max(_scrollTop, CursorRow - Param(0, 1));
                break;

            case 'B': // cursor down
                CursorRow = Math.Min(_scrollBottom, CursorRow + Param(0, 1));
                break;

            case 'C': // cursor forward
                CursorColumn = Math.Min(Columns - 1, CursorColumn + Param(0, 1));
                break;

            case 'D': // cursor backward
                CursorColumn = Math.Max(0, CursorColumn - Param(0, 1));
                break;

            case 'E': // next line
                CursorColumn = 0;
                CursorRow = Math.Min(_scrollBottom, CursorRow + Param(0, 1));
                break;

            case 'F': // previous line
                CursorColumn = 0;
                CursorRow = Math.Max(_scrollTop, CursorRow - Param(0, 1));
                break;

            case 'G' or '`': // cursor to column
                // Positions in sequences are 1-based and are converted to 0-based indices here.
                CursorColumn = Math.Clamp(Param(0, 1) - 1, 0, Columns - 1);
                break;

            case 'H' or 'f': // cursor to row;column
                CursorRow = Math.Clamp(Param(0, 1) - 1, 0, Rows - 1);
                CursorColumn = Math.Clamp(Param(1, 1) - 1, 0, Columns - 1);
                break;

            case 'd': // cursor to row
                CursorRow = Math.Clamp(Param(0, 1) - 1, 0, Rows - 1);
                break;

            case 'J':
                // Erase commands read the raw first parameter, so a missing one selects mode 0.
                EraseDisplay(_params.Count > 0 ? _params[0] : 0);
                break;

            case 'K':
                EraseLine(_params.Count > 0 ? _params[0] : 0);
                break;

            case 'L':
                InsertLines(Param(0, 1));
                break;

            case 'M':
                DeleteLines(Param(0, 1));
                break;

            case 'P':
                DeleteCharacters(Param(0, 1));
                break;

            case '@':
                InsertCharacters(Param(0, 1));
                break;

            case 'X':
                EraseCharacters(Param(0, 1));
                break;

            case 'S':
                for (var i = Param(0, 1); i > 0; i--)
                {
                    ScrollUp();
                }
                break;

            case 'T':
                for (var i = Param(0, 1); i > 0; i--)
                {
                    ScrollDown();
                }
                break;

            case 'r': // set scroll region
                _scrollTop = Math.Clamp(Param(0, 1) - 1, 0, Rows - 1);
                // ESC[5;20r on a 24-row screen gives top 4 and bottom 19; ESC[r covers the whole
                // screen, and the bottom is never placed above the top.
                _scrollBottom = Math.Clamp(Param(1, Rows) - 1, _scrollTop, Rows - 1);
                // Setting a region homes the cursor to the region's top-left.
                CursorRow = _scrollTop;
                CursorColumn = 0;
                break;

            case 'm':
                ApplyGraphics();
                break;

            case 'h':
                SetModes(set: true);
                break;

            case 'l':
                SetModes(set: false);
                break;

            case 's':
                _savedRow = CursorRow;
                _savedColumn = CursorColumn;
                break;

            case 'u':
                CursorRow = Math.Min(_savedRow, Rows - 1);
                CursorColumn = Math.Min(_savedColumn, Columns - 1);
                break;

            case 't':
                // Window-manipulation reports — ignore.
                break;
        }
    }

    private void SetModes(bool set)
    {
        // Only private (?) modes are handled; plain ANSI mode sequences change nothing.
        if (!_csiPrivate)
        {
            return;
        }

        foreach (var mode in _params)
        {
            switch (mode)
            {
                case 25: // cursor visibility
                    CursorVisible = set;
                    break;

                // All three codes behave the same: entering saves the cursor and opens a blank
                // alternate buffer, leaving discards it and restores the cursor; repeating either
                // is ignored.
                case 47 or 1047 or 1049: // alternate screen
                    if (set && _alt is null)
                    {
                        _savedRow = CursorRow;
                        _savedColumn = CursorColumn;
                        _alt = NewBuffer(Columns, Rows);
                        CursorRow = 0;
                        CursorColumn = 0;
                    }
                    else if (!set && _alt is not null)
                    {
                        _alt = null;
                        CursorRow = Math.Min(_savedRow, Rows - 1);
                        CursorColumn = Math.Min(_savedColumn, Columns - 1);
                    }

                    break;

                case 2004:
                    BracketedPaste = set;
                    break;
            }
        }
    }

    private void ApplyGraphics()
    {
        // ESC[m is treated as ESC[0m, a full attribute reset.
        if (_params.Count == 0)
        {
            _params.Add(0);
        }

        for (var i = 0; i < _params.Count; i++)
        {
            var param = _params[i];
            switch (param)
            {
                case 0:
                    _foreground = -1;
                    _background = -1;
                    _bold = false;
                    _inverse = false;
                    break;

                case 1:
                    _bold = true;
                    break;

                case 22:
                    _bold = false;
                    break;

                case 7:
                    _inverse = true;
                    break;

                case 27:
                    _inverse = false;
                    break;

                case 39:
                    _foreground = -1;
                    break;

                case 49:
                    _background = -1;
                    break;

                case >= 30 and <= 37:
                    _foreground = (short)(param - 30);
                    break;

                case >= 90 and <= 97:
                    // Bright colours take palette indices 8–15.
                    _foreground = (short)(param - 90 + 8);
                    break;

                case >= 40 and <= 47:
                    _background = (short)(param - 40);
                    break;

                case >= 100 and <= 107:
                    _background = (short)(param - 100 + 8);
                    break;

                case 38 or 48:
                    // 38;5;n or 48;5;n take two more parameters; the index is skipped past them.
                    if (i + 2 < _params.Count && _params[i + 1] == 5)
                    {
                        // 256-colour palette.
                        var color = (short)Math.Clamp(_params[i + 2], 0, 255);
                        if (param == 38)
                        {
                            _foreground = color;
                        }
                        else
                        {
                            _background = color;
                        }

                        i += 2;
                    }
                    else if (i + 4 < _params.Count && _params[i + 1] == 2)
                    {
                        // True colour, folded onto the palette's 6x6x6 colour cube.
                        var red = Math.Clamp(_params[i + 2], 0, 255) * 6 / 256;
                        var green = Math.Clamp(_params[i + 3], 0, 255) * 6 / 256;
                        var blue = Math.Clamp(_params[i + 4], 0, 255) * 6 / 256;
                        var color = (short)(16 + 36 * red + 6 * green + blue);
                        if (param == 38)
                        {
                            _foreground = color;
                        }
                        else
                        {
                            _background = color;
                        }

                        i += 4;
                    }

                    break;
            }
        }
    }

    private void EraseDisplay(int mode)
    {
        switch (mode)
        {
            case 0: // cursor to end
                // Mode 0 erases from the cursor to the end of its row and then every row below.
                EraseLine(0);
                for (var row = CursorRow + 1; row < Rows; row++)
                {
                    Buffer[row] = NewRow(Columns);
                }
                break;

            case 1: // start to cursor
                EraseLine(1);
                for (var row = 0; row < CursorRow; row++)
                {
                    Buffer[row] = NewRow(Columns);
                }
                break;

            // Scrollback is kept for mode 2 and cleared only for mode 3.
            case 2 or 3: // whole screen (3 also drops the scrollback)
                for (var row = 0; row < Rows; row++)
                {
                    Buffer[row] = NewRow(Columns);
                }

                if (mode == 3)
                {
                    _scrollback.Clear();
                }
                break;
        }
    }

    private void EraseLine(int mode)
    {
        var row = Buffer[CursorRow];
        // The cursor column is clamped because a deferred wrap can leave it equal to Columns.
        var (from, to) = mode switch
        {
            1 => (0, Math.Min(CursorColumn, Columns - 1)),
            2 => (0, Columns - 1),
            _ => (Math.Min(CursorColumn, Columns - 1), Columns - 1),
        };

        for (var column = from; column <= to; column++)
        {
            row[column] = TerminalCell.Blank;
        }
    }

    private void EraseCharacters(int count)
    {
        var row = Buffer[CursorRow];
        // The count is clipped at the right edge.
        for (var column = CursorColumn; column < Math.Min(Columns, CursorColumn + count); column++)
        {
            row[column] = TerminalCell.Blank;
        }
    }

    private void DeleteCharacters(int count)
    {
        var row = Buffer[CursorRow];
        for (var column = CursorColumn; column < Columns; column++)
        {
            // With 10 columns, cursor at 3 and count 2, columns 3–7 take the cells from 5–9 and
            // columns 8–9 become blank.
            row[column] = column + count < Columns ? row[column + count] : TerminalCell.Blank;
        }
    }

    private void InsertCharacters(int count)
    {
        var row = Buffer[CursorRow];
        // Walks right to left so each source cell is read before it is overwritten.
        for (var column = Columns - 1; column >= CursorColumn; column--)
        {
            row[column] = column - count >= CursorColumn ? row[column - count] : TerminalCell.Blank;
        }
    }

    private void InsertLines(int count)
    {
        // Line insertion and deletion do nothing when the cursor is outside the scroll region.
        if (CursorRow < _scrollTop || CursorRow > _scrollBottom)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            for (var row = _scrollBottom; row > CursorRow; row--)
            {
                // Rows shift down inside the region and the region's bottom row is lost without
                // reaching scrollback.
                Buffer[row] = Buffer[row - 1];
            }

            Buffer[CursorRow] = NewRow(Columns);
        }
    }

    private void DeleteLines(int count)
    {
        if (CursorRow < _scrollTop || CursorRow > _scrollBottom)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            for (var row = CursorRow; row < _scrollBottom; row++)
            {
                Buffer[row] = Buffer[row + 1];
            }

            Buffer[_scrollBottom] = NewRow(Columns);
        }
    }

    private void ProcessOsc(char c)
    {
        // BEL ends an OSC string.
        if (c == '\a')
        {
            _state = ParserState.Ground;
            return;
        }

        if (c == '\x1b')
        {
            _oscEscape = true;
            return;
        }

        // Whatever follows ESC inside OSC, normally the backslash of the string terminator, ends
        // the string and is consumed.
        if (_oscEscape)
        {
            _oscEscape = false;
            _state = ParserState.Ground;
            return;
        }

        _oscBuffer.Append(c);
    }
}
