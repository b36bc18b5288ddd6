using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Core.Update;

/// <summary>
/// Owns the updater's lifecycle. Composes the updater, so it looks after no files of its
/// own.
/// <para>
/// A failed check is logged and swallowed, so a check the user did not ask for does not
/// disturb the app.
/// </para>
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly IUpdateService _updateService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<UpdateCoordinator> _logger;

    /// <summary>1 while a check or a download is in flight, so neither runs twice at once.</summary>
    private int _busy;

    public UpdateCoordinator(
        IUpdateService updateService,
        ISettingsService settingsService,
        ILogger<UpdateCoordinator> logger)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        _logger = logger;
        // A build that cannot update starts Unsupported and stays there, since no method moves the
        // phase out of it; the check and the update both return at once.
        Phase = updateService.IsSupported ? UpdatePhase.Unchecked : UpdatePhase.Unsupported;
    }

    /// <summary>Raised whenever the phase or the download progress changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The installer was launched.</summary>
    public event EventHandler? InstallerStarted;

    /// <summary>The update was installed.</summary>
    public event EventHandler? Installed;

    /// <summary>Where the updater stands.</summary>
    public UpdatePhase Phase { get; private set; }

    /// <summary>The newest version, once a check has found one.</summary>
    public AvailableUpdate? Available { get; private set; }

    /// <summary>Percent of the package downloaded while <see cref="UpdatePhase.Downloading"/>.</summary>
    public int DownloadProgress { get; private set; }

    /// <summary>
    /// The check at launch, when updates are supported, the setting allows it and no check
    /// has run yet. Returns the newer version when one was found.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAtStartupAsync(CancellationToken cancellationToken)
    {
        if (Phase == UpdatePhase.Unsupported)
        {
            _logger.LogInformation("Updates not available for this installation");
            return null;
        }

        if (!_settingsService.Settings.CheckUpdatesAtStartup)
        {
            _logger.LogInformation("Update check at startup is off");
            return null;
        }

        // A check that already ran, or is running, keeps the startup check from running a second
        // time; null comes back whatever was found before.
        if (Phase != UpdatePhase.Unchecked)
        {
            return null;
        }

        await CheckAsync(cancellationToken).ConfigureAwait(false);
        return Available;
    }

    /// <summary>
    /// One pass of 'Check for updates'. Returns false only when the pass could not run to
    /// completion; a newer version being found, or not found, is both a success.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken cancellationToken)
    {
        // A second caller while a check or download is in flight gets true without doing anything,
        // so true does not mean a check ran.
        if (Phase == UpdatePhase.Unsupported || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return true;
        }

        // Remembered so a cancelled or failed check restores the earlier phase instead of leaving
        // the strip on Checking.
        var before = Phase;
        try
        {
            SetPhase(UpdatePhase.Checking);
            Available = await _updateService.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false);
            SetPhase(Available is null ? UpdatePhase.UpToDate : UpdatePhase.Available);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SetPhase(before);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            SetPhase(before);
            return false;
        }
        finally
        {
            // Released in finally so an exception or cancellation never leaves the updater stuck
            // busy.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Download and apply <see cref="Available"/>. Returns false when it did not complete,
    /// after logging the reason; an installation that was cancelled puts the phase back to
    /// available and is true.
    /// </summary>
    public async Task<bool> UpdateNowAsync(CancellationToken cancellationToken)
    {
        // Read once so the version logged and downloaded stays the same even if a check replaces
        // Available meanwhile.
        var update = Available;
        if (update is null || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return true;
        }

        try
        {
            // Reset before the phase change so listeners never see the previous download's percent
            // under Downloading.
            DownloadProgress = 0;
            SetPhase(UpdatePhase.Downloading);
            await _updateService.DownloadAsync(
                update,
                new DownloadProgressReporter(this),
                cancellationToken).ConfigureAwait(false);

            SetPhase(UpdatePhase.Applying);
            switch (await _updateService.InstallAsync().ConfigureAwait(false))
            {
                case InstallOutcome.InstallerStarted:
                    InstallerStarted?.Invoke(this, EventArgs.Empty);
                    break;
                case InstallOutcome.Installed:
                    Installed?.Invoke(this, EventArgs.Empty);
                    break;
                // The user backed out of the installer; the update is still on offer and this
                // counts as success.
                case InstallOutcome.Cancelled:
                    SetPhase(UpdatePhase.Available);
                    break;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not update to {Version}", update.Version);
            // Any failure, cancellation included, falls back to Available so the user can try
            // again.
            SetPhase(UpdatePhase.Available);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void SetPhase(UpdatePhase phase)
    {
        Phase = phase;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ReportProgress(int percent)
    {
        // Repeated reports of the same percent raise no Changed event, which keeps the UI from
        // redrawing for nothing.
        if (percent == DownloadProgress)
        {
            return;
        }
        DownloadProgress = percent;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passes the package download's progress on to the coordinator.
    /// </summary>
    private sealed class DownloadProgressReporter(UpdateCoordinator owner) : IProgress<int>
    {
        public void Report(int value) => owner.ReportProgress(value);
    }
}
