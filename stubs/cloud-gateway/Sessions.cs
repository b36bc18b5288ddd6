// Stand-in for the cloud gateway (hosts.md §5.4): sessions. openSession dials the device stand-in's port
// for the target (adbd, agent or pairing); the client's data socket on /session/data is then spliced to
// that connection byte for byte until either side ends.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UndergroundTool2.Stubs.CloudGateway;

sealed partial class Gateway
{
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long a session waits for its data socket.</summary>
    private static readonly TimeSpan AttachDeadline = TimeSpan.FromSeconds(30);

    private async Task OpenSessionAsync(ControlConnection connection, string id, JsonNode? message, Outbox outbox)
    {
        var me = connection.User!;
        // An open that names no target reaches adbd, the enum's member zero.
        var target = message?["target"] is null ? "Adbd" : WireEnum.SessionTarget.Read(message["target"]) ?? throw new Refusal("Unknown session target.");
        Device device;
        string endpoint;
        lock (model.Gate)
        {
            device = VisibleDevice(me, message);
            endpoint = (device.Disabled ? null : device.EndpointOf(target))
                ?? throw new Refusal($"{device.Name} offers no {target} sessions.");
            EnsureFree(device, me, target);
        }

        TcpClient upstream;
        try
        {
            upstream = await Model.DialAsync(endpoint, DialTimeout);
        }
        catch (OperationCanceledException)
        {
            throw new Refusal($"{device.Name} did not answer on {endpoint}.", "Timeout");
        }
        catch (SocketException ex) when (target == "Pairing")
        {
            throw new Refusal($"{device.Name} is not showing a pairing code ({ex.Message}).", "NoCodePort");
        }
        catch (SocketException ex)
        {
            throw new Refusal($"Could not reach {(target == "Adbd" ? "adb" : "the agent")} on {device.Name}: {ex.Message}.");
        }

        Session session;
        lock (model.Gate)
        {
            if (!model.Connections.Contains(connection))
            {
                upstream.Dispose();
                return;
            }
            try
            {
                // Checked again: somebody else may have taken the device while it was being dialled.
                EnsureFree(device, me, target);
            }
            catch (Refusal)
            {
                upstream.Dispose();
                throw;
            }
            session = new Session
            {
                SessionId = Guid.NewGuid().ToString("N"),
                DataToken = Model.NewSecret(""),
                Device = device,
                Target = target,
                Owner = connection,
                Upstream = upstream,
            };
            model.Sessions.Add(session.SessionId, session);
            outbox.Add(connection, Wire.Message("sessionOpened", id, ("sessionId", session.SessionId), ("dataToken", session.DataToken)));
            if (target != "Pairing")
            {
                PushDevice(device, outbox);
            }
        }
        logger.LogInformation("Session {Session}: {User} → {Device} {Target} at {Endpoint}", session.SessionId, me.Name, device.Name, target, endpoint);
        _ = ExpireUnattachedAsync(session);
    }

    /// <summary>A pairing session takes nobody's place; any other needs the device free or already the caller's.</summary>
    private void EnsureFree(Device device, User me, string target)
    {
        if (target != "Pairing" && model.HolderOf(device) is { } holder && holder != me.Name)
        {
            throw new Refusal($"{device.Name} is in use by {holder}.");
        }
    }

