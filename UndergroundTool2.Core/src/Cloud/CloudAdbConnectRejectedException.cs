namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The loopback port the agent tunnels through answered, and adb on the
/// device refused the authentication handshake that followed.
///
/// A narrower <see cref="CloudGatewayException"/>, because the connection
/// itself worked: the gateway round-trip, the data channel, and the agent's
/// attach all succeeded.
/// </summary>
public sealed class CloudAdbConnectRejectedException : CloudGatewayException
{
    /// <summary>
    /// Carries only a message; callers tell this case apart by type, not by text.
    /// </summary>
    public CloudAdbConnectRejectedException(string message) : base(message)
    {
    }
}
