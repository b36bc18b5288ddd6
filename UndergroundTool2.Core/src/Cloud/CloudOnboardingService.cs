using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Sets a device up for the cloud over adb: the agent from the gateway's <c>/agent.apk</c>, its
/// accessibility service, the grants adb can give it, and the enrolment link.
/// </summary>
public sealed class CloudOnboardingService : ICloudOnboardingService
{
    private const string WriteSecureSettings = "android.permission.WRITE_SECURE_SETTINGS";
    private const string ViewAction = "android.intent.action.VIEW";

    /// <summary>How long a device whose session dropped under an install has to report its new agent.</summary>
    private static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromMinutes(2);

    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudSessionService _sessions;
    private readonly IAdbService _adbService;
    private readonly HttpClient _http;
    private readonly ILogger<CloudOnboardingService> _logger;

    public CloudOnboardingService(
        ICloudGatewayClient gateway,
        ICloudSessionService sessions,
        IAdbService adbService,
        HttpClient http,
        ILogger<CloudOnboardingService> logger)
    {
        _gateway = gateway;
        _sessions = sessions;
        _adbService = adbService;
        _http = http;
        _logger = logger;
    }

    public async Task<string> EnableAsync(string serial, string link, IProgress<string> progress, CancellationToken cancellationToken)
    {
        progress.Report("Fetching the agent from the gateway…");
        string apk;
        try
        {
            apk = await DownloadAgentAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CloudOnboardingException($"Could not fetch the agent from the gateway: {ex.Message}", linkSpent: false, ex);
        }

        progress.Report("Installing the agent…");
        await _adbService.InstallApkAsync(serial, apk, replaceExisting: true, cancellationToken: cancellationToken).ConfigureAwait(false);

        // What adb can switch on for the agent. A phone that refuses one of them still gets the
        // rest, and the device panel offers the grant again later.
        List<string> switchedOn = [];
        progress.Report("Switching on remote tapping…");
        if (await TryAsync(serial, "remote tapping",
                () => _adbService.EnableAccessibilityServiceAsync(serial, AgentPackage.InputAccessibilityService, cancellationToken)).ConfigureAwait(false))
        {
            switchedOn.Add("remote tapping");
        }
        progress.Report("Letting the agent keep wireless debugging on…");
        if (await TryAsync(serial, "the wireless debugging grant",
                () => _adbService.GrantPermissionAsync(serial, AgentPackage.Name, WriteSecureSettings, cancellationToken)).ConfigureAwait(false))
        {
            switchedOn.Add("keeping wireless debugging on");
        }
        progress.Report("Letting the agent run in the background…");
        if (await TryAsync(serial, "background running",
                () => _adbService.SetAppOpAsync(serial, AgentPackage.Name, "RUN_ANY_IN_BACKGROUND", "allow", cancellationToken)).ConfigureAwait(false))
        {
            switchedOn.Add("running in the background");
        }

        progress.Report("Handing the enrollment link to the agent…");
        try
        {
            await _adbService.StartActivityAsync(serial, AgentPackage.MainActivity, ViewAction, link, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The link has gone to the device by now, and whether the agent took it cannot be told
            // from here; a single-use link that may have been taken cannot be offered again.
            throw new CloudOnboardingException($"The link went to the device, but the agent did not open it: {ex.Message}", linkSpent: true, ex);
        }

        _logger.LogInformation("Set up the cloud agent on {Serial} ({SwitchedOn})", serial, string.Join(", ", switchedOn));
        return Words(switchedOn);
    }

    public async Task<CloudAgentUpdateOutcome> InstallOverTheSessionAsync(
        string deviceId,
        string serial,
        Func<CancellationToken, Task<string>> install,
        Func<string?, bool> isNewVersion,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        var confirmed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnDeviceChanged(object? sender, CloudDevice device)
        {
            if (string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal) && isNewVersion(device.AgentVersion))
            {
                confirmed.TrySetResult();
            }
        }

        // Watching starts before the install, so a report that races the install's own answer is kept.
        _gateway.DeviceChanged += OnDeviceChanged;
        try
        {
            progress.Report("Installing over the session…");
            try
            {
                await install(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !IsBridged(serial))
            {
                // Replacing the agent ends the session it carries, often before adb hears how the
                // install went; what the device reports next decides.
                _logger.LogInformation("The session for {DeviceId} ended under the install: {Reason}", deviceId, ex.Message);
            }

            if (confirmed.Task.IsCompleted)
            {
                return CloudAgentUpdateOutcome.Confirmed;
            }
            if (IsBridged(serial))
            {
                return CloudAgentUpdateOutcome.Installed;
            }

            progress.Report("Waiting for the device to report its new agent…");
            try
            {
                await confirmed.Task.WaitAsync(ConfirmationTimeout, cancellationToken).ConfigureAwait(false);
                return CloudAgentUpdateOutcome.Confirmed;
            }
            catch (TimeoutException)
            {
                return CloudAgentUpdateOutcome.PendingConfirmation;
            }
        }
        finally
        {
            _gateway.DeviceChanged -= OnDeviceChanged;
        }
    }

    private bool IsBridged(string serial) =>
        _sessions.Sessions.Any(session => string.Equals(session.Serial, serial, StringComparison.Ordinal));

    /// <summary>The gateway's agent, staged in <see cref="AppPaths.AgentStagingDirectory"/>.</summary>
    public async Task<string> DownloadAgentAsync(CancellationToken cancellationToken)
    {
        var endpoint = _gateway.Endpoint ?? throw new CloudGatewayException("Connect to the gateway first. The agent is fetched from it.");
        Directory.CreateDirectory(AppPaths.AgentStagingDirectory);
        var path = Path.Combine(AppPaths.AgentStagingDirectory, "agent.apk");
        using var request = new HttpRequestMessage(HttpMethod.Get, CloudProtocol.AgentApkUri(endpoint.BaseUrl));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.UserToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using (var file = File.Create(path))
        {
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }
        return path;
    }

    /// <summary>One optional step: whether it went through. A refusal is logged, not thrown.</summary>
    private async Task<bool> TryAsync(string serial, string what, Func<Task> step)
    {
        try
        {
            await step().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("{Serial} refused {What}: {Reason}", serial, what, ex.Message);
            return false;
        }
    }

    /// <summary>"a", "a and b", "a, b and c".</summary>
    private static string Words(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
    };
}
