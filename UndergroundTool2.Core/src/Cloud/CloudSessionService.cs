using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Puts a gateway-held ADB stream in front of the local adb daemon.
/// </summary>
/// <remarks>
/// One session is two stitched-together streams. The loopback listener is the
/// leg adb dials: <c>adb connect 127.0.0.1:&lt;port&gt;</c>, exactly as it would
/// dial a device on the LAN. The data WebSocket is the leg that reaches the
/// device behind the gateway. Bytes are copied between them without
/// interpretation, so the ADB protocol above this layer is unchanged.
/// </remarks>
public sealed class CloudSessionService : ICloudSessionService, IAsyncDisposable
{
	/// <summary>
	/// Longest the loopback listener waits for adb to dial the session.
	/// </summary>
	private static readonly TimeSpan AcceptDeadline = TimeSpan.FromSeconds(30);

	private const int SpliceBufferBytes = 64 * 1024;
	private const int AttachFrameBytes = 4 * 1024;

	/// <summary>
	/// How long a recorded answer is kept after its bridge is gone, so the
	/// dictionary does not grow without bound over a long run.
	/// </summary>
	private const long AnswerLifetimeMs = 60_000;

	private readonly ConcurrentDictionary<string, Bridge> _bridges = new();

	/// <summary>
	/// Sessions whose device answered, keyed by session id, stamped with when.
	/// Stamping lets the map be pruned of entries whose bridge is gone.
	/// </summary>
	private readonly ConcurrentDictionary<string, long> _answeredAt = new(StringComparer.Ordinal);

	private ICloudWebSocketFactory webSocketFactory;
	private ILogger<CloudSessionService> logger;
	private bool _disposed;

	/// <summary>
	/// Creates the service.
	/// </summary>
	/// <param name="webSocketFactory">Opens the data socket.</param>
	/// <param name="logger">Records session lifecycle and data-socket failures.</param>
	public CloudSessionService(ICloudWebSocketFactory webSocketFactory, ILogger<CloudSessionService> logger)
	{
		this.webSocketFactory = webSocketFactory;
		this.logger = logger;
		PumpDrainDeadline = TimeSpan.FromSeconds(5);
	}

	/// <summary>
	/// How long <see cref="StopAsync"/> waits for a bridge's pump to unwind
	/// before giving up and freeing it anyway.
	/// </summary>
	internal TimeSpan PumpDrainDeadline { get; set; }

	/// <inheritdoc/>
	public IReadOnlyList<CloudBridgedSession> Sessions
	{
		get
		{
			var sessions = new List<CloudBridgedSession>();
			sessions.AddRange(_bridges.Values.Select(bridge => bridge.Session));
			return sessions.AsReadOnly();
		}
	}

	/// <inheritdoc/>
	public event EventHandler<CloudBridgedSession>? SessionEnded;

