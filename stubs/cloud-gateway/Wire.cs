// Stand-in for the cloud gateway (hosts.md §5): how its control messages look on the wire.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UndergroundTool2.Stubs.CloudGateway;

/// <summary>
/// One enum of the control channel, its members in the Core's declaration order. Read by name (either
/// vocabulary the program uses) or by number; written as a name when the Core's enum carries a
/// JsonStringEnumConverter, else as its number, because CloudProtocol.Json has no enum converter.
/// </summary>
sealed class WireEnum(string[] members, bool writeNames, params (string Alias, string Member)[] aliases)
{
    public static readonly WireEnum Visibility = new(["Managed", "Unmanaged"], false, ("Private", "Managed"), ("Shared", "Unmanaged"));
    public static readonly WireEnum ErrorCode = new(["NoCodePort", "Rejected", "Timeout"], true);
    public static readonly WireEnum SessionPhase = new(["Open", "Closed"], true);
    public static readonly WireEnum Blocker = new(["DevOptionsOff", "WirelessDebuggingOff", "NoWifi", "PairingLost"], true);
    public static readonly WireEnum OrphanAction = new(["TransferToAdmin", "TransferToUser", "Delete"], true);
    public static readonly WireEnum SessionTarget = new(["Adbd", "Synthetic", "Pairing"], true,
        ("Connect", "Adbd"), ("Full", "Synthetic"), ("Agent", "Synthetic"), ("AgentEmulator", "Synthetic"));

    public JsonNode Write(string member) => writeNames ? JsonValue.Create(member) : JsonValue.Create(Array.IndexOf(members, member));

    /// <returns>The member, or null when the value names none.</returns>
    public string? Read(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }
        if (value.TryGetValue(out int number))
        {
            return number >= 0 && number < members.Length ? members[number] : null;
        }
        var name = value.TryGetValue(out string? text) ? text : null;
        return members.FirstOrDefault(member => member.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? aliases.FirstOrDefault(alias => alias.Alias.Equals(name, StringComparison.OrdinalIgnoreCase)).Member;
    }
}

static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A message with <c>type</c> first and <c>id</c> second, as the program reads them; null fields left off.</summary>
    public static JsonObject Message(string type, string id, params (string Name, JsonNode? Value)[] fields) =>
        Object([("type", type), ("id", id), .. fields]);

    /// <summary>An object of the fields that have a value, in order: null is left off, as CloudProtocol.Json writes.</summary>
    public static JsonObject Object(params (string Name, JsonNode? Value)[] fields)
    {
        var json = new JsonObject();
        foreach (var (name, value) in fields.Where(field => field.Value is not null))
        {
            json[name] = value;
        }
        return json;
    }

    public static JsonObject Error(string id, string code, string text) =>
        Message("error", id, ("code", WireEnum.ErrorCode.Write(code)), ("message", text));

    public static string? Text(this JsonNode? node, string name) =>
        node is JsonObject json && json[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    public static bool? Flag(this JsonNode? node, string name) =>
        node is JsonObject json && json[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;

    public static Guid? GuidOf(this JsonNode? node, string name) =>
        Guid.TryParse(node.Text(name), out var guid) ? guid : null;

    public static JsonArray Array<T>(IEnumerable<T> items, Func<T, JsonNode?> select) => new(items.Select(select).ToArray());
}
