// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Globalization;
using System.Net;
using System.Text;
using AdvancedSharpAdbClient.Exceptions;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient;

public interface IAdbSocket : IDisposable
{
    ITcpSocket Socket { get; }

    /// <summary>Switches this connection to the device: <c>host:transport:&lt;serial&gt;</c>, then OKAY.</summary>
    Task SetDeviceAsync(DeviceData device, CancellationToken cancellationToken = default);

    /// <summary>Sends the request as 4 lowercase hex digits of its UTF-8 length, then the text.</summary>
    Task SendAdbRequestAsync(string request, CancellationToken cancellationToken = default);

    /// <summary>Reads OKAY, or FAIL and its message, which is thrown as <see cref="AdbException"/>.</summary>
    Task<AdbResponse> ReadAdbResponseAsync(CancellationToken cancellationToken = default);
}

/// <summary>A connection to the adb server speaking its smart-socket protocol.</summary>
public sealed class AdbSocket : IAdbSocket
{
    /// <summary>Set by the endpoint constructor: the connection is made on first use, not in the constructor.</summary>
    private EndPoint? endPoint;

    public AdbSocket(ITcpSocket socket) => Socket = socket;

    public AdbSocket(EndPoint endPoint) : this(new TcpSocket()) => this.endPoint = endPoint;

    public ITcpSocket Socket { get; }

    public async Task SetDeviceAsync(DeviceData device, CancellationToken cancellationToken = default)
    {
        await SendAdbRequestAsync($"host:transport:{device.Serial}", cancellationToken).ConfigureAwait(false);
        await ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SendAdbRequestAsync(string request, CancellationToken cancellationToken = default)
    {
        byte[] text = Encoding.UTF8.GetBytes(request);
        byte[] frame = [.. Encoding.ASCII.GetBytes(text.Length.ToString("x4", CultureInfo.InvariantCulture)), .. text];
        Stream stream = await GetStreamAsync(cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AdbResponse> ReadAdbResponseAsync(CancellationToken cancellationToken = default)
    {
        Stream stream = await GetStreamAsync(cancellationToken).ConfigureAwait(false);
        string status = await ReadTextAsync(stream, 4, cancellationToken).ConfigureAwait(false);
        return status switch
        {
            "OKAY" => new AdbResponse(true, string.Empty),
            "FAIL" => throw new AdbException(await ReadStringAsync(stream, cancellationToken).ConfigureAwait(false)),
            _ => throw new AdbException($"unexpected response from the adb server: '{status}'"),
        };
    }

    /// <summary>Reads a length-prefixed string (4 hex digits, then that many bytes).</summary>
    internal async Task<string> ReadStringAsync(CancellationToken cancellationToken = default)
        => await ReadStringAsync(await GetStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);

    internal static async Task<string> ReadStringAsync(Stream stream, CancellationToken cancellationToken)
    {
        string length = await ReadTextAsync(stream, 4, cancellationToken).ConfigureAwait(false);
        return await ReadTextAsync(stream, int.Parse(length, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads exactly <paramref name="count"/> bytes; a closed connection throws <see cref="EndOfStreamException"/>.</summary>
    private static async Task<string> ReadTextAsync(Stream stream, int count, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(buffer);
    }

    private async Task<Stream> GetStreamAsync(CancellationToken cancellationToken)
    {
        if (endPoint is { } target)
        {
            endPoint = null;
            await Socket.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
        }
        return Socket.GetStream();
    }

    public void Dispose() => Socket.Dispose();
}