	/// <inheritdoc/>
	public async Task<CloudBridgedSession> StartAsync(CloudGatewayEndpoint endpoint, CloudSessionTicket ticket, CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		// Every failure here has to unwind its own resources.
		TcpListener listener = new(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		CloudBridgedSession session = new(ticket.SessionId, ticket.DeviceId, port);

		WebSocket? socket = null;
		try
		{
			socket = await webSocketFactory.ConnectAsync(CloudProtocol.SessionDataUri(endpoint.BaseUrl), cancellationToken).ConfigureAwait(false);
			await AttachAsync(socket, ticket, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			listener.Stop();
			socket?.Dispose();
			throw;
		}

		Bridge bridge = new(session, listener, socket);
		// The bridge is registered before its pump starts, so a pump that ends at once still finds
		// its own entry to remove.
		_bridges[session.SessionId] = bridge;
		bridge.Start(token => RunAsync(bridge, token));
		logger.LogInformation("Cloud session {SessionId} for {DeviceId} is listening on {Serial}", session.SessionId, session.DeviceId, session.Serial);
		return session;
	}

	/// <inheritdoc/>
	public async Task StopAsync(string sessionId)
	{
		if (!_bridges.TryGetValue(sessionId, out Bridge? bridge))
		{
			return;
		}

		// Claimed before cancelling, so a pump unwinding on its own sees the claim taken, and
		// neither disposes twice nor raises SessionEnded for a session stopped on request.
		bool teardownIsMine = bridge.TryClaimTeardown();
		try
		{
			await bridge.CancelAsync().ConfigureAwait(false);
			try
			{
				// Bounded so a pump stuck in a read that ignores cancellation cannot hold up
				// StopAsync or DisposeAsync for good.
				await bridge.Pump.WaitAsync(PumpDrainDeadline).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				logger.LogWarning("Cloud session {SessionId} did not unwind within {Seconds}s; freeing it anyway", sessionId, PumpDrainDeadline.TotalSeconds);
			}
		}
		finally
		{
			if (teardownIsMine)
			{
				bridge.Dispose();
			}

			// Removed even when the pump timed out, so a stuck bridge never blocks a later
			// StopAsync with the same id.
			_bridges.TryRemove(sessionId, out _);
		}
	}

	/// <inheritdoc/>
	public bool DeviceAnswered(string sessionId)
	{
		return _answeredAt.ContainsKey(sessionId);
	}

	/// <inheritdoc/>
	public async ValueTask DisposeAsync()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		// Keys is a snapshot, so bridges that remove themselves during teardown do not disturb the
		// enumeration.
		await Task.WhenAll(_bridges.Keys.Select(StopAsync)).ConfigureAwait(false);
	}

	private static async Task AttachAsync(WebSocket socket, CloudSessionTicket ticket, CancellationToken cancellationToken)
	{
		var attach = new CloudDataAttach { SessionId = ticket.SessionId, DataToken = ticket.DataToken };
		byte[] message = JsonSerializer.SerializeToUtf8Bytes(attach, CloudProtocol.Json);
		await socket.SendAsync(message.AsMemory(), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);

		// Replies over AttachFrameBytes are not accepted; a null reply means the gateway closed
		// the socket instead of answering.
		byte[]? reply = await CloudWebSocketFrames.ReadTextAsync(socket, AttachFrameBytes, cancellationToken).ConfigureAwait(false);
		if (reply is null)
		{
			throw CloudWebSocketFrames.CloseFault(socket, "The gateway refused the session's data socket.");
		}

		using JsonDocument document = JsonDocument.Parse(reply);
		// Only an explicit "attached" reply lets the session go on; any other type fails
		// StartAsync, which then frees the listener and socket.
		if (CloudProtocol.TypeOf(document.RootElement) != CloudProtocol.AttachedType)
		{
			throw new CloudGatewayException("The gateway did not attach the session's data socket.");
		}
	}

	private async Task RunAsync(Bridge bridge, CancellationToken cancellationToken)
	{
		try
		{
			using TcpClient client = await AcceptAsync(bridge.Listener, cancellationToken).ConfigureAwait(false);
			client.NoDelay = true;
			// Only one adb connection is carried, so the listener is closed once it has served it,
			// and any later dial is refused.
			bridge.Listener.Stop();

			using NetworkStream stream = client.GetStream();
			logger.LogDebug("Cloud session {SessionId} is spliced", bridge.Session.SessionId);

			Task toGateway = SpliceAsync(bridge.Session, "the gateway", stream.ReadAsync, (bytes, token) => bridge.Socket.SendAsync(bytes, WebSocketMessageType.Binary, endOfMessage: true, token), cancellationToken);
			Task toAdb = SpliceAsync(bridge.Session, "adb", (buffer, token) => ReceiveFromDeviceAsync(bridge.Session.SessionId, bridge.Socket, buffer, token), stream.WriteAsync, cancellationToken);

			// When either direction ends the other has nothing left to carry, so
			// cancel rather than leave a half-open stream parked on a device.
			await Task.WhenAny(toGateway, toAdb).ConfigureAwait(false);
			// Cancelling the shared token ends the direction still blocked in a read; WhenAll then
			// waits so neither loop outlives the stream and socket disposed below.
			await bridge.CancelAsync().ConfigureAwait(false);
			await Task.WhenAll(toGateway, toAdb).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// StopAsync asked for this; the teardown below is the normal path.
		}
		catch (Exception ex)
		{
			logger.LogDebug("Cloud session {SessionId} unwound: {Reason}", bridge.Session.SessionId, ex.Message);
		}

		// Only a session whose teardown was not claimed by StopAsync announces
		// its own end.
		_bridges.TryRemove(bridge.Session.SessionId, out _);
		// StopAsync may already have claimed teardown; whichever side claims first disposes, and
		// only this path reports an unrequested end.
		if (bridge.TryClaimTeardown())
		{
			bridge.Dispose();
			CloudEvent.Raise(() => SessionEnded?.Invoke(this, bridge.Session), logger, "cloud session end");
		}
	}

	/// <summary>
	/// Waits for the single adb connection this session exists to carry.
	/// </summary>
	/// <remarks>
	/// Bounded by <see cref="AcceptDeadline"/>, so a session that adb never
	/// dials still unwinds.
	/// </remarks>
	/// <exception cref="OperationCanceledException">The session was cancelled or the accept window ran out before a connection arrived.</exception>
	private static async Task<TcpClient> AcceptAsync(TcpListener listener, CancellationToken cancellationToken)
	{
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The linked source ends the accept on either the session's own cancellation or the
		// deadline, whichever comes first.
		deadline.CancelAfter(AcceptDeadline);
		return await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
	}

	private static async ValueTask<int> ReceiveAsync(WebSocket socket, Memory<byte> buffer, CancellationToken cancellationToken)
	{
		// Empty data frames are skipped rather than returned, since a count of 0 is what tells
		// SpliceAsync the stream has ended.
		while (true)
		{
			ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				// A Close frame maps to 0, the same end-of-stream signal a closed NetworkStream
				// gives.
				return 0;
			}

			if (result.Count > 0)
			{
				return result.Count;
			}
		}
	}

