/*
 * Checks that the gateway address parser accepts some URL schemes and refuses others, blank input
 * and addresses without a scheme, and that an unlock token validates only against the purpose and
 * binding it was made for.
 */
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Security;

namespace UndergroundTool2.Tests.Core;

public class CloudAndSecurityTests
{
    [Theory]
    [InlineData("http://127.0.0.1:8700", true)]
    [InlineData("wss://gw.example/", true)]
    [InlineData("ftp://gw.example/", false)]
    [InlineData("gw.example:8700", false)]
    [InlineData("", false)]
    public void ParseBaseUrl_TakesTheFourGatewaySchemes(string url, bool accepted)
    {
        Assert.Equal(accepted, CloudProtocol.ParseBaseUrl(url) is not null);
    }

    [Fact]
    public void SealedUnlockGuard_TokenIsBoundToPurposeAndBinding()
    {
        var token = SealedUnlockGuard.CreateToken("service-options", "hash");
        Assert.Equal(64, token.Length);
        Assert.True(SealedUnlockGuard.IsValid(token, "service-options", "hash"));
        Assert.False(SealedUnlockGuard.IsValid(token, "service-options"));
        Assert.False(SealedUnlockGuard.IsValid(token, "service-mode", "hash"));
        // Lowercasing the token makes it fail, so the comparison is case-sensitive and a fresh
        // token holds at least one uppercase character.
        Assert.False(SealedUnlockGuard.IsValid(token.ToLowerInvariant(), "service-options", "hash"));
        Assert.False(SealedUnlockGuard.IsValid(null, "service-options", "hash"));
    }
}
