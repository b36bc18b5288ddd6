namespace UndergroundTool2.Core.Adb;

/// <summary>The surface layout of a text file's bytes, which the editor preserves.</summary>
///
/// <param name="HasBom">The file starts with a byte-order mark for this encoding.</param>
/// <param name="UsesCrLf">Every line ending is CRLF (a mix is treated as LF).</param>
/// <param name="EndsWithNewline">The last line is terminated.</param>
public sealed record TextFormat(bool HasBom, bool UsesCrLf, bool EndsWithNewline)
{
    /// <summary>What a new file is saved with: no BOM, LF line endings, no trailing newline.</summary>
    public static TextFormat NewFile { get; } = new(HasBom: false, UsesCrLf: false, EndsWithNewline: false);
}

/// <summary>A decoded text file: its content, what it is encoded as, and whether it can be saved.</summary>
///
/// <param name="Text">The content, with every line ending as LF.</param>
/// <param name="Format">How the bytes are laid out, to write them back the same way.</param>
/// <param name="NotEditable">Why the file cannot be saved, or <see langword="null"/> when it can.</param>
public sealed record DecodedText(string Text, TextFormat Format, NotEditableReason? NotEditable);
