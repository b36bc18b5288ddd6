using System.Net;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Core.Display;

/// <summary>
/// The live path to a device's screen: one socket, opened by doorbell, which carries the stream from
/// the first byte to the last.
/// </summary>
public sealed class DisplaySession : IDisposable
{
    /// <summary>The doorbell the opener dials.</summary>
    public const string ServiceName = "gateway:display";

    /// <summary>No frame inside this long means the link under the session is gone, and <c>onStalled</c> is called.</summary>
    internal TimeSpan StallAfter { get; set; } = TimeSpan.FromSeconds(5);

    private readonly AdbServiceStream _stream;
    private readonly DisplayStreamReader _reader;

    private DisplaySession(AdbServiceStream stream, DisplayStreamReader reader, DisplayStreamHeader header)
    {
        _stream = stream;
        _reader = reader;
        Header = header;
    }

    /// <summary>The dimensions the encoder is filling. Known before the first frame is read.</summary>
    public DisplayStreamHeader Header { get; }

    /// <param name="adbServerEndPoint">The host's local adb server.</param>
    public static async Task<DisplaySession> OpenAsync(EndPoint adbServerEndPoint, string serial, CancellationToken cancellationToken = default)
    {
        AdbServiceStream stream;
        try
        {
            stream = await AdbServiceStream.OpenAsync(adbServerEndPoint, serial, ServiceName, cancellationToken).ConfigureAwait(false);
        }
        // The agent decides before any bytes flow, and the wire makes no distinction between a device
        // that will not share its screen and one too old to have one — the reply is the same "closed".
        catch (AdbServiceRefusedException ex)
        {
            // Refusal arrives before any stream exists, so there is nothing to dispose on this
            // path.
            throw new ScreenCaptureRefusedException(
                "This device would not show its screen. Screen capture has to be allowed by the owner on the handset, " +
                "and an agent too old to offer a screen at all refuses in exactly the same way.", ex);
        }

        try
        {
            var reader = new DisplayStreamReader(stream.Stream);
            var header = await reader.ReadHeaderAsync(cancellationToken).ConfigureAwait(false);
            // A null header means the stream closed cleanly before its first byte; a partial
            // header throws from the reader instead.
            if (header is null)
            {
                // Ambiguous: the handset may have no encoder at all, or capture may have been revoked
                // before the first frame, so the words have to cover both.
                throw new CloudGatewayException(
                    "This device accepted the screen request and then closed it without sending anything. " +
                    "Either the handset cannot produce a video stream at all, or permission to share the screen went away " +
                    "before the first frame. Ask the owner to allow sharing again on the handset. The connection itself is fine.");
            }
            return new DisplaySession(stream, reader, header);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <param name="onStalled">Called when nothing has arrived for <see cref="StallAfter"/>; the read is
    /// then awaited to its end.</param>
    public async Task<DisplayFrame?> ReadFrameAsync(Action onStalled, CancellationToken cancellationToken = default)
    {
        var read = _reader.ReadFrameAsync(cancellationToken);
        try
        {
            // The stall timeout abandons the wait, not the read: the same read task is awaited
            // again below, so no frame bytes are lost or split between two reads.
            return await read.WaitAsync(StallAfter, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            onStalled();
        }

        // After a stall this waits with no bound; cancellation is honoured only through the token
        // already passed to the reader.
        return await read.ConfigureAwait(false);
    }

    /// <summary>
    /// The reader shares this stream, so disposing it also ends any read in progress.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
