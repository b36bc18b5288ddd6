namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// A replacement user bearer and the account it now belongs to.
/// </summary>
public sealed record CloudUserBearer(string UserId, string Token)
{
    /// <summary>Names the account only, so the token never ends up in text.</summary>
    public override string ToString() => $"{nameof(CloudUserBearer)} {{ {nameof(UserId)} = {UserId} }}";
}
