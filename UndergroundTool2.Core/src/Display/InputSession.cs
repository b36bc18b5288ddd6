using System.Buffers.Binary;
using System.Net;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Core.Display;

/// <summary>
/// The live path to a device's input: one socket the host opens toward the device and holds, carrying
/// small messages to the device's accessibility service — taps, scrolls, text and global actions — and
/// receiving one in the other direction when something about the device changes.
///
/// It sits beside <see cref="DisplaySession"/> rather than inside it because a dropped message here is
/// one gesture lost, where a dropped frame in the display channel corrupts that channel's every later diff.
/// </summary>
public sealed class InputSession : IDisposable
{
    /// <summary>The doorbell the opener dials.</summary>
    public const string ServiceName = "gateway:input";

    private readonly AdbServiceStream _stream;
    /// <summary>
    /// One permit: concurrent sends must not interleave their bytes on the shared socket.
    /// </summary>
    private readonly SemaphoreSlim _writing = new(1, 1);
    private readonly CancellationTokenSource _reading = new();
    /// <summary>Hello is several fields wide, so it is read and replaced whole under this.</summary>
    private readonly Lock _helloLock = new();
    private InputHello _hello;

    private InputSession(AdbServiceStream stream, InputHello hello)
    {
        _stream = stream;
        Hello = hello;
        // The listener starts only after the hello has been read, so the two never race for the
        // first message; the task is not awaited, and its exceptions are swallowed inside.
        ListenAsync(_reading.Token);
    }

    /// <summary>What the device said about itself, updated in place when it re-speaks — see the type.</summary>
    public InputHello Hello
    {
        get { lock (_helloLock) return _hello; }
        private set { lock (_helloLock) _hello = value; }
    }

    /// <summary>Raised on the reader's thread when the device re-speaks. Subscribers that touch the UI
    /// have to marshal onto its thread themselves.</summary>
    public event EventHandler? CapabilitiesChanged;

    /// <summary>
    /// The device's hello is read before returning, so the caller never scales a gesture against a
    /// screen size it does not have yet.
    /// </summary>
    /// <param name="adbServerEndPoint">The host's local adb server.</param>
    public static async Task<InputSession> OpenAsync(EndPoint adbServerEndPoint, string serial, CancellationToken cancellationToken = default)
    {
        AdbServiceStream stream;
        try
        {
            stream = await AdbServiceStream.OpenAsync(adbServerEndPoint, serial, ServiceName, cancellationToken).ConfigureAwait(false);
        }
        // As with the screen: a device too old to hold the channel open answers no differently from one
        // that refused, so the message has to cover both rather than assert which it was.
        catch (AdbServiceRefusedException ex)
        {
            throw new CloudGatewayException(
                "This device will not accept remote tapping. Its owner has to switch on the Fieldlink " +
                "accessibility service in Android's settings, and an agent too old to offer tapping at all " +
                "refuses in exactly the same way.", ex);
        }

        try
        {
            var hello = await ReadHelloAsync(stream.Stream, cancellationToken).ConfigureAwait(false);
            return new InputSession(stream, hello);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public Task SendTouchAsync(TouchAction action, int frameX, int frameY, int frameWidth, int frameHeight, uint eventMillis, CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.Touch(action, 0, frameX, frameY, frameWidth, frameHeight, eventMillis), cancellationToken);

    /// <summary>
    /// A continuous scroll at the point, in the same frame coordinates as the taps above.
    /// <paramref name="horizontal"/> and <paramref name="vertical"/> are in notches and may be
    /// fractional; see <see cref="Display.InputMessageWriter.Scroll"/> for why they are not whole-count.
    /// </summary>
    public Task SendScrollAsync(int frameX, int frameY, int frameWidth, int frameHeight, double horizontal, double vertical, uint eventMillis, CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.Scroll(frameX, frameY, frameWidth, frameHeight, horizontal, vertical, eventMillis), cancellationToken);

    /// <summary>
    /// Asks the device to prepare for a tap by turning its display on and removing its lock screen.
    /// </summary>
    public Task SendWakeAsync(CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.Wake(), cancellationToken);

    /// <summary>
    /// <paramref name="actionId"/> is a global-action identifier from
    /// <see cref="Display.KnownGlobalActions"/>.
    /// </summary>
    public Task SendActionAsync(int actionId, CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.Action(actionId), cancellationToken);

    /// <summary>
    /// Performs whatever action the device's editable field offers to submit: done, search, go, send,
    /// next, or newline by default.
    /// </summary>
    public Task SendImeActionAsync(CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.ImeAction(), cancellationToken);

    /// <summary>
    /// Commits <paramref name="value"/> as text in the device's focused editable field;
    /// <paramref name="insertAtCursor"/> adds at the cursor rather than replacing.
    /// </summary>
    public Task SendTextAsync(string value, bool insertAtCursor = false, CancellationToken cancellationToken = default) =>
        SendAsync(InputMessageWriter.Text(value, insertAtCursor), cancellationToken);

    /// <summary>
    /// Reads the messages the device sends unasked, so that a re-announcement of its capabilities
    /// reaches <see cref="Hello"/>.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        var header = new byte[InputMessageWriter.HeaderBytes];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await _stream.Stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
                // The flags byte is not read by the listener.
                var type = header[0];
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));

