using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Decides, exactly once, what to announce when the app opens: the user guide on a
/// first launch, the highlights of a new version after an upgrade, or nothing on an
/// ordinary start. That one choice and its reasoning live in <see cref="StartupNotice"/>;
/// this service only owns the side effects — putting the notice on screen and recording
/// the version.
/// </summary>
/// <remarks>
/// Runs detached rather than awaited by <c>App.OnFrameworkInitializationCompleted</c>,
/// because the window it talks through does not exist until that method returns.
/// </remarks>
public sealed class StartupNoticeService : IHostedService
{
    private readonly ISettingsService settingsService;
    private readonly Func<GuideCatalog> catalog;
    private readonly IToastService toastService;
    private readonly GuideWindowService guide;
    private readonly ILogger<StartupNoticeService> logger;

    public StartupNoticeService(
        ISettingsService settingsService,
        Func<GuideCatalog> catalog,
        IToastService toastService,
        GuideWindowService guide,
        ILogger<StartupNoticeService> logger)
    {
        this.settingsService = settingsService;
        this.catalog = catalog;
        this.toastService = toastService;
        this.guide = guide;
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The host does not wait on this; CancellationToken.None keeps host shutdown from
        // cancelling the task before it starts.
        _ = Task.Run(Run, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void Run()
    {
        try
        {
            // FileExisted tells a first launch, with no settings file yet, apart from an upgrade.
            Announce(StartupNotice.Decide(
                settingsService.FileExisted,
                settingsService.Settings.LastSeenVersion,
                AppInfo.Version,
                // Passed as a delegate, so the release notes are read only if Decide asks for them.
                () => catalog().ReleaseNotes));
        }
        catch (Exception ex)
        {
            // A notice that fails to appear is not worth a logged error; the user can still open the guide.
            logger.LogWarning(ex, "Could not decide the startup notice");
        }

        // Only an actual change is written back: on every ordinary launch the value is
        // already current and saving would needlessly rewrite the settings file.
        if (settingsService.Settings.LastSeenVersion != AppInfo.Version)
        {
            settingsService.Settings.LastSeenVersion = AppInfo.Version;
            settingsService.Save();
        }
    }

    private void Announce(StartupNotice? notice)
    {
        if (notice is null)
        {
            return; // An ordinary start on a version already seen.
        }

        switch (notice.Kind)
        {
            case StartupNoticeKind.GettingStarted:
                logger.LogInformation("First launch here: pointing to the user guide");
                // The persistent form stays until dismissed or clicked, as the welcome would
                // otherwise be missed.
                toastService.ShowPersistentInfo(
                    StartupNoticeText.WelcomeTitle,
                    StartupNoticeText.Welcome,
                    () => guide.Show(null, null));
                break;

            // A what's-new notice without a section is dropped silently, since there would be no
            // anchor to open.
            case StartupNoticeKind.WhatsNew when notice.Section is not null:
                logger.LogInformation("Announcing what's new in {Version}", AppInfo.Version);
                toastService.ShowPersistentInfo(
                    StartupNoticeText.WhatsNewTitle,
                    StartupNoticeText.WhatsNew(AppInfo.Version),
                    () => guide.Show(GuideCatalog.ReleaseNotesId, notice.Section.Anchor));
                break;
        }
    }
}
