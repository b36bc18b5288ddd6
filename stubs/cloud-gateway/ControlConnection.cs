// Stand-in for the cloud gateway (hosts.md §5.2): one client's control WebSocket on /client. Text
// frames of at most 64 KiB, JSON with "type" first; the first message must be a hello with a known token.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UndergroundTool2.Stubs.CloudGateway;

sealed class ControlConnection(Gateway gateway, WebSocket socket)
{
    public const int MaxFrameBytes = 64 * 1024;

    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Null until the hello was accepted.</summary>
    public User? User { get; set; }

    public async Task RunAsync()
    {
        try
        {
            while (await ReadTextAsync(socket, MaxFrameBytes) is { } text)
            {
                JsonNode? message;
                try
                {
                    message = JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    await CloseAsync(WebSocketCloseStatus.ProtocolError, "A control message must be JSON.");
                    return;
                }

                if (User is null)
                {
                    if (!await gateway.HelloAsync(this, message))
                    {
                        return;
                    }
                    continue;
                }
                await gateway.HandleAsync(this, message);
            }
            await CloseAsync(WebSocketCloseStatus.NormalClosure, null);
        }
        catch (FrameRefusedException refused)
        {
            await CloseAsync(refused.Status, refused.Message);
        }
        catch (WebSocketException)
        {
            // The client went away without a close handshake.
        }
        finally
        {
            gateway.Forget(this);
        }
    }

    public async Task SendAsync(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
            // The receive loop notices the broken socket and forgets this connection.
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Ends the connection with a close status and a description the client shows.</summary>
    public async Task CloseAsync(WebSocketCloseStatus status, string? description, bool awaitReply = false)
    {
        await _sendLock.WaitAsync();
        try
        {
            await CloseQuietlyAsync(socket, status, description, awaitReply);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Starts the close handshake, or with <paramref name="awaitReply"/> (nobody else reading) runs it to the end;
    /// a socket that cannot close within 5 s is dropped.
    /// </summary>
    public static async Task CloseQuietlyAsync(WebSocket socket, WebSocketCloseStatus status, string? description, bool awaitReply = false)
    {
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await (awaitReply ? socket.CloseAsync(status, description, timeout.Token) : socket.CloseOutputAsync(status, description, timeout.Token));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            socket.Abort();
        }
    }

    /// <summary>One whole text message, or null when the peer closed. Binary is refused as the client refuses it.</summary>
    public static async Task<string?> ReadTextAsync(WebSocket socket, int maxBytes)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            if (received.MessageType == WebSocketMessageType.Binary)
            {
                throw new FrameRefusedException(WebSocketCloseStatus.InvalidMessageType, "Control messages are text.");
            }
            if (message.Length + received.Count > maxBytes)
            {
                throw new FrameRefusedException(WebSocketCloseStatus.MessageTooBig, $"A message may be at most {maxBytes} bytes.");
            }
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    public sealed class FrameRefusedException(WebSocketCloseStatus status, string message) : Exception(message)
    {
        public WebSocketCloseStatus Status => status;
    }
}
