using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Settings;
namespace UndergroundTool2.Core.Cloud;
/// <summary>
/// Replaces this user's cloud bearer and gets the client running on the new one.
/// </summary>
/// <remarks>
/// The rotation always runs in the same order. The fresh bearer is written to the
/// settings file, the bridges that were running on the old one are taken down, and
/// the client reconnects before <see cref="CloudConnectionOwner"/> is resumed. If the
/// reconnect fails, the fresh bearer stays saved and the failure is reported.
/// </remarks>
public sealed class CloudTokenRotation
{
    private readonly ICloudGatewayClient gateway;
    private readonly ICloudBridgeService bridge;
    private readonly ISettingsService settingsService;
    private readonly CloudConnectionOwner connection;
    private readonly ILogger<CloudTokenRotation> logger;
    public CloudTokenRotation(
        ICloudGatewayClient gateway,
        ICloudBridgeService bridge,
        ISettingsService settingsService,
        CloudConnectionOwner connection,
        ILogger<CloudTokenRotation> logger)
    {
        this.gateway = gateway;
        this.bridge = bridge;
        this.settingsService = settingsService;
        this.connection = connection;
        this.logger = logger;
    }
    /// <summary>
    /// Regenerates this client's own bearer and reconnects on it.
    /// </summary>
    /// <remarks>
    /// The gateway is asked for the new bearer first. Once it answers, the bearer is
    /// saved to the settings before the client reconnects on it.
    /// </remarks>
    public async Task<CloudRotationOutcome> RotateOwnTokenAsync(CancellationToken cancellationToken = default)
    {
        // A null identity is treated as a gateway too old for user management, and the rotation is
        // refused before the gateway is asked for anything.
        var identity = gateway.CurrentUser;
        if (identity is null)
        {
            return new CloudRotationOutcome(
                CloudRotationResult.Refused,
                CloudUserText.NoUserManagement,
                SessionsEnded: 0,
                Token: null);
        }
        // The endpoint of the live connection is preferred. The saved gateway address is used only
        // when the client holds no endpoint.
        var baseUrl = gateway.Endpoint?.BaseUrl ?? CloudProtocol.ParseBaseUrl(settingsService.Settings.CloudGatewayUrl);
        if (baseUrl is null)
        {
            return new CloudRotationOutcome(
                CloudRotationResult.Refused,
                CloudUserText.NoGatewayToRotateAgainst,
                SessionsEnded: 0,
                Token: null);
        }
        CloudUserBearer bearer;
        try
        {
            // A gateway refusal ends the rotation before anything is saved or taken down. Other
            // exception types are not caught here and reach the caller.
            bearer = await gateway.RotateTokenAsync(identity.UserId, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudGatewayException rejected)
        {
            return new CloudRotationOutcome(CloudRotationResult.Refused, rejected.Message, SessionsEnded: 0, Token: null);
        }
        // The bearer is saved before the reconnect, so a failed connect still leaves the fresh
        // bearer in the settings file. The gateway has already issued it by this point.
        settingsService.Settings.CloudUserToken = bearer.Token;
        settingsService.Save();
        logger.LogInformation("Regenerated the cloud bearer for {User}", identity.Name);
        // The endpoint is built from the fresh token rather than from settings, so the connect
        // uses exactly the bearer the gateway just returned.
        var (sessionsEnded, failure) = await ReconnectAsync(new CloudGatewayEndpoint(baseUrl, bearer.Token), cancellationToken).ConfigureAwait(false);
        if (failure is null)
        {
            return new CloudRotationOutcome(
                CloudRotationResult.Rotated,
                CloudUserText.Rotated,
                sessionsEnded,
                bearer.Token);
        }
        // On a failed reconnect the outcome carries no token, though the new bearer is already
        // saved in the settings.
        return new CloudRotationOutcome(CloudRotationResult.ReconnectFailed, CloudUserText.RotatedButCouldNotReconnect(failure), sessionsEnded, null);
    }
    /// <summary>
    /// Takes the saved bearer back up when nothing else did.
    /// </summary>
    /// <remarks>
    /// The bridges are taken down first, as on a rotation. When no gateway address or
    /// token is saved, the bridges are taken down, the client disconnects and is left
    /// signed out.
    /// </remarks>
    public async Task<CloudRotationOutcome> ReconnectWithSavedCredentialAsync(CancellationToken cancellationToken = default)
    {
        var settings = settingsService.Settings;
        var baseUrl = CloudProtocol.ParseBaseUrl(settings.CloudGatewayUrl);
        var bearer = settings.CloudUserToken;
        // An empty token counts the same as a missing one, and so does a gateway address that does
        // not parse.
        if (baseUrl is null || string.IsNullOrEmpty(bearer))
        {
            // This follows the same order as a rotation: the bridges come down first, then the
            // client disconnects.
            var dropped = await EndWhatTheOldTokenHeldAsync().ConfigureAwait(false);
            await gateway.DisconnectAsync().ConfigureAwait(false);
            return new CloudRotationOutcome(
                CloudRotationResult.SignedOut,
                CloudUserText.SignedOut,
                dropped,
                Token: null);
        }
        var (sessionsEnded, failure) = await ReconnectAsync(new CloudGatewayEndpoint(baseUrl, bearer), cancellationToken).ConfigureAwait(false);
        if (failure is null)
        {
            // CurrentUser is read after the connect, so the message names the account the saved
            // bearer belongs to.
            return new CloudRotationOutcome(CloudRotationResult.Rotated, CloudUserText.ReconnectedAs(gateway.CurrentUser), sessionsEnded, null);
        }
        return new CloudRotationOutcome(
            CloudRotationResult.ReconnectFailed,
            CloudUserText.CouldNotConnectWithTheSavedToken(failure),
            sessionsEnded,
            Token: null);
    }
    private async Task<(int SessionsEnded, string? Failure)> ReconnectAsync(CloudGatewayEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Bridges built on the old bearer are taken down before the connect, never after. The
        // count of ended sessions is reported even when the connect then fails.
        var sessionsEnded = await EndWhatTheOldTokenHeldAsync().ConfigureAwait(false);
        try
        {
            await gateway.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The owner is resumed whether or not the connect succeeded.
            logger.LogWarning(error, "Could not connect with the new cloud bearer");
            connection.Resume();
            return (sessionsEnded, error.Message);
        }
        connection.Resume();
        return (sessionsEnded, null);
    }
    /// <summary>
    /// Takes the bridges down before the bearer they were built on is replaced.
    /// </summary>
    /// <remarks>
    /// Returns how many sessions were running. A bridge that could not be taken down
    /// does not stop the caller; the failure is only logged.
    /// </remarks>
    private async Task<int> EndWhatTheOldTokenHeldAsync()
    {
        // The count is taken before DisconnectAllAsync, so the returned number is what was running
        // even if taking the bridges down throws partway.
        var held = bridge.Sessions.Count;
        if (held == 0)
        {
            return 0;
        }
        try
        {
            await bridge.DisconnectAllAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The count is of what was running when this was asked.
            logger.LogWarning(error, "Could not take every cloud bridge down before changing the bearer");
        }
        return held;
    }
}
