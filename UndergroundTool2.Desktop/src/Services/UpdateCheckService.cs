using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Starts the background check for a newer version when the app opens.
/// </summary>
/// <remarks>
/// <para>
/// Runs that check itself, detached, so a failure on it is logged here rather than
/// lost as an unobserved task.
/// </para>
/// <para>
/// Detached rather than awaited, for the reason <see cref="StartupNoticeService"/> gives:
/// the notification manager needs the window built in
/// <c>App.OnFrameworkInitializationCompleted</c>, which ordering a startup after it would
/// have to wait on first.
/// </para>
/// </remarks>
public sealed class UpdateCheckService : IHostedService
{
    /// <summary>
    /// Long enough for the app to be on screen before a request goes out — a check at launch
    /// wants to announce, not to make the launch wait on the network.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(5);

    private readonly UpdateCoordinator updates;
    private readonly IToastService toastService;
    private readonly MainWindowViewModel shellViewModel;
    private readonly ILogger<UpdateCheckService> logger;
    private CancellationTokenSource? _cancellation;

    public UpdateCheckService(
        UpdateCoordinator updates,
        IToastService toastService,
        MainWindowViewModel shellViewModel,
        ILogger<UpdateCheckService> logger)
    {
        this.updates = updates;
        this.toastService = toastService;
        this.shellViewModel = shellViewModel;
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked to the start token, so either host cancellation or StopAsync ends the delay or
        // request.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Discarded on purpose; RunAsync catches everything itself, so no exception is left
        // unobserved.
        _ = RunAsync(_cancellation.Token);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel only signals; StopAsync does not wait for the check to wind down.
        _cancellation?.Cancel();
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A cancel during the delay means no request is sent at all.
            await Task.Delay(StartupDelay, cancellationToken);
            AvailableUpdate? update = await updates.CheckAtStartupAsync(cancellationToken);

            // Silent when there is nothing new — a recurring "you are up to date" nag
            // would be noise. Opens Updates, where the check's outcome lives.
            if (update is not null)
            {
                toastService.ShowPersistentInfo(
                    UpdateStatusText.NoticeTitle,
                    UpdateStatusText.Notice(update.Version),
                    shellViewModel.RequestUpdates);
            }
        }
        catch (OperationCanceledException)
        {
            // The app closed while the request was out.
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Background update check failed");
        }
    }
}