                // A length of zero still allocates an empty body and skips the read, because
                // ReadExactly on an empty buffer is not needed.
                var body = new byte[length];
                if (length > 0)
                {
                    await _stream.Stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
                }

                // A capabilities message shorter than eight bytes is skipped whole, leaving Hello
                // unchanged.
                if (type == InputMessageWriter.TypeCapabilities && length >= 8)
                {
                    // Verbs and Actions are the first eight bytes of the body.
                    Hello = Hello with
                    {
                        Verbs = BinaryPrimitives.ReadUInt32BigEndian(body),
                        Actions = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(4)),
                    };
                    CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
                }
                // Every other type is skipped whole via its length, so adding one later costs an unknown
                // device nothing but the message itself.
            }
        }
        // The session going away while this is parked is its normal end, whether that is Dispose or the
        // device dropping the link; there is nobody above left to tell.
        catch (Exception)
        {
        }
    }

    private async Task SendAsync(byte[] message, CancellationToken cancellationToken)
    {
        // The wait honours cancellation, so a caller can give up while another send holds the
        // socket.
        await _writing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.Stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            await _stream.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writing.Release();
        }
    }

    private static async Task<InputHello> ReadHelloAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[InputMessageWriter.HeaderBytes];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
        // The type and a minimum length are checked before allocating, so a short or foreign first
        // message fails without reading its body.
        if (header[0] != InputMessageWriter.TypeHello || length < InputMessageWriter.HelloBodyBytes)
        {
            throw new CloudGatewayException(
                "This device accepted the remote-tapping channel and then did not introduce itself, so what it will accept is unknown. " +
                "Its agent is answering the service without implementing it.");
        }

        // A hello longer than 24 bytes is read in full, keeping the stream aligned; the extra
        // bytes are ignored.
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        // The magic is checked before any field is trusted.
        if (!body.AsSpan(0, 4).SequenceEqual(InputMessageWriter.Magic))
        {
            throw new CloudGatewayException("The remote-tapping channel opened with something other than this protocol, so nothing sent on it would be understood.");
        }

        return new InputHello(
            ScreenWidth: BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4)),
            ScreenHeight: BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(8)),
            Verbs: BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(12)),
            Actions: BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(16)),
            Rotation: body[20],
            MaxPointers: body[21]);
    }

    public void Dispose()
    {
        // Cancelling first lets the listener leave its loop quietly; disposing the stream then
        // ends any read it has parked.
        _reading.Cancel();
        _stream.Dispose();
        // A send still waiting on the semaphore will throw once it is disposed.
        _writing.Dispose();
        _reading.Dispose();
    }
}
