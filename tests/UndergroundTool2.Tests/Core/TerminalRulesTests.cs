using System.Text;
using UndergroundTool2.Core.Terminal;

namespace UndergroundTool2.Tests.Core;

/// <summary>The ADB page's terminal: how the screen reads what the shell sends, and the line editing done here for the agent.</summary>
public class TerminalRulesTests
{
    private static string Row(TerminalScreen screen, int row) =>
        new string(screen.GetRow(row).Select(cell => cell.Character).ToArray()).TrimEnd();

    private static TerminalScreen Fed(string text, int columns = 10, int rows = 4)
    {
        var screen = new TerminalScreen(columns, rows);
        var bytes = Encoding.UTF8.GetBytes(text);
        screen.Feed(bytes, bytes.Length);
        return screen;
    }

    [Theory]
    [InlineData("abc\r\ndef", "abc|def||")]                              // CR LF
    [InlineData("abc\ndef", "abc|   def||")]                              // a bare LF keeps the column
    [InlineData("0123456789\r\nx", "0123456789|x||")]                     // a full row wraps only when more is printed
    [InlineData("01234567890", "0123456789|0||")]
    [InlineData("abc\u001b[2;3Hx\u001b[1;2H\u001b[K", "a|  x||")]      // cursor position, erase to the end of the line
    [InlineData("ab\u001b[1D\u001b[@Z", "aZb|||")]                       // cursor back, insert a blank
    [InlineData("\u001b]0;title\u0007\u001b(Bok", "ok|||")]              // a window title and a charset designator draw nothing
    [InlineData("1\r\n2\r\n3\r\n4\r\n5", "2|3|4|5")]                      // the screen scrolls at the bottom
    [InlineData("1\r\n2\u001b[2;3r\u001b[3;1Hx\r\ny\r\nz", "1|y|z|")]   // ...and only its region when one is set
    [InlineData("keep\u001b[?1049hfull\u001b[?1049l!", "keep!|||")]      // the alternate screen leaves the shell's page as it was
    [InlineData("a\u001b7\r\nbc\u001b8d", "ad|bc||")]                     // save and restore the cursor
    [InlineData("x\u001b[2Jy", " y|||")]                                   // clearing the screen keeps the cursor where it was
    public void Feed_DrawsWhatTheShellSends(string sent, string expected)
    {
        var screen = Fed(sent);
        Assert.Equal(expected, string.Join('|', Enumerable.Range(0, screen.Rows).Select(row => Row(screen, row))));
    }

    [Fact]
    public void Feed_ColoursModesAndSplitCharacters()
    {
        var screen = Fed("\u001b[1;31mA\u001b[0mB\u001b[38;5;196;48;2;0;0;255mC\u001b[7mD\u001b[?25l\u001b[?2004h");
        Assert.Equal(new TerminalCell('A', 1, -1, true, false), screen.GetRow(0)[0]);
        Assert.Equal(TerminalCell.Blank with { Character = 'B' }, screen.GetRow(0)[1]);
        Assert.Equal(new TerminalCell('C', 196, 21, false, false), screen.GetRow(0)[2]);
        Assert.True(screen.GetRow(0)[3].Inverse);
        Assert.False(screen.CursorVisible);
        Assert.True(screen.BracketedPaste);

        // A character split between two reads, and a read of a full pump buffer after a broken one.
        var euro = Encoding.UTF8.GetBytes("€");
        screen.Feed(euro[..1], 1);
        screen.Feed(euro[1..], 2);
        Assert.Equal('€', screen.GetRow(0)[4].Character);
        screen.Feed([0xE2], 1);
        var binary = Enumerable.Repeat((byte)'b', 4096).ToArray();
        screen.Feed(binary, binary.Length);
        Assert.Equal('b', screen.GetRow(screen.CursorRow)[screen.CursorColumn - 1].Character);
    }

    [Fact]
    public void Resize_KeepsTheTextAndTellsTheShell()
    {
        var screen = Fed("1\r\n2\r\n3\r\n4\r\n5");
        var told = new List<(int, int)>();
        screen.Resized += (columns, rows) => told.Add((columns, rows));

        screen.Resize(4, 2);
        Assert.Equal(["4", "5"], new[] { Row(screen, 0), Row(screen, 1) });
        Assert.Equal(1, screen.CursorRow);
        screen.Resize(4, 5);
        Assert.Equal(["1", "2", "3", "4", "5"], Enumerable.Range(0, 5).Select(row => Row(screen, row)));
        screen.Resize(4, 5);
        Assert.Equal([(4, 2), (4, 5)], told);
    }

    [Theory]
    [InlineData("ls\r", "ls\r\n", "ls\n")]
    [InlineData("lx\u007fs\r\n", "lx\b \bs\r\n", "ls\n")]                  // backspace; CR LF is one Enter
    [InlineData("rm -rf /data  \u0017tmp\r", "rm -rf /data  \b \b\b \b\b \b\b \b\b \b\b \b\b \btmp\r\n", "rm -rf tmp\n")]
    [InlineData("abc\u0015pwd\n", "abc\b \b\b \b\b \bpwd\r\n", "pwd\n")]   // Ctrl+U; a lone LF ends the line too
    [InlineData("l\u001b[D\u001bOAs\u0003\r", "ls\r\n", "ls\n")]          // arrows and Ctrl+C are dropped
    [InlineData("\u007f😀\u007f!\r", "😀\b \b\b \b!\r\n", "!\n")]             // a character of two UTF-16 units goes whole
    [InlineData("echo", "echo", "")]                                         // nothing leaves before Enter
    public void LocalLineDiscipline_EditsTheLineAndSendsItOnEnter(string typed, string echo, string toDevice)
    {
        var input = new LocalLineDiscipline().Process(Encoding.UTF8.GetBytes(typed));
        Assert.Equal(echo, input.Echo);
        Assert.Equal(toDevice, Encoding.UTF8.GetString(input.ToDevice));
    }

    [Fact]
    public void LocalLineDiscipline_KeepsTheLineAcrossKeystrokesUntilReset()
    {
        var line = new LocalLineDiscipline();
        line.Process("ec"u8);
        Assert.Equal("echo\n", Encoding.UTF8.GetString(line.Process("ho\r"u8).ToDevice));
        line.Process("stale"u8);
        line.Reset();
        Assert.Equal("id\n", Encoding.UTF8.GetString(line.Process("id\r"u8).ToDevice));
    }
}
