using System.Globalization;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

/// <summary>A cloud session's own local port, and the serial the instance is addressed by.</summary>
public sealed record CloudBridgedSession(string SessionId, string DeviceId, int LocalPort)
{
    /// <summary>
    /// The loopback address every bridged serial begins with.
    /// </summary>
    public const string LoopbackHost = "127.0.0.1";

    /// <summary>
    /// What every bridged serial starts with.
    /// </summary>
    private const string SerialPrefix = LoopbackHost + ":";

    public string Serial => $"{SerialPrefix}{LocalPort}";

    /// <summary>
    /// Whether a serial names a bridged cloud session rather than a device adb reaches itself.
    /// </summary>
    public static bool IsBridgeSerial(string serial) => serial.StartsWith(SerialPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The local port a bridged serial names, or <c>null</c> when it names none.
    /// <c>NumberStyles.None</c> rejects signs and separators: a port number is plain digits.
    /// </summary>
    public static int? PortOf(string serial) =>
        IsBridgeSerial(serial) &&
        int.TryParse(
            serial[SerialPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            ? port
            : null;
}

/// <summary>
/// A bridged cloud session, with the device it reaches and what the session targets.
/// </summary>
public sealed record CloudBridge(CloudBridgedSession Session, CloudDevice Device, CloudSessionTarget Target);

/// <summary>
/// A device that went away on its own, which is the one way a cloud session ends without anybody
/// having asked for it.
/// </summary>
public sealed record CloudBridgeDropped(string DeviceName, string Explanation)
{
    /// <summary>The whole message, full stop included, so nothing else has to punctuate it.</summary>
    public string Sentence => $"{DeviceName} disconnected: {Explanation}.";
}
