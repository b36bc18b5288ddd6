using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Owns the adb server for the app's lifetime: starts it (with the team key in place, when there is
/// one) and the device monitor with it, restarts both on request, and stops the server at exit when
/// the settings say so.
/// </summary>
public sealed class AdbLifecycleService : IHostedService, IAdbServerRestart
{
    private readonly IAdbService _adbService;
    private readonly IDeviceMonitorService _monitor;
    private readonly CloudTeamKeyGate _teamKeyGate;
    private readonly ISettingsService _settingsService;
    private readonly IToastService _toastService;
    private readonly ICloudGatewayClient _gateway;
    private readonly ILogger<AdbLifecycleService> _logger;
    /// <summary>One start, restart or stop at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _keysArmed;

    public AdbLifecycleService(
        IAdbService adbService,
        IDeviceMonitorService monitor,
        CloudTeamKeyGate teamKeyGate,
        ISettingsService settingsService,
        IToastService toastService,
        CloudConnectionOwner cloud,
        ICloudGatewayClient gateway,
        ILogger<AdbLifecycleService> logger)
    {
        _adbService = adbService;
        _monitor = monitor;
        _teamKeyGate = teamKeyGate;
        _settingsService = settingsService;
        _toastService = toastService;
        _gateway = gateway;
        _logger = logger;
        // Each time the cloud connects, the team key it serves becomes this machine's adb identity.
        cloud.StateChanged += (_, _) =>
        {
            if (cloud.State == CloudConnectionState.Connected) _ = ApplyTeamKeyAsync();
        };
    }

    /// <summary>
    /// Keeps the gateway's team key; a new or rotated one restarts the server, which installs it as
    /// the adb identity on its way up, so the key is in effect.
    /// </summary>
    private async Task ApplyTeamKeyAsync()
    {
        try
        {
            var result = CloudTeamKey.Apply(await _gateway.GetTeamKeyAsync().ConfigureAwait(false), AppPaths.TeamAdbKeyDirectory, _logger);
            if (result is TeamKeyResult.Provisioned or TeamKeyResult.Rotated)
            {
                await RestartAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not take the team key from the gateway");
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The variables are set in this process before the server starts, so the adb child inherits them.
        TeamAdbKey.RefuseDiscoveredDevices(_logger);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StartServerAsync(cancellationToken).ConfigureAwait(false);
            await _monitor.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stops the adb server and starts it again, then reconnects the device monitor.</summary>
    public async Task RestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _logger.LogInformation("Restarting the adb server");
            // Recorded before the stop, so the key the old server held is never taken for the new one's.
            _teamKeyGate.ServerRestarting();
            await KillServerAsync(CancellationToken.None).ConfigureAwait(false);
            if (await StartServerAsync(CancellationToken.None).ConfigureAwait(false))
            {
                _toastService.ShowSuccess("ADB", "The adb server was restarted.");
            }
            await _monitor.RestartMonitorAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_settingsService.Settings.KillAdbOnExit)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _teamKeyGate.ServerRestarting();
            await KillServerAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Puts the team key where the new server reads it, starts the server and records whether the key
    /// is what it started with. A failure is reported, not thrown: the app stays usable without devices.
    /// </summary>
    private async Task<bool> StartServerAsync(CancellationToken cancellationToken)
    {
        if (!_keysArmed)
        {
            // Arming prepends to ADB_VENDOR_KEYS, so it is done once; the directory stays the same.
            _keysArmed = TeamAdbKey.Arm(AppPaths.TeamAdbKeyDirectory, _logger);
        }
        bool keyInstalled = CloudTeamKey.InstallAsAdbIdentity(AppPaths.TeamAdbKeyDirectory, _logger);
        try
        {
            bool ready = await _adbService.StartServerAsync(cancellationToken).ConfigureAwait(false);
            _teamKeyGate.ServerStarted(keyInstalled);
            if (!ready)
            {
                _logger.LogInformation("The adb server is still starting");
            }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Could not start the adb server from {AdbPath}", AppPaths.AdbExe);
            _toastService.ShowWarning("ADB", $"The adb server could not be started: {ex.Message}");
            return false;
        }
    }

    private async Task KillServerAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _adbService.KillServerAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No server running is the usual reason, and the outcome the caller wanted.
            _logger.LogDebug(ex, "Killing the adb server failed");
        }
    }
}
