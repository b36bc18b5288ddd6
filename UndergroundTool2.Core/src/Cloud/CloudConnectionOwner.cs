using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Keeps the background control connection to the gateway up on the saved address and token, for
/// as long as cloud is switched on.
/// </summary>
/// <remarks>
/// A connection that drops is retried with a growing pause. One the gateway refused, or closed
/// because the token stopped being good, is not: the same token would only be refused again, so
/// the owner waits for <see cref="Resume"/>, <see cref="ConnectAsync"/> or an accepted probe.
/// </remarks>
public sealed class CloudConnectionOwner
{
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LongestRetryDelay = TimeSpan.FromMinutes(1);

    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudBridgeService _bridges;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<CloudConnectionOwner> _logger;
    private readonly object _gate = new();

    /// <summary>The host's lifetime, from <see cref="StartAsync"/>; nothing is retried past it.</summary>
    private CancellationToken _lifetime;

    /// <summary>The retry loop running now, if any; cancelled when something else takes over.</summary>
    private CancellationTokenSource? _retrying;

    public CloudConnectionOwner(
        ICloudGatewayClient gateway,
        ICloudBridgeService bridges,
        ISettingsService settingsService,
        ILogger<CloudConnectionOwner> logger)
    {
        _gateway = gateway;
        _bridges = bridges;
        _settingsService = settingsService;
        _logger = logger;
        _gateway.Disconnected += OnDisconnected;
        _gateway.IdentityChanged += (_, identity) =>
        {
            LastKnownUser = identity;
            Move(State, Failure);
        };
    }

    /// <summary>The connection ended or could not be made, said once per loss rather than per retry.</summary>
    public event EventHandler<CloudConnectionEnd>? ConnectionLost;

    /// <summary>Any of <see cref="State"/>, <see cref="LastKnownUser"/> or <see cref="Failure"/> moved.</summary>
    public event EventHandler? StateChanged;

    public CloudConnectionState State { get; private set; } = CloudConnectionState.Offline;

    /// <summary>Who the last connection belonged to, kept after it ends so the loss can name them.</summary>
    public CloudIdentity? LastKnownUser { get; private set; }

    /// <summary>Why the connection is not up, while <see cref="State"/> is <see cref="CloudConnectionState.LostConnection"/>.</summary>
    public CloudConnectionEnd? Failure { get; private set; }

