using System.Text;

namespace UndergroundTool2.Core.Adb;

/// <summary>
/// Decides whether a file's content may be edited, and how to carry its formatting across the
/// edit. A file is editable only when it is text: UTF-8 with no NUL bytes, and no larger than
/// <see cref="MaxBytes"/>.
///
/// The format travels with the file so saving it back does not invent changes. A byte-order mark,
/// CRLF line endings and a final newline are kept as they were read.
/// </summary>
public static class EditableText
{
    /// <summary>Far larger than any app settings file.</summary>
    public const int MaxBytes = 256 * 1024;

    private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

    /// <summary>UTF-8 that refuses malformed input rather than substituting U+FFFD and editing that quietly.</summary>
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static DecodedText Decode(ReadOnlySpan<byte> bytes)
    {
        // A NUL byte is taken as binary before the size test, so a large binary file reports
        // Binary rather than TooLarge, and shows no text at all.
        if (bytes.Contains((byte)0))
            return new DecodedText(string.Empty, TextFormat.NewFile, NotEditableReason.Binary);
        if (bytes.Length > MaxBytes)
            return ReadOnly(bytes, NotEditableReason.TooLarge);

        // The BOM is stripped before decoding so it never reaches the editor, and Encode puts it
        // back only when HasBom is set.
        bool hasBom = bytes.StartsWith(Bom);
        string text;
        try
        {
            text = Strict.GetString(hasBom ? bytes[Bom.Length..] : bytes);
        }
        catch (DecoderFallbackException)
        {
            return ReadOnly(bytes, NotEditableReason.NotUtf8);
        }

        // Line endings are judged by the first newline alone: "a\r\nb\nc" counts as CRLF, and a
        // file whose first byte is '\n' counts as LF.
        bool crLf = text.IndexOf('\n') is > 0 and var i && text[i - 1] == '\r';
        if (crLf) text = text.Replace("\r\n", "\n", StringComparison.Ordinal);

        bool endsWithNewline = text.EndsWith('\n');
        // Only one final newline is removed, so "x\n\n" edits as "x\n" and saves back as "x\n\n".
        if (endsWithNewline) text = text[..^1];

        return new DecodedText(text, new TextFormat(hasBom, crLf, endsWithNewline), null);
    }

    public static byte[] Encode(string text, TextFormat format)
    {
        string body = format.EndsWithNewline ? text + "\n" : text;
        // Any CRLF the edited text already holds is folded to LF first, so converting to CRLF
        // never yields "\r\r\n".
        if (format.UsesCrLf) body = body.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
        byte[] encoded = Strict.GetBytes(body);
        return format.HasBom ? [.. Bom, .. encoded] : encoded;
    }

    private static DecodedText ReadOnly(ReadOnlySpan<byte> bytes, NotEditableReason reason) =>
        // Loose on read: the person still sees the file, with the replacement characters where the
        // bytes were not text.
        new(Encoding.UTF8.GetString(bytes), TextFormat.NewFile, reason);
}
