// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Net;
using System.Net.Sockets;

namespace AdvancedSharpAdbClient;

public interface ITcpSocket : IDisposable
{
    Socket Socket { get; }

    Task ConnectAsync(EndPoint endPoint, CancellationToken cancellationToken = default);

    /// <summary>The one unbuffered stream over the socket; disposing the socket closes it.</summary>
    Stream GetStream();
}

/// <summary>A plain TCP connection.</summary>
public sealed class TcpSocket : ITcpSocket
{
    private NetworkStream? stream;

    public Socket Socket { get; } = new(SocketType.Stream, ProtocolType.Tcp);

    public Task ConnectAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        => Socket.ConnectAsync(endPoint, cancellationToken).AsTask();

    public Stream GetStream() => stream ??= new NetworkStream(Socket, ownsSocket: true);

    public void Dispose()
    {
        stream?.Dispose();
        Socket.Dispose();
    }
}