    /// <summary>
    /// Connects on the saved credential when cloud is switched on, and keeps at it until
    /// <paramref name="cancellationToken"/> ends. Never throws: a failure is reported through
    /// <see cref="ConnectionLost"/>.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _lifetime = cancellationToken;
        cancellationToken.Register(StopRetrying);
        if (SavedEndpoint() is null)
        {
            Move(CloudConnectionState.Offline, null);
            return;
        }
        var outcome = await TryConnectAsync(announce: true).ConfigureAwait(false);
        _logger.LogDebug("Cloud connection at startup: {State}", outcome.State);
    }

    /// <summary>
    /// A probe has just seen <paramref name="endpoint"/> accepted. When that is the saved credential
    /// and the connection is not up, it is tried again now rather than at the next retry.
    /// </summary>
    public async Task ReconsiderAsync(CloudGatewayEndpoint endpoint, CancellationToken cancellationToken)
    {
        if (_gateway.IsConnected || !Equals(SavedEndpoint(), endpoint))
        {
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        await TryConnectAsync(announce: false).ConfigureAwait(false);
    }

    /// <summary>Saves the switch and connects or disconnects to match it.</summary>
    public async Task<CloudConnectionOutcome> SetEnabledAsync(bool enabled)
    {
        _settingsService.Settings.CloudGatewayEnabled = enabled;
        _settingsService.Save();
        if (enabled)
        {
            return await ConnectAsync().ConfigureAwait(false);
        }

        await GoOfflineAsync().ConfigureAwait(false);
        return new CloudConnectionOutcome(CloudConnectionState.Offline,
            "Cloud is switched off. Open sessions have ended and this computer stays disconnected until it is switched on again.");
    }

    /// <summary>Connects now on what is saved, and says how that went.</summary>
    public async Task<CloudConnectionOutcome> ConnectAsync()
    {
        var settings = _settingsService.Settings;
        if (!settings.CloudGatewayEnabled)
        {
            Move(CloudConnectionState.Offline, null);
            return new CloudConnectionOutcome(CloudConnectionState.Offline, "Cloud is switched off, so nothing was connected.");
        }
        if (SavedEndpoint() is null)
        {
            StopRetrying();
            Move(CloudConnectionState.Offline, null);
            return new CloudConnectionOutcome(CloudConnectionState.Offline,
                "There is no gateway address and token saved, so there is nothing to connect to.");
        }
        return await TryConnectAsync(announce: false).ConfigureAwait(false);
    }

    /// <summary>Ends the sessions and the connection, and forgets the saved token.</summary>
    public async Task SignOutAsync()
    {
        await GoOfflineAsync().ConfigureAwait(false);
        _settingsService.Settings.CloudUserToken = null;
        _settingsService.Save();
        LastKnownUser = null;
        Move(CloudConnectionState.Offline, null);
    }

    /// <summary>
    /// Takes the connection back after somebody else (a token rotation) connected or failed to:
    /// adopts a live connection, or goes back to retrying the saved credential.
    /// </summary>
    public void Resume()
    {
        if (_gateway.IsConnected)
        {
            StopRetrying();
            LastKnownUser = _gateway.CurrentUser ?? LastKnownUser;
            Move(CloudConnectionState.Connected, null);
            return;
        }
        if (SavedEndpoint() is null)
        {
            Move(CloudConnectionState.Offline, null);
            return;
        }
        Move(CloudConnectionState.LostConnection, Failure ?? new CloudConnectionEnd("The gateway is not connected."));
        StartRetrying();
    }

    /// <summary>The saved address and token when cloud is switched on and both are there.</summary>
    private CloudGatewayEndpoint? SavedEndpoint()
    {
        var settings = _settingsService.Settings;
        return settings.CloudGatewayEnabled
            && !string.IsNullOrEmpty(settings.CloudUserToken)
            && CloudProtocol.ParseBaseUrl(settings.CloudGatewayUrl ?? "") is { } baseUrl
                ? new CloudGatewayEndpoint(baseUrl, settings.CloudUserToken)
                : null;
    }

    /// <summary>One attempt on the saved credential; a failure that may pass is retried in the background.</summary>
    private async Task<CloudConnectionOutcome> TryConnectAsync(bool announce)
    {
        StopRetrying();
        if (SavedEndpoint() is not { } endpoint)
        {
            Move(CloudConnectionState.Offline, null);
            return new CloudConnectionOutcome(CloudConnectionState.Offline, "");
        }

        Move(CloudConnectionState.Connecting, null);
        var (end, refused) = await AttemptAsync(endpoint).ConfigureAwait(false);
        if (end is null)
        {
            return new CloudConnectionOutcome(CloudConnectionState.Connected,
                CloudUserText.ConnectedAs(_gateway.CurrentUser) is { Length: > 0 } signedIn ? signedIn : "Connected to the gateway.");
        }

        Move(CloudConnectionState.LostConnection, end);
        if (announce)
        {
            CloudEvent.Raise(() => ConnectionLost?.Invoke(this, end), _logger, "cloud connection loss");
        }
        if (!refused)
        {
            StartRetrying();
        }
        return new CloudConnectionOutcome(CloudConnectionState.LostConnection, end.Message);
    }

    /// <summary>Connects; on failure, why, and whether the gateway itself turned the credential away.</summary>
    private async Task<(CloudConnectionEnd? End, bool Refused)> AttemptAsync(CloudGatewayEndpoint endpoint)
    {
        try
        {
            await _gateway.ConnectAsync(endpoint, _lifetime).ConfigureAwait(false);
            LastKnownUser = _gateway.CurrentUser;
            Move(CloudConnectionState.Connected, null);
            return (null, false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return (new CloudConnectionEnd("The application is closing."), true);
        }
        catch (CloudGatewayException refused)
        {
            _logger.LogWarning("The cloud gateway did not let this computer in: {Reason}", refused.Message);
            return (new CloudConnectionEnd(refused.Message), true);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not connect to the cloud gateway");
            return (new CloudConnectionEnd(error.Message), false);
        }
    }

    private void OnDisconnected(object? sender, CloudDisconnectedEventArgs disconnected)
    {
        var end = new CloudConnectionEnd(disconnected.Reason);
        Move(CloudConnectionState.LostConnection, end);
        CloudEvent.Raise(() => ConnectionLost?.Invoke(this, end), _logger, "cloud connection loss");
        // A token that was refused, replaced or withdrawn would only be refused again.
        if (disconnected.CloseCode != CloudCloseCode.PolicyViolation)
        {
            StartRetrying();
        }
    }

    private void StartRetrying()
    {
        CancellationTokenSource retrying;
        lock (_gate)
        {
            if (_lifetime.IsCancellationRequested || _retrying is not null)
            {
                return;
            }
            retrying = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
            _retrying = retrying;
        }
        _ = Task.Run(() => RetryAsync(retrying), CancellationToken.None);
    }

    private void StopRetrying()
    {
        lock (_gate)
        {
            _retrying?.Cancel();
            _retrying = null;
        }
    }

    private async Task RetryAsync(CancellationTokenSource retrying)
    {
        var delay = FirstRetryDelay;
        try
        {
            while (true)
            {
                await Task.Delay(delay, retrying.Token).ConfigureAwait(false);
                if (_gateway.IsConnected)
                {
                    return;
                }
                if (SavedEndpoint() is not { } endpoint)
                {
                    Move(CloudConnectionState.Offline, null);
                    return;
                }

                var (end, refused) = await AttemptAsync(endpoint).ConfigureAwait(false);
                if (retrying.IsCancellationRequested)
                {
                    return;
                }
                if (end is null)
                {
                    _logger.LogInformation("Reconnected to the cloud gateway");
                    return;
                }
                Move(CloudConnectionState.LostConnection, end);
                if (refused)
                {
                    return;
                }
                delay = delay * 2 < LongestRetryDelay ? delay * 2 : LongestRetryDelay;
            }
        }
        catch (OperationCanceledException)
        {
            // Another path took over, or the application is closing.
        }
        finally
        {
            lock (_gate)
            {
                if (_retrying == retrying)
                {
                    _retrying = null;
                }
            }
            retrying.Dispose();
        }
    }

    /// <summary>Ends the bridges while the gateway can still hear their close, then the connection.</summary>
    private async Task GoOfflineAsync()
    {
        StopRetrying();
        try
        {
            await _bridges.DisconnectAllAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not take every cloud bridge down before going offline");
        }
        await _gateway.DisconnectAsync().ConfigureAwait(false);
        Move(CloudConnectionState.Offline, null);
    }

    private void Move(CloudConnectionState state, CloudConnectionEnd? failure)
    {
        State = state;
        Failure = failure;
        CloudEvent.Raise(() => StateChanged?.Invoke(this, EventArgs.Empty), _logger, "cloud connection state");
    }
}
