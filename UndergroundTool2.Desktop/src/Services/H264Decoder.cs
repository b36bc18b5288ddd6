using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform;
using FFmpeg.AutoGen;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Display;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Turns the screen service's H.264 access units into frames for the screen view.
///
/// This is where FFmpeg is first called, so a missing shared library surfaces here; the
/// failure names the directory the libraries are expected in.
/// </summary>
public sealed unsafe class H264Decoder : IDisposable
{
    /// <summary>
    /// Up to 30 damaged frames in a row are hidden; the 31st and later are drawn.
    /// </summary>
    private const int MaxConcealed = 30;

    private readonly AVCodecContext* _context;
    private readonly AVFrame* _frame;
    private readonly AVPacket* _packet;
    private bool _disposed;

    private int _concealed;

    private H264Decoder(AVCodecContext* context, AVFrame* frame, AVPacket* packet, int width, int height)
    {
        _context = context;
        _frame = frame;
        _packet = packet;
        Width = width;
        Height = height;
    }

    /// <summary>The size of the pictures decoded last; the stream's header size until the first one.</summary>
    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>
    /// Loads FFmpeg and opens an H.264 decoder for the stream's size, primed with the codec
    /// configuration when there is one.
    /// </summary>
    public static H264Decoder Create(DisplayStreamHeader header, ReadOnlySpan<byte> codecConfig)
    {
        EnsureNativesLoadable();

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec is null)
        {
            throw new InvalidOperationException("This FFmpeg build has no H.264 decoder.");
        }

        var context = ffmpeg.avcodec_alloc_context3(codec);
        if (context is null)
        {
            throw new InvalidOperationException("FFmpeg would not allocate a decoder context.");
        }

