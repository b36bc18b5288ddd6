using System.Collections.Frozen;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The wire contract with the gateway: its endpoints, the protocol version and the JSON options
/// messages are read and written with.
/// </summary>
public static class CloudProtocol
{
    /// <summary>
    /// The one version both ends accept.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// These are matched with ordinal comparison against the raw JSON, so the casing here must
    /// match what the gateway sends.
    /// </summary>
    internal const string TypeProperty = "type";
    internal const string DeviceStateType = "deviceState";
    internal const string AttachedType = "attached";

    /// <summary>
    /// The most a control frame may be: 64 KiB.
    /// </summary>
    internal const int MaxControlFrameBytes = 64 * 1024;

    /// <summary>
    /// <c>wss://host/client</c> from either spelling a gateway URL may have been typed as.
    /// </summary>
    internal static Uri ControlUri(Uri baseUrl) => Endpoint(baseUrl, "/client", webSocket: true);

    /// <summary>
    /// The socket a session's device data is carried on.
    /// </summary>
    internal static Uri SessionDataUri(Uri baseUrl) => Endpoint(baseUrl, "/session/data", webSocket: true);

    /// <summary>
    /// Mints an address from an operator token for somebody else to install with.
    /// </summary>
    internal static Uri EnrollMintUri(Uri baseUrl) => Endpoint(baseUrl, "/enroll/mint", webSocket: false);

    /// <summary>Liveness, which answers whether the gateway is up rather than whether this client is in.</summary>
    internal static Uri HealthUri(Uri baseUrl) => Endpoint(baseUrl, "/health", webSocket: false);

    /// <summary>
    /// The agent's APK, from the gateway rather than from anywhere else.
    /// </summary>
    internal static Uri AgentApkUri(Uri baseUrl) => Endpoint(baseUrl, "/agent.apk", webSocket: false);

    /// <summary>
    /// The gateway's own record of which agent build it holds.
    /// </summary>
    internal static Uri AgentVersionUri(Uri baseUrl) => Endpoint(baseUrl, "/agent.json", webSocket: false);

    /// <summary>
    /// The same PEM the enrolment bundle carries, fetched for a device that was enrolled before
    /// the team's key was generated.
    /// </summary>
    internal static Uri TeamKeyUri(Uri baseUrl) => Endpoint(baseUrl, "/team-key", webSocket: false);

    /// <summary>
    /// Reads a gateway URL typed by the operator.
    /// </summary>
    /// <param name="url">The <c>ws</c>, <c>wss</c>, <c>http</c> or <c>https</c> URL of the gateway,
    /// with or without a path.</param>
    /// <returns>The URL, or <c>null</c> when it is not one of those four schemes.</returns>
    public static Uri? ParseBaseUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme is "http" or "https" or "ws" or "wss"
            ? uri
            : null;

    /// <summary>
    /// Whether the gateway's URL uses an encrypted transport.
    /// </summary>
    public static bool IsEncrypted(Uri gateway) =>
        gateway.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.Ordinal) ||
        gateway.Scheme.Equals(Uri.UriSchemeWss, StringComparison.Ordinal);

    /// <summary>The discriminator an object carried, or <c>null</c> when it names none.</summary>
    internal static string? TypeOf(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(TypeProperty, out JsonElement element) &&
        element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// An endpoint of the gateway, keeping the base URL's choice of encryption and refusing any
    /// scheme other than the four a gateway URL may have.
    /// </summary>
    private static Uri Endpoint(Uri baseUrl, string path, bool webSocket)
    {
        string scheme = baseUrl.Scheme switch
        {
            "https" or "wss" => webSocket ? "wss" : "https",
            "http" or "ws" => webSocket ? "ws" : "http",
            _ => throw new ArgumentException(
                $"A gateway URL must be http(s) or ws(s), not '{baseUrl.Scheme}'.", nameof(baseUrl))
        };
        return new UriBuilder(baseUrl)
        {
            Scheme = scheme,
            Path = baseUrl.AbsolutePath.TrimEnd('/') + path,
            Query = string.Empty
        }.Uri;
    }

    /// <summary>
    /// Read off what the attribute declares rather than spelled a second time here, so the
    /// discriminator this program reads back cannot drift from the one it writes out.
    /// </summary>
    private static FrozenSet<string> ReadDiscriminators() =>
        Json.GetTypeInfo(typeof(CloudControlMessage)).PolymorphismOptions!.DerivedTypes
            .Select(derived => (string)derived.TypeDiscriminator!)
            .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Camel-cased because that is this wire's casing, with nulls left off what is written.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    /// <summary>
    /// The message types this build knows, as declared on <see cref="CloudControlMessage"/>.
    /// </summary>
    internal static FrozenSet<string> KnownTypes { get; } = ReadDiscriminators();
}
