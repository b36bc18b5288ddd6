using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Core.Display;

/// <summary>
/// The device would not share its screen: either something on it has refused, or it is an agent too old
/// to have one. The wire cannot say which, so this says nothing the host cannot substantiate — neither
/// "an old agent" nor "permission denied" is asserted, and neither is excluded.
/// </summary>
public sealed class ScreenCaptureRefusedException : CloudGatewayException
{
    /// <summary>
    /// Only the message and cause constructor exists, so every refusal carries the adb exception
    /// behind it.
    /// </summary>
    public ScreenCaptureRefusedException(string message, Exception innerException) : base(message, innerException) { }
}
