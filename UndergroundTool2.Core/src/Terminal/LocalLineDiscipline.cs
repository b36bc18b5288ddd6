using System.Text;

namespace UndergroundTool2.Core.Terminal;

/// <summary>
/// What the user typed, once the local discipline has taken the erase keys back.
/// </summary>
/// <param name="Echo">What to show on screen for the typing, erases included.</param>
/// <param name="ToDevice">What goes out to the device: each finished line with its
/// newline. Erase keys are already applied to it.</param>
public readonly record struct TypedInput(string Echo, byte[] ToDevice);

/// <summary>
/// Line editing done here for a session that has no terminal on the device: the typing
/// is echoed, Backspace, Ctrl+U and Ctrl+W edit the line, and a line goes out once Enter
/// is pressed.
/// </summary>
public sealed class LocalLineDiscipline
{
    private const char KillLine = '\u0015';
    private const char EraseWord = '\u0017';

    /// <summary>What is typed so far and not yet sent.</summary>
    private readonly StringBuilder _line = new();

    public LocalLineDiscipline()
    {
    }

    /// <summary>Applied to what the user typed.</summary>
    public TypedInput Process(ReadOnlySpan<byte> typed)
    {
        var echo = new StringBuilder();
        var toDevice = new StringBuilder();
        var escape = EscapeState.None;
        var lastWasCarriageReturn = false;

        // The whole chunk is decoded at once, so a multi-byte character split across two calls is
        // not joined back together.
        foreach (var character in Encoding.UTF8.GetString(typed))
        {
            // After an ESC a key such as an arrow arrives as one sequence; it is skipped
            // whole rather than put into the line.
            if (escape is not EscapeState.None)
            {
                escape = SkipSequence(escape, character);
                lastWasCarriageReturn = false;
                continue;
            }

            // Taken before this character overwrites it, so CR LF counts as one Enter instead of
            // two.
            var wasCarriageReturn = lastWasCarriageReturn;
            lastWasCarriageReturn = character == '\r';

            switch (character)
            {
                case '\x1B':
                    escape = EscapeState.Introduced;
                    continue;
                // The LF of a CR LF pair is dropped; a lone LF still ends a line.
                case '\n' when wasCarriageReturn:
                    continue;
                case '\r' or '\n':
                    echo.Append("\r\n");
                    // Only finished lines go to the device, always ending in LF whatever key ended
                    // them; an unfinished line stays in _line for the next call.
                    toDevice.Append(_line).Append('\n');
                    _line.Clear();
                    continue;
                case '\b' or '\x7F':
                    Erase(1, echo);
                    continue;
                case KillLine:
                    Erase(_line.Length, echo);
                    continue;
                case EraseWord:
                    Erase(WordLength(), echo);
                    continue;
            }

            // Checked after the switch so Enter, the erase keys and ESC are handled before the
            // other controls are dropped.
            if (character < ' ')
            {
                // Ctrl+C and the rest of the controls are dropped.
                continue;
            }

            _line.Append(character);
            echo.Append(character);
        }

        return new TypedInput(echo.ToString(), Encoding.UTF8.GetBytes(toDevice.ToString()));
    }

    /// <summary>Forget the line typed so far.</summary>
    public void Reset() => _line.Clear();

    /// <summary>
    /// Move on one character of an escape sequence: ESC O or ESC [ starts one, which runs
    /// to its final byte.
    /// </summary>
    private static EscapeState SkipSequence(EscapeState state, char c)
    {
        if (state is EscapeState.Introduced)
        {
            return c is 'O' or '['
                ? EscapeState.Sequence
                : EscapeState.None; // ESC followed by what this does not read as a sequence.
        }

        // A final byte is anything from @ to ~; parameter bytes are the digits and ;.
        return c is >= '@' and <= '~' ? EscapeState.None : EscapeState.Sequence;
    }

    private void Erase(int characters, StringBuilder echo)
    {
        characters = Math.Min(characters, _line.Length);
        // When the cut would land between a surrogate pair, one more unit is taken so half a
        // character is never left; with e.g. one unit asked and the last two forming a pair, two
        // go.
        if (characters > 0 && characters < _line.Length && char.IsLowSurrogate(_line[^characters]))
        {
            characters++; // A character may be two UTF-16 units.
        }

        // The echo writes one back-space-space-back-space per UTF-16 unit removed.
        _line.Length -= characters;
        for (var i = 0; i < characters; i++)
        {
            echo.Append("\b \b");
        }
    }

    /// <summary>
    /// ^W erases the trailing spaces and then the word before them.
    /// </summary>
    private int WordLength()
    {
        var start = _line.Length;
        while (start > 0 && _line[start - 1] == ' ')
        {
            start--;
        }

        // With "ls  foo  " the trailing two spaces go first, then "foo", giving 5; "ls  " remains.
        while (start > 0 && _line[start - 1] != ' ')
        {
            start--;
        }

        return _line.Length - start;
    }

    private enum EscapeState
    {
        None,

        /// <summary>ESC arrived; the next character decides whether a sequence follows.</summary>
        Introduced,

        /// <summary>Inside ESC [ or ESC O, waiting for the final byte.</summary>
        Sequence,
    }
}
