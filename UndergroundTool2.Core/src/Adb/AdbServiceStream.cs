using System.Net;
using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.Exceptions;
using AdvancedSharpAdbClient.Models;

namespace UndergroundTool2.Core.Adb;

/// <summary>
/// An ADB socket speaking a named service rather than "host:" -- the
/// <c>sync:</c> file protocol, <c>tcp:</c> and <c>shell:</c> streams. The
/// service is entered once and its stream handed to whatever speaks it.
/// </summary>
public sealed class AdbServiceStream : IDisposable
{
	readonly AdbSocket _socket;

	AdbServiceStream(AdbSocket socket, Stream stream)
	{
		_socket = socket;
		Stream = stream;
	}

	public Stream Stream { get; }

	public static async Task<AdbServiceStream> OpenAsync(
		EndPoint adbServerEndPoint, string serial, string service,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(serial);

		var tcp = new TcpSocket();
		// Until the AdbSocket wraps it, the TcpSocket is owned here alone, so a failed connect
		// disposes it before rethrowing.
		try
		{
			await tcp.ConnectAsync(adbServerEndPoint, cancellationToken).ConfigureAwait(false);
			// Requests and replies are short frames exchanged one at a time, which Nagle's delay
			// would only hold back.
			tcp.Socket.NoDelay = true;
		}
		catch
		{
			tcp.Dispose();
			throw;
		}

		// From here the AdbSocket owns the TCP socket, and disposing it closes both.
		var socket = new AdbSocket(tcp);
		try
		{
			// The transport is switched to this serial first, so the service request reaches the
			// device rather than the server.
			await socket.SetDeviceAsync(new DeviceData { Serial = serial }, cancellationToken)
				.ConfigureAwait(false);

			try
			{
				await socket.SendAdbRequestAsync(service, cancellationToken).ConfigureAwait(false);
				await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (AdbException adbException)
			{
				// The server said: no such thing to open. Surfaced as its own
				// exception so a caller can recognise it; the rest of ADB (connection
				// refused, timeout) are not this and are left to propagate.
				throw new AdbServiceRefusedException(service, adbException);
			}

			// The stream belongs to the socket and is usable only until Dispose.
			return new AdbServiceStream(socket, socket.Socket.GetStream());
		}
		catch
		{
			socket.Dispose();
			throw;
		}
	}

	public void Dispose() => _socket.Dispose();
}

/// <summary>
/// The ADB server would not open the service. A particular refusal and
/// answered truthfully -- distinct from a connection that failed.
/// </summary>
public sealed class AdbServiceRefusedException(string service, Exception inner)
	: Exception("The service is not available: " + service, inner)
{
	public string Service { get; } = service;

	/// <summary>The server's own wording, for logging the cause.</summary>
	public string? AdbMessage { get; } = inner?.Message;
}
