using System.Buffers;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Reads one complete text message from what may have arrived in several fragments, also enforcing a frame limit — a bounded accumulation is the client's own protection against a gateway that does not stay within it.
/// </summary>
internal static class CloudWebSocketFrames
{
	private const int ReceiveBufferBytes = 4096;

	/// <summary>The failure a closed socket stands for: the gateway's own close description when it gave one, otherwise <paramref name="fallback"/>, carrying the close code when it is one the gateway defines.</summary>
	public static CloudGatewayException CloseFault(WebSocket socket, string fallback)
	{
		var reason = string.IsNullOrWhiteSpace(socket.CloseStatusDescription) ? fallback : socket.CloseStatusDescription;
		// A close status the CloudCloseCode enum does not define still produces a fault, only
		// without a code, so callers never see an undefined enum value.
		return socket.CloseStatus is { } status && Enum.IsDefined((CloudCloseCode)status)
			? new CloudGatewayException(reason, (CloudCloseCode)status)
			: new CloudGatewayException(reason);
	}

	/// <summary>The message is copied out before returning because the buffer the data arrived in is returned to the pool as the method returns.</summary>
	/// <returns>The complete message, or <see langword="null"/> when the gateway closed it. Bytes rather than a decoded string, so decoding happens in exactly one place however the payload arrived.</returns>
	public static async Task<byte[]?> ReadTextAsync(WebSocket socket, int maxBytes, CancellationToken cancellationToken)
	{
		var buffer = ArrayPool<byte>.Shared.Rent(ReceiveBufferBytes);
		try
		{
			using var message = new MemoryStream();
			ValueWebSocketReceiveResult received;
			do
			{
				// Each receive is limited to the first ReceiveBufferBytes, because a rented array
				// can be longer than the size asked for.
				received = await socket.ReceiveAsync(buffer.AsMemory(0, ReceiveBufferBytes), cancellationToken).ConfigureAwait(false);
				// A close that arrives partway through a message throws away the fragments already
				// read, and null is returned instead of a truncated message.
				if (received.MessageType == WebSocketMessageType.Close)
				{
					return null;
				}
				if (received.MessageType == WebSocketMessageType.Binary)
				{
					throw new CloudGatewayException("The gateway sent binary where the protocol says text.");
				}
				// The check runs before the write, so the stream never holds more than maxBytes.
				// For example, with a maxBytes of 8192, two full 4096-byte fragments fit, and one
				// more byte fails.
				if (message.Length + received.Count > maxBytes)
				{
					throw new CloudGatewayException($"The gateway sent a frame larger than {maxBytes} bytes.");
				}
				message.Write(buffer.AsSpan(0, received.Count));
			}
			while (!received.EndOfMessage);
			return message.ToArray();
		}
		finally
		{
			// The buffer goes back to the pool on every exit, including close, a thrown fault and
			// cancellation.
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}
}

/// <remarks>
/// The connected socket is returned rather than shared, because per-session sockets are what let a heartbeat and the device stream run beside each other so long as each one sends only from the session that owns its socket.
/// </remarks>
public sealed class ClientWebSocketFactory : ICloudWebSocketFactory
{
	/// <summary>Pings the gateway so that a retained-but-dead socket is discovered.</summary>
	public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);

	/// <summary>How long a keep-alive ping may wait for its reply before the socket is considered dead.</summary>
	public static readonly TimeSpan KeepAliveTimeout = KeepAliveInterval;

	/// <summary>
	/// A timeout equal to the interval means a dead peer is found within about one minute: a
	/// 30-second wait before the ping plus 30 seconds for the reply.
	/// </summary>
	internal static ClientWebSocket Create() => new()
	{
		Options =
		{
			KeepAliveInterval = KeepAliveInterval,
			KeepAliveTimeout = KeepAliveTimeout
		}
	};

	public async Task<WebSocket> ConnectAsync(Uri uri, CancellationToken cancellationToken = default)
	{
		var socket = Create();
		try
		{
			await socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// There is no close handshake for an attempt that never connected, so disposing is how the failed attempt's socket is released.
			socket.Dispose();
			throw;
		}
		// Ownership passes to the caller, which has to close and dispose the socket.
		return socket;
	}
}