    private async Task ExpireUnattachedAsync(Session session)
    {
        await Task.Delay(AttachDeadline, session.Ended.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        await EndAsync(session, "clientGone", onlyIfUnattached: true);
    }

    /// <summary>
    /// Ends a session under the model's lock: it leaves the model, its device connection is closed (which
    /// ends a running splice) and the owner hears <c>sessionState</c> Closed with the reason, unless the
    /// owner ended it itself.
    /// </summary>
    private void End(Session session, string reason, Outbox outbox)
    {
        if (!model.Sessions.Remove(session.SessionId))
        {
            return;
        }
        logger.LogInformation("Session {Session} ended: {Reason}", session.SessionId, reason);
        session.Ended.Cancel();
        session.Upstream.Dispose();
        if (reason != "clientClosed")
        {
            outbox.Add(session.Owner, SessionClosed(PushId(), session.SessionId, reason));
        }
        if (session.Target != "Pairing")
        {
            PushDevice(session.Device, outbox);
        }
    }

    private async Task EndAsync(Session session, string reason, bool onlyIfUnattached = false)
    {
        var outbox = new Outbox();
        lock (model.Gate)
        {
            if (!onlyIfUnattached || !session.Attached)
            {
                End(session, reason, outbox);
            }
        }
        await outbox.SendAsync();
    }

    /// <summary>A control connection is gone: so are the sessions it opened.</summary>
    public void Forget(ControlConnection connection)
    {
        var outbox = new Outbox();
        lock (model.Gate)
        {
            model.Connections.Remove(connection);
            foreach (var session in model.Sessions.Values.Where(session => session.Owner == connection).ToList())
            {
                End(session, "clientGone", outbox);
            }
        }
        if (connection.User is { } user)
        {
            logger.LogInformation("{User} disconnected", user.Name);
        }
        _ = outbox.SendAsync();
    }

    /// <summary>
    /// The data socket: <c>{"sessionId","dataToken"}</c> in, <c>{"type":"attached"}</c> out, then binary
    /// messages to the device and the device's bytes back as binary messages.
    /// </summary>
    public async Task AttachAsync(WebSocket socket)
    {
        Session? session = null;
        try
        {
            var attach = JsonNode.Parse(await ControlConnection.ReadTextAsync(socket, 4096) ?? "null");
            var token = Encoding.UTF8.GetBytes(attach.Text("dataToken") ?? "");
            lock (model.Gate)
            {
                session = model.Sessions.GetValueOrDefault(attach.Text("sessionId") ?? "");
                if (session is null || session.Attached || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(session.DataToken), token))
                {
                    session = null;
                }
                else
                {
                    session.Attached = true;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or WebSocketException or ControlConnection.FrameRefusedException)
        {
        }
        if (session is null)
        {
            await ControlConnection.CloseQuietlyAsync(socket, WebSocketCloseStatus.PolicyViolation, "No session is waiting for this data socket.", awaitReply: true);
            return;
        }

        var attached = new JsonObject { ["type"] = "attached", ["sessionId"] = session.SessionId };
        await socket.SendAsync(Encoding.UTF8.GetBytes(attached.ToJsonString()), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        var device = session.Upstream.GetStream();
        var toDevice = CopyToDeviceAsync(socket, device);
        var toClient = CopyToClientAsync(device, socket);
        var ended = Task.Delay(Timeout.Infinite, session.Ended.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        var first = await Task.WhenAny(toDevice, toClient, ended);
        if (first != ended)
        {
            await EndAsync(session, first == toDevice ? "clientClosed" : session.Target == "Synthetic" ? "agentGone" : "adbdUnreachable");
        }

        session.Upstream.Dispose();
        await toClient;
        await ControlConnection.CloseQuietlyAsync(socket, WebSocketCloseStatus.NormalClosure, "The session ended.");
        if (await Task.WhenAny(toDevice, Task.Delay(TimeSpan.FromSeconds(5))) != toDevice)
        {
            socket.Abort();
        }
    }

    /// <summary>Client to device; ends when the client closes or either side breaks. Empty messages carry nothing.</summary>
    private static async Task CopyToDeviceAsync(WebSocket socket, NetworkStream device)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                await device.WriteAsync(buffer.AsMemory(0, received.Count));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Device to client; ends when the device closes or either side breaks.</summary>
    private static async Task CopyToClientAsync(NetworkStream device, WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int count;
            while ((count = await device.ReadAsync(buffer)) > 0)
            {
                await socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
        }
    }
}
