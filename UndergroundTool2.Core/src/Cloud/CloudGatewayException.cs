namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The gateway refused, closed or failed something this client asked of it, in words that can be
/// shown as they are. Open for narrower cases such as <see cref="CloudAdbConnectRejectedException"/>.
/// </summary>
public class CloudGatewayException : Exception
{
    public CloudGatewayException(string message) : base(message)
    {
    }

    /// <summary>A socket the gateway closed with a status it defines.</summary>
    public CloudGatewayException(string message, CloudCloseCode closeCode) : base(message)
    {
        CloseCode = closeCode;
    }

    /// <summary>An <c>error</c> the gateway answered a request with.</summary>
    public CloudGatewayException(string message, CloudErrorCode code) : base(message)
    {
        Code = code;
    }

    public CloudGatewayException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>The gateway's error code, or null when the failure did not come as an <c>error</c> answer.</summary>
    public CloudErrorCode? Code { get; }

    /// <summary>The close status of the socket, or null when the failure was not a close.</summary>
    public CloudCloseCode? CloseCode { get; }
}
