namespace UndergroundTool2.Core.Terminal;

/// <summary>One character cell of the terminal page: what is on it and how it is drawn.</summary>
/// <remarks>
/// Colours are palette indices; the blank cell uses -1 for both.
/// </remarks>
public readonly record struct TerminalCell(
    char Character,
    short Foreground,
    short Background,
    bool Bold,
    bool Inverse)
{
    /// <summary>The cell a run of spaces is made of.</summary>
    public static readonly TerminalCell Blank = new(' ', -1, -1, false, false);
}