	/// <summary>
	/// Records the moment this session's device first returns bytes.
	/// </summary>
	private async ValueTask<int> ReceiveFromDeviceAsync(string sessionId, WebSocket socket, Memory<byte> buffer, CancellationToken cancellationToken)
	{
		int count = await ReceiveAsync(socket, buffer, cancellationToken).ConfigureAwait(false);
		// The ContainsKey check skips RecordAnswer, and its pruning scan, for every read after the
		// first answer.
		if (count > 0 && !_answeredAt.ContainsKey(sessionId))
		{
			RecordAnswer(sessionId);
		}

		return count;
	}

	private void RecordAnswer(string sessionId)
	{
		long now = Environment.TickCount64;
		// TryAdd keeps the first timestamp; only the caller that adds the entry goes on to prune.
		if (!_answeredAt.TryAdd(sessionId, now))
		{
			return;
		}

		foreach (KeyValuePair<string, long> entry in _answeredAt)
		{
			// An entry is pruned only when it is older than AnswerLifetimeMs and its bridge is
			// gone, so DeviceAnswered stays true for a live session however long it runs.
			if (now - entry.Value > AnswerLifetimeMs && !_bridges.ContainsKey(entry.Key))
			{
				_answeredAt.TryRemove(entry.Key, out _);
			}
		}
	}

	/// <remarks>
	/// A copy loop, not a frame relay, because adb's frames are not the
	/// WebSocket's frames. Neither side is obliged to preserve message
	/// boundaries, so none are imposed.
	/// </remarks>
	private async Task SpliceAsync(CloudBridgedSession session, string towards, Func<Memory<byte>, CancellationToken, ValueTask<int>> read, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> write, CancellationToken cancellationToken)
	{
		byte[] buffer = ArrayPool<byte>.Shared.Rent(SpliceBufferBytes);
		try
		{
			while (true)
			{
				// The slice is exactly SpliceBufferBytes because ArrayPool may hand back a larger
				// array than asked for.
				int count = await read(buffer.AsMemory(0, SpliceBufferBytes), cancellationToken).ConfigureAwait(false);
				if (count == 0)
				{
					return;
				}

				await write(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			logger.LogDebug("Cloud session {SessionId} stopped carrying bytes to {Towards}: {Reason}", session.SessionId, towards, ex.Message);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	private sealed class Bridge
	{
		private readonly CancellationTokenSource _cts;
		private readonly TaskCompletionSource<Task> _pump;
		private int _tornDown;

		public Bridge(CloudBridgedSession session, TcpListener listener, WebSocket socket)
		{
			Session = session;
			Listener = listener;
			Socket = socket;
			_cts = new CancellationTokenSource();
			// Continuations run asynchronously so that SetResult in Start never runs a waiter's
			// code inline on the starting thread.
			_pump = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		public CloudBridgedSession Session { get; }

		public TcpListener Listener { get; }

		public WebSocket Socket { get; }

		/// <summary>
		/// Resolves to the running pump's <see cref="Task"/> once it starts,
		/// without ever blocking the starter.
		/// </summary>
		public Task Pump => _pump.Task.Unwrap();

		public void Start(Func<CancellationToken, Task> run)
		{
			CancellationToken token = _cts.Token;
			// CancellationToken.None keeps the pump always started, so the Pump task always
			// completes and StopAsync never waits on a task that never ran.
			_pump.SetResult(Task.Run(() => run(token), CancellationToken.None));
		}

		/// <summary>
		/// Cancels the bridge's token, tolerating its disposal by a concurrent
		/// teardown.
		/// </summary>
		public async Task CancelAsync()
		{
			try
			{
				await _cts.CancelAsync().ConfigureAwait(false);
			}
			catch (ObjectDisposedException)
			{
				// The other teardown arm already ran and will remove the bridge.
			}
		}

		/// <summary>
		/// Claims the single right to tear this session down.
		/// </summary>
		/// <returns>True for the one caller entitled to dispose; false for every other arrival.</returns>
		public bool TryClaimTeardown()
		{
			// Exactly one caller ever sees the 0-to-1 change; every later caller gets false.
			return Interlocked.Exchange(ref _tornDown, 1) == 0;
		}

		public void Dispose()
		{
			try
			{
				Listener.Stop();
			}
			finally
			{
				// The socket and token source are freed even when stopping the listener throws.
				Socket.Dispose();
				_cts.Dispose();
			}
		}
	}
}