        AVFrame* frame = null;
        AVPacket* packet = null;
        try
        {
            context->width = header.Width;
            context->height = header.Height;

            // Low delay: each frame leaves the decoder as soon as it is decoded.
            context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;

            // A single decoding thread keeps frame threading from holding frames back, which would
            // undo the low-delay flag.
            context->thread_count = 1;

            if (!codecConfig.IsEmpty)
            {
                // FFmpeg frees extradata with its own allocator and expects it padded, so it
                // comes from av_mallocz rather than a .NET array.
                var extradata = (byte*)ffmpeg.av_mallocz((ulong)(codecConfig.Length + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE));
                if (extradata is null)
                {
                    throw new InvalidOperationException("FFmpeg would not allocate room for the codec configuration.");
                }

                codecConfig.CopyTo(new Span<byte>(extradata, codecConfig.Length));
                context->extradata = extradata;
                context->extradata_size = codecConfig.Length;
            }

            var opened = ffmpeg.avcodec_open2(context, codec, null);
            if (opened < 0)
            {
                throw new InvalidOperationException($"FFmpeg refused to open the H.264 decoder ({Describe(opened)}).");
            }

            frame = ffmpeg.av_frame_alloc();
            packet = ffmpeg.av_packet_alloc();
            if (frame is null || packet is null)
            {
                throw new InvalidOperationException("FFmpeg would not allocate the decoder's frame buffers.");
            }

            return new H264Decoder(context, frame, packet, header.Width, header.Height);
        }
        catch
        {
            // Freeing a null frame or packet pointer is a no-op, so this is correct whichever
            // allocation failed.
            ffmpeg.av_packet_free(&packet);
            ffmpeg.av_frame_free(&frame);

            ffmpeg.avcodec_free_context(&context);
            throw;
        }
    }

    /// <summary>
    /// Decodes one access unit and draws whatever frames it completed.
    /// </summary>
    /// <returns>Whether a frame was drawn; <c>false</c> when the decoder needs more input first.</returns>
    public bool TryDecode(ReadOnlySpan<byte> accessUnit, ILockedFramebuffer target)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        fixed (byte* data = accessUnit)
        {
            _packet->data = data;
            _packet->size = accessUnit.Length;
            // One packet can complete several frames, so the receive loop below drains all of
            // them.
            var sent = ffmpeg.avcodec_send_packet(_context, _packet);

            // The packet points into pinned managed memory, so it is detached right away.
            _packet->data = null;
            _packet->size = 0;

            // EAGAIN and invalid data drop this packet; the decoder goes on with the next one.
            if (sent < 0 && sent != ffmpeg.AVERROR(ffmpeg.EAGAIN) && sent != ffmpeg.AVERROR_INVALIDDATA)
            {
                throw new InvalidOperationException($"The decoder rejected a frame ({Describe(sent)}).");
            }
        }

        var drew = false;
        // The loop only exits by returning on EAGAIN or EOF or by throwing.
        while (true)
        {
            var received = ffmpeg.avcodec_receive_frame(_context, _frame);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF)
            {
                // EAGAIN is the normal end of a burst — the decoder wants another packet.
                return drew;
            }

            if (received < 0)
            {
                throw new InvalidOperationException($"The decoder failed to produce a frame ({Describe(received)}).");
            }

            // A new codec configuration may have changed the size (the handset rotated), so the
            // size is the picture's own rather than the header's.
            Width = _frame->width;
            Height = _frame->height;

            // A skipped frame still counts as received; drew stays false if every frame was
            // skipped.
            if (!ShouldSkip())
            {
                Present(target);
                drew = true;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The fields are readonly, so copies are passed to the free calls that set their argument
        // to null.
        var frame = _frame;
        var packet = _packet;
        ffmpeg.av_packet_free(&packet);
        ffmpeg.av_frame_free(&frame);

        var context = _context;
        ffmpeg.avcodec_free_context(&context);
    }

    /// <summary>
    /// Points FFmpeg at the vendored libraries when their directory exists, otherwise at the
    /// system's, and calls into them once so a missing library fails here with a clear message.
    /// </summary>
    private static void EnsureNativesLoadable()
    {
        // An empty RootPath leaves library lookup to the system's default search.
        ffmpeg.RootPath = Directory.Exists(AppPaths.FFmpegDirectory) ? AppPaths.FFmpegDirectory : string.Empty;

        // P/Invoke resolution is lazy, so one call into each library proves it can be used.
        try
        {
            ffmpeg.av_version_info();
            ffmpeg.avcodec_version();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or NotSupportedException)
        {
            throw new InvalidOperationException(Missing, ex);
        }
    }

    private static string Missing => $"""
        The FFmpeg libraries the screen view decodes with could not be loaded. They are vendored per OS under '{AppPaths.FFmpegDirectory}', which is missing or incomplete here, and no matching set is installed on this system either. FFmpeg 7.1 is required (avcodec {ffmpeg.LibraryVersionMap["avcodec"]}, avutil {ffmpeg.LibraryVersionMap["avutil"]}). See the repository README.
        """;

    /// <summary>
    /// Whether this frame carries decode errors or is flagged corrupt and should not reach the
    /// window. After <see cref="MaxConcealed"/> such frames in a row they are shown anyway, so a
    /// damaged stream does not freeze the picture.
    /// </summary>
    private bool ShouldSkip()
    {
        if (_frame->decode_error_flags == 0 && (_frame->flags & ffmpeg.AV_FRAME_FLAG_CORRUPT) == 0)
        {
            _concealed = 0;
            return false;
        }

        _concealed++;
        // The counter keeps growing past the limit, so after 30 bad frames every further bad frame
        // is shown until a clean one resets it.
        return _concealed <= MaxConcealed;
    }

    /// <summary>
    /// Draws the current frame into the window's bitmap, converting YUV 4:2:0 to BGRA as it
    /// writes, with the matrix the frame's colour space and range call for.
    /// </summary>
    private void Present(ILockedFramebuffer target)
    {
        var pixelFormat = (AVPixelFormat)_frame->format;
        if (pixelFormat != AVPixelFormat.AV_PIX_FMT_YUV420P && pixelFormat != AVPixelFormat.AV_PIX_FMT_YUVJ420P)
        {
            throw new InvalidOperationException($"The decoder produced {pixelFormat}, which the screen view cannot draw.");
        }

        // Clipping to the smaller of frame and bitmap avoids writing past the bitmap when the
        // stream size changes.
        var width = Math.Min(_frame->width, target.Size.Width);
        var height = Math.Min(_frame->height, target.Size.Height);

        var matrix = YuvMatrix.For(_frame->colorspace, _frame->color_range, pixelFormat);
        var luma = (nint)_frame->data[0];
        var chromaU = (nint)_frame->data[1];
        var chromaV = (nint)_frame->data[2];
        var lumaStride = _frame->linesize[0];
        var uStride = _frame->linesize[1];
        var vStride = _frame->linesize[2];
        var destination = target.Address;
        var destinationStride = target.RowBytes;

        // Rows are independent, so they are converted in parallel.
        Parallel.For(0, height, y =>
        {
            // Each plane is strided separately: YUV420P's chroma is half the luma in both
            // directions.
            var lumaRow = (byte*)(luma + (nint)y * lumaStride);
            // Rows 0 and 1 share chroma row 0, rows 2 and 3 share row 1, and so on.
            var uRow = (byte*)(chromaU + (nint)(y / 2) * uStride);
            var vRow = (byte*)(chromaV + (nint)(y / 2) * vStride);
            var destinationRow = (byte*)(destination + (nint)y * destinationStride);

            for (var x = 0; x < width; x++)
            {
                // Video-range white: 298 * (235 - 16) = 65262, and Clamp gives (65262 + 128) >> 8
                // = 255.
                var lum = matrix.YScale * (lumaRow[x] - matrix.YOffset);
                // Chroma is centred on 128, so a sample of 128 adds no colour.
                var u = uRow[x / 2] - 128;
                var v = vRow[x / 2] - 128;

                // Bytes are written in B, G, R, A order, matching a BGRA bitmap.
                destinationRow[x * 4 + 0] = Clamp(lum + matrix.BU * u);
                destinationRow[x * 4 + 1] = Clamp(lum - matrix.GU * u - matrix.GV * v);
                destinationRow[x * 4 + 2] = Clamp(lum + matrix.RV * v);

                // Opaque.
                destinationRow[x * 4 + 3] = 255;
            }
        });
    }

    /// <summary>
    /// <c>(weighted + 128) &gt;&gt; 8</c>, which rounds to nearest because every weighted term
    /// is scaled by 256, clamped to a byte at both ends.
    /// </summary>
    private static byte Clamp(int weighted) => (byte)Math.Clamp((weighted + 128) >> 8, 0, 255);

    private static string Describe(int error)
    {
        // If av_strerror cannot describe the code, the numeric error is shown instead.
        var buffer = stackalloc byte[1024];
        return ffmpeg.av_strerror(error, buffer, 1024) == 0
            ? Marshal.PtrToStringAnsi((IntPtr)buffer) ?? error.ToString()
            : error.ToString();
    }

    /// <summary>The coefficients that turn one YUV sample into a BGRA pixel.</summary>
    /// <param name="YScale">Luma's scale: 298 for video range, 256 for full.</param>
    /// <param name="YOffset">The luma value that means black: 16 for video range, 0 for full.</param>
    /// <param name="RV">Red's weight for V.</param>
    /// <param name="GU">Green's weight for U.</param>
    /// <param name="GV">Green's weight for V.</param>
    /// <param name="BU">Blue's weight for U.</param>
    /// <remarks>All are scaled by 256.</remarks>
    private readonly record struct YuvMatrix(int YScale, int YOffset, int RV, int GU, int GV, int BU)
    {
        // Limited range (studio swing): Y spans 16-235 and the chroma 16-240, so every
        // coefficient is the full-range one scaled up by the range ratio.
        private static YuvMatrix Limited601 => new(298, 16, 409, 100, 208, 516);

        /// <summary>
        /// Same layout as Limited601, with the BT.709 weights.
        /// </summary>
        private static YuvMatrix Limited709 => new(298, 16, 459, 55, 136, 541);

        private static YuvMatrix Full601 => new(256, 0, 359, 88, 183, 454);

        private static YuvMatrix Full709 => new(256, 0, 403, 48, 120, 475);

        /// <summary>
        /// Picks by the frame's own <c>colorspace</c>: BT.709 or otherwise BT.601. Full range is
        /// taken from the frame's <c>color_range</c> or a YUVJ420P pixel format.
        /// </summary>
        public static YuvMatrix For(AVColorSpace colorspace, AVColorRange range, AVPixelFormat format)
        {
            var full = range == AVColorRange.AVCOL_RANGE_JPEG
                || format == AVPixelFormat.AV_PIX_FMT_YUVJ420P;

            // Any colorspace other than BT.709, including an unspecified one, is decoded as
            // BT.601.
            return (full, colorspace == AVColorSpace.AVCOL_SPC_BT709) switch
            {
                (false, false) => Limited601,
                (false, true) => Limited709,
                (true, false) => Full601,
                (true, true) => Full709,
            };
        }
    }
}
