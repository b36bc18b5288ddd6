namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Where the gateway is, and the bearer that proves this application is
/// allowed there.
/// </summary>
/// <remarks>
/// The token is kept out of <see cref="ToString"/>.
/// </remarks>
public sealed record CloudGatewayEndpoint(Uri BaseUrl, string UserToken)
{
    /// <summary>
    /// Only BaseUrl is listed, so logging the record never prints the token; the compiler-generated
    /// equality still compares it.
    /// </summary>
    public override string ToString() =>
        $"{nameof(CloudGatewayEndpoint)} {{ {nameof(BaseUrl)} = {BaseUrl} }}";
}
