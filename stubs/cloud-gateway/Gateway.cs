// Stand-in for the cloud gateway (hosts.md §5.3-5.6): every control message, answered from the model.
// A request's answer carries the request's id; what changes for other clients goes out as a push.
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace UndergroundTool2.Stubs.CloudGateway;

/// <summary>A request the gateway turns down: answered with an <c>error</c> carrying the request's id.</summary>
sealed class Refusal(string message, string code = "Rejected") : Exception(message)
{
    public string Code => code;
}

sealed partial class Gateway(Model model, ILogger<Gateway> logger)
{
    private const int ProtocolVersion = 1;

    private long _pushes;

    public Model Model => model;

    private string PushId() => "push-" + Interlocked.Increment(ref _pushes);

    /// <summary>Checks the hello; on a token it knows, answers helloAck and lets the connection in.</summary>
    public async Task<bool> HelloAsync(ControlConnection connection, JsonNode? hello)
    {
        var id = hello.Text("id") ?? "";
        var version = hello is JsonObject json && json["protocolVersion"] is JsonValue value && value.TryGetValue(out int number) ? number : 0;
        string refusal;
        lock (model.Gate)
        {
            var user = model.UserByToken(hello.Text("userToken"));
            refusal = hello.Text("type") != "hello" ? "The first message must be a hello."
                : version < ProtocolVersion ? $"This gateway speaks protocol version {ProtocolVersion}."
                : user is null ? "This gateway does not know that token."
                : "";
            if (refusal.Length == 0)
            {
                connection.User = user;
                model.Connections.Add(connection);
            }
        }

        if (refusal.Length > 0)
        {
            logger.LogInformation("Refused a client: {Reason}", refusal);
            await connection.SendAsync(Wire.Error(id, "Rejected", refusal));
            // Still inside the receive loop, so the close handshake can be run to its end here.
            await connection.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, awaitReply: true);
            return false;
        }

