using System.Buffers.Binary;
using System.Text;

namespace UndergroundTool2.Core.Display;

/// <summary>
/// Stream geometry announced by the display capture app's header.
/// </summary>
public sealed record DisplayStreamHeader(string Codec, int Width, int Height);

/// <summary>
/// One encoded access unit from the stream. <paramref name="IsCodecConfig"/> marks the codec
/// configuration record the decoder must be configured with before any frames are fed.
/// </summary>
public sealed record DisplayFrame(
    bool IsCodecConfig,
    bool IsKeyFrame,
    long PresentationTimeUs,
    byte[] Payload);

/// <summary>
/// Reads a device's screen out of the gateway's display channel: a metadata block (codec, width,
/// height) followed by length-prefixed encoded frames.
/// </summary>
public sealed class DisplayStreamReader
{
    private readonly Stream _stream;

    /// <summary>Read from the start of a stream: the agent writes the metadata block before anything else.</summary>
    public DisplayStreamReader(Stream stream) => _stream = stream;

    /// <summary>The only codec the display channel carries.</summary>
    private const string H264 = "h264";

    /// <summary>
    /// Upper bound on a single encoded frame before allocating for it. A hostile peer could otherwise
    /// claim gigabytes.
    /// </summary>
    private const int MaxFrameBytes = 8 * 1024 * 1024;

    /// <summary>Flags occupy the top two bits of the header word; the remaining sixty-two are microseconds.</summary>
    private const ulong CodecConfigFlag = 1UL << 63;
    private const ulong KeyFrameFlag    = 1UL << 62;
    private const ulong PresentationTimeMask = (1UL << 62) - 1;
    private const int HeaderBytes      = 4 + 4 + 4;          // codec id, width, height
    private const int FrameHeaderBytes = 8 + 4;              // micros+flags, length

    /// <summary>
    /// Reads the metadata block. Returns null only when the stream ended before it began; a stream that
    /// ends part-way through it is malformed rather than empty.
    /// </summary>
    public async Task<DisplayStreamHeader?> ReadHeaderAsync(CancellationToken cancellationToken = default)
    {
        var header = new byte[HeaderBytes];
        var read = await _stream.ReadAtLeastAsync(header, HeaderBytes, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        if (read < HeaderBytes)
        {
            throw new EndOfStreamException("The display stream ended part-way through its metadata block.");
        }

        // Exactly four ASCII bytes are compared, so a codec id is matched in full and
        // case-sensitively.
        var codec = Encoding.ASCII.GetString(header, 0, 4);
        if (!string.Equals(codec, H264, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The display stream announced codec '{codec}', which this build cannot play.");
        }

        var width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8, 4));
        // Both sides must fall in 1 to 8192; a zero, negative or oversized size is rejected before
        // any caller scales against it.
        if (width <= 0 || width > 8192 || height <= 0 || height > 8192)
        {
            throw new InvalidDataException($"The display stream announced an unusable size ({width}x{height}).");
        }

        return new DisplayStreamHeader(codec, width, height);
    }

    /// <summary>
    /// Reads one frame. Returns null at a clean end-of-stream.
    /// </summary>
    public async Task<DisplayFrame?> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        var header = new byte[FrameHeaderBytes];
        var read = await _stream.ReadAtLeastAsync(header, FrameHeaderBytes, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        if (read < FrameHeaderBytes)
        {
            throw new EndOfStreamException("The display stream ended part-way through a frame header.");
        }

        var timeAndFlags = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(0, 8));
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8, 4));
        // The length is checked before allocating, so a declared length of zero, a negative one or
        // anything over 8 MiB throws without allocating memory.
        if (length <= 0 || length > MaxFrameBytes)
        {
            throw new InvalidDataException($"The display stream declared a {length}-byte frame.");
        }

        var payload = new byte[length];
        // Unlike the header, a payload cut short throws, because a frame that has been started can
        // never end cleanly.
        await _stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);

        return new DisplayFrame(
            IsCodecConfig: (timeAndFlags & CodecConfigFlag) != 0,
            IsKeyFrame: (timeAndFlags & KeyFrameFlag) != 0,
            PresentationTimeUs: (long)(timeAndFlags & PresentationTimeMask),
            Payload: payload);
    }
}
