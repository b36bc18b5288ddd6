using System.Buffers.Binary;
using System.Text;

namespace UndergroundTool2.Core.Display;

/// <summary>The published constants and the message writer for the gateway's input stream.</summary>
public static class InputMessageWriter
{
    public const int TypeHello = 0;
    public const int TypeTouch = 1;
    public const int TypeScroll = 2;
    public const int TypeAction = 3;
    public const int TypeText = 4;
    public const int TypeWake = 6;
    public const int TypeImeAction = 7;
    public const int TypeCapabilities = 129;

    public const int FlagInsertAtCursor = 1 << 0;
    public const int MaxTextBytes = 4096;

    public static ReadOnlySpan<byte> Magic => "inp1"u8;

    /// <summary>Every message starts with type, flags and a big-endian body length.</summary>
    public const int HeaderBytes = 4;
    public const int HelloBodyBytes = 24;

    private const int TouchBodyBytes = 20;
    private const int ScrollBodyBytes = 20;
    private const int ActionBodyBytes = 4;

    public static byte[] Touch(TouchAction action, int pointerId, int x, int y, int frameWidth, int frameHeight, uint eventMillis)
    {
        var message = new byte[HeaderBytes + TouchBodyBytes];
        var body = Envelope(message, TypeTouch, TouchBodyBytes);
        body[0] = (byte)action;
        body[1] = (byte)pointerId;
        // The two bytes after the pointer id are always written as 0xFFFF.
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(2), ushort.MaxValue);
        BinaryPrimitives.WriteInt32BigEndian(body.Slice(4), x);
        BinaryPrimitives.WriteInt32BigEndian(body.Slice(8), y);
        // Frame sizes are cast to 16 bits, so a value above 65535 wraps silently; the display
        // reader caps sizes at 8192.
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(12), (ushort)frameWidth);
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(14), (ushort)frameHeight);
        BinaryPrimitives.WriteUInt32BigEndian(body.Slice(16), eventMillis);
        return message;
    }

    public static byte[] Wake()
    {
        var message = new byte[HeaderBytes];
        Envelope(message, TypeWake, 0);
        return message;
    }

    /// <summary>
    /// <paramref name="horizontal"/> and <paramref name="vertical"/> are in notches and may be
    /// fractional: they travel as 1/256ths of a notch, so a smooth scroll is not rounded away.
    /// </summary>
    public static byte[] Scroll(int x, int y, int frameWidth, int frameHeight, double horizontal, double vertical, uint eventMillis)
    {
        var message = new byte[HeaderBytes + ScrollBodyBytes];
        var body = Envelope(message, TypeScroll, ScrollBodyBytes);
        BinaryPrimitives.WriteInt32BigEndian(body, x);
        BinaryPrimitives.WriteInt32BigEndian(body.Slice(4), y);
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(8), (ushort)frameWidth);
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(10), (ushort)frameHeight);
        BinaryPrimitives.WriteInt16BigEndian(body.Slice(12), Clicks(horizontal));
        BinaryPrimitives.WriteInt16BigEndian(body.Slice(14), Clicks(vertical));
        BinaryPrimitives.WriteUInt32BigEndian(body.Slice(16), eventMillis);
        return message;
    }

    /// <summary>
    /// Example: 1.5 notches becomes 384; anything beyond about ±128 notches is clamped to the short
    /// range rather than wrapping.
    /// </summary>
    private static short Clicks(double notches) =>
        (short)Math.Clamp(Math.Round(notches * 256), short.MinValue, short.MaxValue);

    public static byte[] Text(string value, bool insertAtCursor)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Contains('\0'))
        {
            throw new ArgumentException("Text for a device cannot carry a NUL.", nameof(value));
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        // The 4096-byte cap keeps the body length inside the 16-bit length field of the envelope.
        if (bytes.Length > MaxTextBytes)
        {
            throw new ArgumentException($"Text for a device is at most {MaxTextBytes} bytes of UTF-8; this was {bytes.Length}.", nameof(value));
        }

        var message = new byte[HeaderBytes + bytes.Length];
        var body = Envelope(message, TypeText, bytes.Length, insertAtCursor ? FlagInsertAtCursor : 0);
        bytes.AsSpan().CopyTo(body);
        return message;
    }

    public static byte[] ImeAction()
    {
        var message = new byte[HeaderBytes];
        Envelope(message, TypeImeAction, 0);
        return message;
    }

    public static byte[] Action(int actionId)
    {
        var message = new byte[HeaderBytes + ActionBodyBytes];
        // Only the first two bytes of the four-byte body are written; the rest stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(Envelope(message, TypeAction, ActionBodyBytes), (ushort)actionId);
        return message;
    }

    private static Span<byte> Envelope(Span<byte> message, int type, int bodyBytes, int flags = 0)
    {
        message[0] = (byte)type;
        message[1] = (byte)flags;
        // The body length is a 16-bit field, so every body must stay below 65536 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(message.Slice(2), (ushort)bodyBytes);
        return message.Slice(HeaderBytes);
    }
}
