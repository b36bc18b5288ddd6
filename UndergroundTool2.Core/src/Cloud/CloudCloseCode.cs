namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The WebSocket close statuses the gateway ends a control or data socket with. A status outside
/// this list still ends the socket, only without a code (see <c>CloudWebSocketFrames.CloseFault</c>).
/// </summary>
public enum CloudCloseCode
{
    /// <summary>The gateway finished with the socket on purpose.</summary>
    NormalClosure = 1000,

    /// <summary>The gateway is going down or restarting; trying again later is worth it.</summary>
    GoingAway = 1001,

    /// <summary>The gateway could not read what this client sent.</summary>
    ProtocolError = 1002,

    /// <summary>
    /// The credential was refused, replaced or withdrawn. The same token will not be let in again,
    /// so nothing reconnects with it on its own.
    /// </summary>
    PolicyViolation = 1008,

    /// <summary>A frame was larger than the gateway accepts.</summary>
    MessageTooBig = 1009,

    /// <summary>The gateway failed on its side.</summary>
    InternalError = 1011,

    /// <summary>The gateway is overloaded and asks for a later attempt.</summary>
    TryAgainLater = 1013,
}