        var me = connection.User!;
        logger.LogInformation("{User} connected", me.Name);
        await connection.SendAsync(Wire.Message("helloAck", id,
            ("protocolVersion", ProtocolVersion), ("minProtocolVersion", ProtocolVersion), ("serverTime", DateTimeOffset.UtcNow),
            ("userId", me.UserId), ("name", me.Name), ("isAdmin", me.IsAdmin)));
        return true;
    }

    public async Task HandleAsync(ControlConnection connection, JsonNode? message)
    {
        var type = message.Text("type");
        var id = message.Text("id") ?? "";
        var outbox = new Outbox();
        try
        {
            switch (type)
            {
                case "openSession":
                    await OpenSessionAsync(connection, id, message, outbox);
                    break;
                case "recheckDevice":
                    await RecheckAsync(connection, id, message, outbox);
                    break;
                case "requestInstall" or "requestUninstall":
                    _ = RunOnDeviceAsync(connection, id, message);
                    break;
                default:
                    lock (model.Gate)
                    {
                        Handle(connection, type, id, message, outbox);
                    }
                    break;
            }
        }
        catch (Exception refusal) when (refusal is Refusal or InvalidOperationException or FormatException)
        {
            // The last two: a message whose fields are not of the kinds the catalogue names.
            logger.LogInformation("{Type} from {User} refused: {Reason}", type, connection.User?.Name, refusal.Message);
            outbox.Add(connection, Wire.Error(id, (refusal as Refusal)?.Code ?? "Rejected", refusal.Message));
        }
        await outbox.SendAsync();
    }

    /// <summary>The messages answered from the model alone, under its lock.</summary>
    private void Handle(ControlConnection connection, string? type, string id, JsonNode? message, Outbox outbox)
    {
        var me = connection.User!;
        switch (type)
        {
            case "listDevices":
                outbox.Add(connection, Wire.Message("devices", id, ("devices", model.DevicesFor(me))));
                return;
            case "listGroups":
                outbox.Add(connection, Wire.Message("groups", id, ("groups", model.GroupsFor(me))));
                return;
            case "listUsers":
                outbox.Add(connection, Wire.Message("users", id, ("users", model.UsersJson())));
                return;

            case "createGroup":
                model.Groups.Add(new Group
                {
                    Name = NameOf(message),
                    Visibility = message?["visibility"] is null ? "Unmanaged" : VisibilityOf(message),
                    Members = MembersOf(message),
                    CreatedByUserId = me.UserId,
                });
                GroupsChanged(connection, id, outbox);
                return;
            case "renameGroup":
                EditableGroup(me, message).Name = NameOf(message);
                GroupsChanged(connection, id, outbox);
                return;
            case "deleteGroup":
                var deleted = EditableGroup(me, message);
                model.Groups.Remove(deleted);
                foreach (var device in model.Devices.Where(device => device.GroupId == deleted.GroupId))
                {
                    device.GroupId = null;
                }
                GroupsChanged(connection, id, outbox);
                return;
            case "setGroupVisibility":
                var group = EditableGroup(me, message);
                group.Visibility = VisibilityOf(message);
                group.Members = MembersOf(message);
                GroupsChanged(connection, id, outbox);
                return;

            case "moveDevice":
                var moved = VisibleDevice(me, message);
                var to = message.GuidOf("groupId");
                if (to is not null && (model.GroupById(to) is not { } target || !model.Sees(me, target)))
                {
                    throw new Refusal("There is no such group.");
                }
                moved.GroupId = to;
                DevicesChanged(connection, id, outbox);
                return;
            case "forgetDevice":
                var forgotten = VisibleDevice(me, message);
                if (!me.IsAdmin && model.GroupById(forgotten.GroupId)?.CreatedByUserId != me.UserId)
                {
                    throw new Refusal("Only an administrator or the group's creator can forget a device.");
                }
                Retire(forgotten, outbox);
                DevicesChanged(connection, id, outbox);
                return;
            case "reportAdbPaired" or "reportAdbUnpaired":
                var paired = VisibleDevice(me, message);
                paired.AdbPaired = type == "reportAdbPaired";
                paired.Blocker = paired.AdbPaired == true ? (paired.Blocker == "PairingLost" ? null : paired.Blocker)
                    : paired.Mode == "W" ? "PairingLost" : paired.Blocker;
                DeviceChanged(connection, id, paired, outbox);
                return;
            case "requestScreenShare":
                var shared = VisibleDevice(me, message);
                var shell = shared.AdbdReachable ? shared.Adbd : shared.AgentReachable ? shared.Agent : null;
                if (shell is null)
                {
                    throw new Refusal($"{shared.Name} is offline, so nobody can allow it.");
                }
                // The agent puts a notice up on the handset; allowing is the owner's to do there, and recheckDevice reads it.
                _ = DeviceShell.RunAsync(shell, "log -t agent " + DeviceShell.Quote($"notice: {me.Name} asks to see this screen and to tap on it"),
                    TimeSpan.FromSeconds(15));
                return;
            case "closeSession":
                var sessionId = message.Text("sessionId") ?? "";
                if (model.Sessions.GetValueOrDefault(sessionId) is { } session && session.Owner.User == me)
                {
                    End(session, "clientClosed", outbox);
                }
                outbox.Add(connection, SessionClosed(id, sessionId, "clientClosed"));
                return;

            case "createUser":
                RequireAdmin(me);
                var name = NameOf(message);
                if (model.Users.Any(user => user.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Refusal($"There is already a user named {name}.");
                }
                var created = new User
                {
                    UserId = Model.NewSecret("u-")[..10],
                    Name = name,
                    DisplayName = EmptyAsNull(message.Text("displayName")),
                    IsAdmin = message.Flag("isAdmin") ?? false,
                    Token = Model.NewSecret("ut2."),
                };
                model.Users.Add(created);
                outbox.Add(connection, Wire.Message("userCreated", id, ("userId", created.UserId), ("token", created.Token)));
                UsersChanged(outbox);
                return;
            case "updateUser":
                UpdateUser(connection, id, message, outbox);
                return;
            case "rotateToken":
                var holder = model.UserById(message.Text("userId")) ?? throw new Refusal("There is no such user.");
                if (holder != me)
                {
                    RequireAdmin(me);
                }
                holder.Token = Model.NewSecret("ut2.");
                outbox.Add(connection, Wire.Message("userCreated", id, ("userId", holder.UserId), ("token", holder.Token)));
                // Every other computer signed in with the old token is signed out; this one reconnects itself.
                Revoke(holder, "The token was replaced.", outbox, except: connection);
                return;
            case "removeUser":
                RemoveUser(connection, id, message, outbox);
                return;
            case "resolveOrphanGroup":
                ResolveOrphanGroup(connection, id, message, outbox);
                return;

            default:
                throw new Refusal($"This gateway does not know the message type '{type}'.");
        }
    }

    private void UpdateUser(ControlConnection connection, string id, JsonNode? message, Outbox outbox)
    {
        var me = connection.User!;
        RequireAdmin(me);
        var user = model.UserById(message.Text("userId")) ?? throw new Refusal("There is no such user.");
        var isAdmin = message.Flag("isAdmin");
        var enabled = message.Flag("enabled");
        var lastAdmin = user.IsAdmin && user.Enabled && !model.Users.Any(other => other != user && other.IsAdmin && other.Enabled);
        if (enabled == false && user == me)
        {
            throw new Refusal("You cannot disable yourself.");
        }
        if (lastAdmin && (enabled == false || isAdmin == false))
        {
            throw new Refusal("The last enabled administrator cannot be disabled or demoted.");
        }

        if (message?["displayName"] is not null)
        {
            user.DisplayName = EmptyAsNull(message.Text("displayName")?.Trim());
        }
        var adminChanged = isAdmin is { } admin && admin != user.IsAdmin;
        user.IsAdmin = isAdmin ?? user.IsAdmin;
        var disabling = enabled == false && user.Enabled;
        user.Enabled = enabled ?? user.Enabled;

        outbox.Add(connection, Wire.Message("users", id, ("users", model.UsersJson())));
        outbox.Add(connection, Wire.Message("orphanGroups", id, ("groups", model.OrphansJson(user.UserId))));
        UsersChanged(outbox, except: connection);
        if (adminChanged)
        {
            foreach (var theirs in model.Connections.Where(other => other.User == user))
            {
                outbox.Add(theirs, Wire.Message("identity", PushId(), ("userId", user.UserId), ("name", user.Name), ("isAdmin", user.IsAdmin)));
            }
        }
        if (disabling)
        {
            Revoke(user, "This account was disabled.", outbox);
        }
    }

    private void RemoveUser(ControlConnection connection, string id, JsonNode? message, Outbox outbox)
    {
        var me = connection.User!;
        RequireAdmin(me);
        var user = model.UserById(message.Text("userId")) ?? throw new Refusal("There is no such user.");
        if (user == me)
        {
            throw new Refusal("You cannot remove yourself.");
        }

        // The groups only they could see go, and the devices in them are retired.
        foreach (var orphan in model.OrphansOf(user.UserId))
        {
            DeleteRetiring(orphan, outbox);
        }
        foreach (var group in model.Groups)
        {
            group.Members.Remove(user.UserId);
            if (group.CreatedByUserId == user.UserId)
            {
                group.CreatedByUserId = null;
            }
        }
        Revoke(user, "This account was removed.", outbox);
        model.Users.Remove(user);

        outbox.Add(connection, Wire.Message("users", id, ("users", model.UsersJson())));
        UsersChanged(outbox, except: connection);
        ListsChanged(outbox);
    }

    private void ResolveOrphanGroup(ControlConnection connection, string id, JsonNode? message, Outbox outbox)
    {
        var me = connection.User!;
        RequireAdmin(me);
        var group = model.GroupById(message.GuidOf("groupId")) ?? throw new Refusal("There is no such group.");
        var formerOwner = group.CreatedByUserId;
        switch (WireEnum.OrphanAction.Read(message?["action"]))
        {
            case "TransferToAdmin":
                group.CreatedByUserId = me.UserId;
                break;
            case "TransferToUser":
                var heir = model.UserById(message.Text("userId"));
                group.CreatedByUserId = heir is { Enabled: true } ? heir.UserId : throw new Refusal("The group can only go to an enabled user.");
                break;
            case "Delete":
                DeleteRetiring(group, outbox);
                break;
            default:
                throw new Refusal("Unknown action for an orphaned group.");
        }

        outbox.Add(connection, Wire.Message("orphanGroups", id, ("groups", model.OrphansJson(formerOwner))));
        UsersChanged(outbox);
        ListsChanged(outbox);
    }

    // ---- pushes ----

    private void GroupsChanged(ControlConnection connection, string id, Outbox outbox)
    {
        outbox.Add(connection, Wire.Message("groups", id, ("groups", model.GroupsFor(connection.User!))));
        ListsChanged(outbox);
    }

    private void DevicesChanged(ControlConnection connection, string id, Outbox outbox)
    {
        outbox.Add(connection, Wire.Message("devices", id, ("devices", model.DevicesFor(connection.User!))));
        ListsChanged(outbox);
    }

    private void DeviceChanged(ControlConnection connection, string id, Device device, Outbox outbox)
    {
        outbox.Add(connection, DeviceState(id, device));
        PushDevice(device, outbox, except: connection);
    }

    /// <summary>Every client gets the groups and devices it now sees.</summary>
    private void ListsChanged(Outbox outbox)
    {
        foreach (var connection in model.Connections)
        {
            outbox.Add(connection, Wire.Message("groups", PushId(), ("groups", model.GroupsFor(connection.User!))));
            outbox.Add(connection, Wire.Message("devices", PushId(), ("devices", model.DevicesFor(connection.User!))));
        }
    }

    public void PushDevice(Device device, Outbox outbox, ControlConnection? except = null)
    {
        foreach (var connection in model.Connections.Where(connection => connection != except && model.Sees(connection.User!, device)))
        {
            outbox.Add(connection, DeviceState(PushId(), device));
        }
    }

    private void UsersChanged(Outbox outbox, ControlConnection? except = null)
    {
        foreach (var connection in model.Connections.Where(connection => connection != except))
        {
            outbox.Add(connection, Wire.Message("users", PushId(), ("users", model.UsersJson())));
        }
    }

    private JsonObject DeviceState(string id, Device device) => Wire.Message("deviceState", id, ("device", model.DeviceJson(device)));

    private static JsonObject SessionClosed(string id, string sessionId, string reason) =>
        Wire.Message("sessionState", id, ("sessionId", sessionId), ("state", WireEnum.SessionPhase.Write("Closed")), ("reason", reason));

    // ---- changes that reach past one record ----

    /// <summary>Ends what a user holds and signs out their computers (all but <paramref name="except"/>).</summary>
    private void Revoke(User user, string why, Outbox outbox, ControlConnection? except = null)
    {
        foreach (var session in model.Sessions.Values.Where(session => session.Owner.User == user && session.Owner != except).ToList())
        {
            End(session, "accessRevoked", outbox);
        }
        foreach (var connection in model.Connections.Where(connection => connection.User == user && connection != except).ToList())
        {
            model.Connections.Remove(connection);
            outbox.Close(connection, why);
        }
    }

    /// <summary>A retired device leaves the gateway until it is enrolled again.</summary>
    private void Retire(Device device, Outbox outbox)
    {
        foreach (var session in model.Sessions.Values.Where(session => session.Device == device).ToList())
        {
            End(session, "accessRevoked", outbox);
        }
        foreach (var connection in model.Connections.Where(connection => model.Sees(connection.User!, device)))
        {
            outbox.Add(connection, Wire.Message("deviceGone", PushId(), ("deviceId", device.DeviceId)));
        }
        model.Devices.Remove(device);
    }

    private void DeleteRetiring(Group group, Outbox outbox)
    {
        foreach (var device in model.Devices.Where(device => device.GroupId == group.GroupId).ToList())
        {
            Retire(device, outbox);
        }
        model.Groups.Remove(group);
    }

    // ---- what a request names ----

    private static void RequireAdmin(User user)
    {
        if (!user.IsAdmin)
        {
            throw new Refusal("Only an administrator can do that.");
        }
    }

    private Device VisibleDevice(User user, JsonNode? message) =>
        model.Devices.FirstOrDefault(device => device.DeviceId == message.Text("deviceId") && model.Sees(user, device))
            ?? throw new Refusal("There is no such device.");

    private Group EditableGroup(User user, JsonNode? message)
    {
        var group = model.GroupById(message.GuidOf("groupId"));
        return group is not null && model.Sees(user, group)
            ? model.CanEdit(user, group) ? group : throw new Refusal("Only the group's creator or an administrator can change it.")
            : throw new Refusal("There is no such group.");
    }

    private static string NameOf(JsonNode? message) =>
        EmptyAsNull(message.Text("name")?.Trim()) ?? throw new Refusal("A name is needed.");

    private static string VisibilityOf(JsonNode? message) =>
        WireEnum.Visibility.Read(message?["visibility"]) ?? throw new Refusal("Unknown group visibility.");

    private List<string> MembersOf(JsonNode? message) =>
        (message?["members"] as JsonArray ?? []).Select(member => member?.GetValue<string>())
            .Where(userId => model.UserById(userId) is not null).OfType<string>().Distinct().ToList();

    private static string? EmptyAsNull(string? text) => string.IsNullOrEmpty(text) ? null : text;

    // ---- what the agent would do on the device ----

    /// <summary>
    /// Re-reads a device: its ports, then the agent's version and grant, its make and Android version and what its owner
    /// allowed (the screen, tapping: what the agent checks) as the device reports them.
    /// </summary>
    private async Task RecheckAsync(ControlConnection connection, string id, JsonNode? message, Outbox outbox)
    {
        Device device;
        lock (model.Gate)
        {
            device = VisibleDevice(connection.User!, message);
        }
        await model.ProbeAsync(device);
        var shell = device.AdbdReachable ? device.Adbd : device.AgentReachable ? device.Agent : null;
        if (shell is not null)
        {
            try
            {
                var report = await DeviceShell.RunAsync(shell, $"dumpsys package {Artifacts.AgentPackage}", TimeSpan.FromSeconds(15));
                if (report.Contains($"Package [{Artifacts.AgentPackage}]"))
                {
                    lock (model.Gate)
                    {
                        if (Regex.Match(report, @"versionName=(\S+)") is { Success: true } version)
                        {
                            device.AgentVersion = version.Groups[1].Value;
                        }
                        device.CanHoldWirelessDebugging = report.Contains("android.permission.WRITE_SECURE_SETTINGS: granted=true");
                    }
                }
                var facts = (await DeviceShell.RunAsync(shell, "getprop ro.product.manufacturer; getprop ro.product.model; " +
                    "getprop ro.build.version.release; settings get secure enabled_accessibility_services; " +
                    $"test -e /data/data/{Artifacts.AgentPackage}/screen_capture_allowed && echo allowed", TimeSpan.FromSeconds(15)))
                    .Split('\n', StringSplitOptions.TrimEntries);
                lock (model.Gate)
                {
                    (device.Manufacturer, device.Model, device.AndroidRelease) = (EmptyAsNull(facts[0]), EmptyAsNull(facts[1]), EmptyAsNull(facts[2]));
                    device.InputConnected = facts[3].Contains(Artifacts.AgentPackage + "/");
                    device.ScreenShared = facts[4] == "allowed";
                }
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or OperationCanceledException)
            {
                logger.LogInformation("Could not ask {Device} about its agent: {Reason}", device.Name, ex.Message);
            }
        }
        lock (model.Gate)
        {
            DeviceChanged(connection, id, device, outbox);
        }
    }

    /// <summary>Installs or uninstalls on the device as its agent would; silent on success, an <c>error</c> otherwise.</summary>
    private async Task RunOnDeviceAsync(ControlConnection connection, string id, JsonNode? message)
    {
        var install = message.Text("type") == "requestInstall";
        string? failure;
        try
        {
            Device device;
            lock (model.Gate)
            {
                device = VisibleDevice(connection.User!, message);
            }
            var shell = (device.AdbdReachable ? device.Adbd : device.AgentReachable ? device.Agent : null)
                ?? throw new Refusal($"{device.Name} is offline.");
            var argument = (install ? message.Text("path") : message.Text("packageName")) ?? throw new Refusal("Nothing was named.");
            var output = await DeviceShell.RunAsync(shell,
                (install ? "pm install -r " : "pm uninstall ") + DeviceShell.Quote(argument), TimeSpan.FromMinutes(2));
            failure = output.Split('\n').Any(line => line.Trim() == "Success") ? null : EmptyAsNull(output.Trim()) ?? "The device said nothing.";
            logger.LogInformation("{Verb} {Argument} on {Device}: {Outcome}", install ? "Install" : "Uninstall", argument, device.Name, failure ?? "Success");
        }
        catch (Exception ex) when (ex is Refusal or IOException or System.Net.Sockets.SocketException or OperationCanceledException)
        {
            failure = ex.Message;
        }
        if (failure is not null)
        {
            await connection.SendAsync(Wire.Error(id, "Rejected", failure));
        }
    }

    /// <summary>Messages decided under the model's lock, sent after it is released.</summary>
    public sealed class Outbox
    {
        private readonly List<(ControlConnection To, JsonObject? Message, string? Close)> _items = [];

        public void Add(ControlConnection to, JsonObject message) => _items.Add((to, message, null));

        public void Close(ControlConnection to, string why) => _items.Add((to, null, why));

        public async Task SendAsync()
        {
            foreach (var (to, message, close) in _items)
            {
                await (message is not null ? to.SendAsync(message) : to.CloseAsync(WebSocketCloseStatus.PolicyViolation, close));
            }
        }
    }
}
