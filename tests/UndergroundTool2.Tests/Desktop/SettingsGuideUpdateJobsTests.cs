/*
 * Exercises the startup notices, the update check and install, the Settings page and the user
 * guide, as a user would reach them. Most tests work on the shared main window and services from
 * TestProgram and count toasts before acting, so only toasts raised afterwards are considered.
 * Tests that change persisted state (settings, service mode, the options store) put it back before
 * they end. The helpers at the bottom find buttons by their content, click them through the
 * automation peer, pump the dispatcher while waiting for scroll positions, and find this test's
 * guide window among all the windows.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Logging;
using UndergroundTool2.Core.Processes;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// The startup notices and update check, the Settings page and the user guide (jobs.md A 5-6, K 65-68 and 79-81, L 82-83),
/// each done as a user does it in the one running program.
/// </summary>
public class SettingsGuideUpdateJobsTests
{
    /// <summary>
    /// Serial of the device the adb restart test waits for and selects again.
    /// </summary>
    private const string Serial = "emulator-5554";

    // ---- A. Startup ----

    [AvaloniaFact]
    public async Task UpdateCheckAtStartupAnnouncesTheFeedsVersionAndOpensTheUpdatesCard()
    {
        // The count is taken first, so earlier toasts are skipped when looking for this program's
        // notice.
        var shown = TestProgram.Toasts.Count;
        await TestProgram.ShowPage<DevicePage>();
        // Short enough that the Updates card starts below the fold.
        TestProgram.Window.Height = TestProgram.Window.MinHeight;
        // The dispatcher is run until the window has laid out at its smaller height.
        await ScrolledAsync(() => TestProgram.Window.ContentFrame.Bounds.Height < TestProgram.Window.MinHeight - 50);

        // This test's start of the program checks the feed 5 s after it starts (earlier tests' programs may still
        // announce theirs: this one's opens this window's Settings).
        var shell = TestProgram.Get<MainWindowViewModel>();
        // A delegate's Target is the instance its method belongs to, so only a notice whose click
        // handler belongs to this program's shell matches.
        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(shown).Any(t => t.OnClick?.Target == shell));
        var notice = TestProgram.Toasts.Skip(shown).First(t => t.OnClick?.Target == shell);
        Assert.Equal("Update available", notice.Title);
        Assert.Equal("Version 1.1.0 is available. Update it from Settings.", notice.Message);
        // Clicking the notice navigates to Settings, and the page should bring its Updates card
        // into view.
        notice.OnClick!();

        await TestProgram.WaitFor(() => TestProgram.Window.ContentFrame.Content is SettingsPage);
        var page = (SettingsPage)TestProgram.Window.ContentFrame.Content!;
        var card = page.FindControl<Border>("UpdatesCard")!;
        // The card counts as brought into view when the page has scrolled (Offset.Y > 0) and the
        // card's top is at or below the viewport's top with its bottom inside the viewport height.
        await ScrolledAsync(() => page.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { Offset.Y: > 0 } scroller
            && card.TranslatePoint(default, scroller) is { Y: >= 0 } top && top.Y + card.Bounds.Height <= scroller.Viewport.Height);
    }

    [AvaloniaFact]
    public async Task StartupNoticesWelcomeAFirstLaunchAndShowWhatsNewAfterAnUpgrade()
    {
        InterFont();
        // Each test's program starts on the run's settings, so a first launch and an upgrade are the program's startup
        // notice run again on a settings file of that kind, after this program's own (a welcome on the run's first launch).
        await TestProgram.WaitFor(() => TestProgram.Get<ISettingsService>().Settings.LastSeenVersion == AppInfo.Version);
        await Task.Delay(300);
        var shown = TestProgram.Toasts.Count;
        // null writes no settings file at all, which the notice treats as a first launch.
        var firstLaunch = await NoticeOnStartAsync(null);
        Assert.Equal(AppInfo.Version, firstLaunch.Settings.LastSeenVersion);
        var welcome = await ToastAsync("Welcome", shown);
        welcome.OnClick!();
        var guide = await GuideAsync();
        Assert.Equal("Getting started", ActiveChapter(guide));
        guide.Close();

        // A settings file holding an older version, 0.9.0, gives the What's new toast instead of
        // Welcome.
        var upgraded = await NoticeOnStartAsync("0.9.0");
        var whatsNew = await ToastAsync("What's new", shown);
        Assert.Equal("Updated to " + AppInfo.Version + ". Click to see what's new.", whatsNew.Message);
        Assert.Equal(AppInfo.Version, upgraded.Settings.LastSeenVersion);
        whatsNew.OnClick!();
        guide = await GuideAsync();
        Assert.Equal("Release notes", ActiveChapter(guide));
        Assert.NotNull(guide.FindControl<UndergroundTool2.Desktop.Controls.MarkdownView>("Chapter")!.FindAnchor("100"));
        guide.Close();

        // An ordinary start on a version already seen says nothing.
        await NoticeOnStartAsync(AppInfo.Version);
        await Task.Delay(300);
        // Single fails if the start on a version already seen raised a second toast of either
        // kind.
        Assert.Single(TestProgram.Toasts.Skip(shown), t => t.Title == "What's new");
        Assert.Single(TestProgram.Toasts.Skip(shown), t => t.Title == "Welcome");
    }

    // ---- K. Settings ----

    [AvaloniaFact]
    public async Task ChoosesWhereCapturedFilesGo()
    {
        var page = await TestProgram.ShowPage<SettingsPage>();
        var settings = TestProgram.Get<ISettingsService>();
        var before = settings.Settings.OutputDirectory;
        var chosen = Directory.CreateTempSubdirectory("ut2-captures-").FullName;

        // Click returns the command's task, which finishes only after the chooser has been
        // answered.
        await Picker.WithChooserAsync(TestProgram.Window, async () =>
        {
            var change = Click(page, "Change");
            var chooser = await Picker.ChooserAsync();
            chooser.Navigate(chosen);
            chooser.Ok();
            await TestProgram.WaitFor(() => change.IsCompleted);
        });

        Assert.Equal(chosen, TestProgram.Get<SettingsPageViewModel>().OutputDirectory);
        // The choice is checked both in the view model and in the settings file on disk.
        Assert.Contains(chosen, File.ReadAllText(AppPaths.SettingsFile));
        // Screenshots go to a "Screenshots" folder under the chosen directory.
        Assert.Equal(Path.Combine(chosen, "Screenshots"), await TestProgram.Get<IOutputFolderService>().GetOutputFolderAsync(OutputCategory.Screenshots));
        // The original output directory is put back and saved, so later tests see the run's
        // settings.
        settings.Settings.OutputDirectory = before;
        settings.Save();
    }

    [AvaloniaFact]
    public async Task SwitchesThemeAndDebugLoggingAndOpensTheLogFolder()
    {
        var page = await TestProgram.ShowPage<SettingsPage>();
        var viewModel = TestProgram.Get<SettingsPageViewModel>();
        // The page holds exactly one combo box, the theme picker; Single fails if that changes.
        var theme = page.GetLogicalDescendants().OfType<ComboBox>().Single();

        theme.SelectedItem = AppTheme.Dark;
        // Dark is checked on the actual variant applied, and also in the file on disk.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Assert.Equal(AppTheme.Dark, Saved().Theme);
        theme.SelectedItem = AppTheme.System;
        // System maps to the Default variant, which lets the platform decide.
        Assert.Equal(ThemeVariant.Default, Application.Current.RequestedThemeVariant);

        viewModel.DebugLoggingEnabled = true;
        // Debug logging lowers the file logger's minimum level to Debug; turning it off restores
        // Information.
        Assert.Equal(LogLevel.Debug, TestProgram.Get<FileLoggerProvider>().MinimumLevel);
        Assert.True(Saved().DebugLoggingEnabled);
        Assert.True(TestProgram.Get<MainWindowViewModel>().IsDebugLoggingEnabled);
        viewModel.DebugLoggingEnabled = false;
        Assert.Equal(LogLevel.Information, TestProgram.Get<FileLoggerProvider>().MinimumLevel);

        Assert.Equal([AppPaths.LogDirectory], await TestProgram.OpenedByDesktop(() => Click(page, "Open log folder")));
    }

    [AvaloniaFact]
    public async Task RestartsTheAdbServerAndKillsItAtExitOnlyWhenAsked()
    {
        var viewModel = TestProgram.Get<SettingsPageViewModel>();
        var lifecycle = TestProgram.Get<AdbLifecycleService>();
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == Serial));

        // With KillAdbOnExit off, stopping the lifecycle must leave the server on port 5037
        // answering.
        viewModel.KillAdbOnExit = false;
        await lifecycle.StopAsync(CancellationToken.None);
        // The delay leaves time for a kill that must not happen before the port is checked.
        await Task.Delay(500);
        Assert.True(TestProgram.Answers(5037));
        viewModel.KillAdbOnExit = true;
        Assert.True(Saved().KillAdbOnExit);
        await lifecycle.StopAsync(CancellationToken.None);
        // With KillAdbOnExit on, the port stops answering within the wait's limit of 5.
        await TestProgram.WaitFor(() => !TestProgram.Answers(5037), 5);

        var toasts = TestProgram.Toasts.Count;
        // The restart is awaited directly, so the server is expected to answer as soon as the
        // command returns.
        await viewModel.RestartAdbServerCommand.ExecuteAsync(null);

        Assert.True(TestProgram.Answers(5037));
        await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == Serial && d.State == DeviceConnectionState.Online));
        // The device is selected again once it is back online after the restart.
        monitor.SelectDevice(Serial);
        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(toasts).Any(t => t.Message == "The adb server was restarted."));
    }

    [AvaloniaFact]
    public async Task AServicePasswordIsRefusedAndTheOptionsStayLocked()
    {
        await TestProgram.ShowPage<SettingsPage>();
        // The Settings page never shows its service options card; the password dialog is the one the program builds,
        // over its main window, as that card's Unlock and the cloud gate show it.
        Assert.False(TestProgram.Get<SettingsPageViewModel>().IsServiceOptionsCardVisible);
        // The dialog is built through the factory the program registers, as its own callers get
        // it.
        var dialog = TestProgram.Get<Func<ServicePasswordDialog>>()();
        var shown = dialog.ShowAsync(TestProgram.Window);
        await TestProgram.WaitFor(() => Dialogs().Contains(dialog));
        // "service" is expected to be refused; the dialog stays open and shows its message.
        dialog.FindControl<TextBox>("PasswordInput")!.Text = "service";
        Click(dialog, "OK");
        await TestProgram.WaitFor(() => dialog.FindControl<TextBlock>("MessageText")!.IsVisible);
        Assert.Equal("Invalid password!", dialog.FindControl<TextBlock>("MessageText")!.Text);
        dialog.Hide();
        // The ShowAsync task completes only once the dialog is hidden.
        await shown;
        Assert.False(dialog.Unlocked);

        // What the gate keeps: the store locked, so the Fastboot page offers no brand choice and no production-mode save.
        Assert.False(TestProgram.Get<IServiceOptionsStore>().IsUnlocked);
        // A refused password writes no unlock state file.
        Assert.False(File.Exists(AppPaths.ServiceOptionsStateFile));
        var fastboot = TestProgram.Get<FastbootPageViewModel>();
        fastboot.RefreshServiceOptions();
        Assert.False(fastboot.AreServiceOptionsUnlocked);
    }

    [AvaloniaFact]
    public async Task ChecksForUpdatesNow()
    {
        var page = await TestProgram.ShowPage<SettingsPage>();
        var updates = TestProgram.Get<UpdateCoordinator>();
        // The check at startup has had its turn (the same coordinator serves both).
        await TestProgram.WaitFor(() => updates.Phase is not (UpdatePhase.Unchecked or UpdatePhase.Checking));
        var toasts = TestProgram.Toasts.Count;

        await TestProgram.WaitFor(() => FindButton(page, "Check for updates") is { IsEffectivelyEnabled: true });
        // The check runs anew: the phases it passes through, not only the startup check's result.
        var phases = new List<UpdatePhase>();
        // Distinct on the recorded phases leaves each phase once, in the order it was first
        // reached.
        updates.Changed += (_, _) => phases.Add(updates.Phase);
        Click(page, "Check for updates");

        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(toasts).Any(t => t.Title == "Updates"));
        Assert.Equal("Version 1.1.0 is available.", TestProgram.Toasts.Skip(toasts).First(t => t.Title == "Updates").Message);
        Assert.Equal([UpdatePhase.Checking, UpdatePhase.Available], phases.Distinct());
        Assert.Equal("Version 1.1.0 is available.", TestProgram.Get<SettingsPageViewModel>().UpdateStatus);
    }

    [AvaloniaFact]
    public async Task ShowsTheUpdatesNotesAndUpdateNowRunsToPkexec()
    {
        InterFont();
        var page = await TestProgram.ShowPage<SettingsPage>();
        var updates = TestProgram.Get<UpdateCoordinator>();
        // Update now is offered only once an update is available, so the test waits for that
        // phase.
        await TestProgram.WaitFor(() => updates.Phase == UpdatePhase.Available);
        await TestProgram.WaitFor(() => FindButton(page, "What's in 1.1.0") is { IsEffectivelyVisible: true });
        var toasts = TestProgram.Toasts.Count;

        Click(page, "What's in 1.1.0");
        await TestProgram.WaitFor(() => Dialogs().OfType<UpdateNotesDialog>().Any());
        var notes = Dialogs().OfType<UpdateNotesDialog>().Single();
        Assert.Equal("What's in 1.1.0", notes.Title);
        Assert.NotNull(notes.FindControl<UndergroundTool2.Desktop.Controls.MarkdownView>("Notes")!.FindAnchor("undergroundtool2-110"));
        // Accepting the notes dialog with its primary button starts the update.
        notes.Hide(FAContentDialogResult.Primary);

        // A deb build hands the install to apt through pkexec, a host not rebuilt here: the job runs to that call and
        // shows its refusal, and the update stays on offer.
        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(toasts).Any(t => t.Title == "Updates"));
        Assert.Equal("The update could not be installed. See the app log.", TestProgram.Toasts.Skip(toasts).First(t => t.Title == "Updates").Message);
        // The refused install does not move the coordinator off Available, so the update can still
        // be taken.
        Assert.Equal(UpdatePhase.Available, updates.Phase);
        Assert.Contains(Directory.GetFiles(AppPaths.LogDirectory, "app_*.log"),
            log => ReadShared(log).Contains("Could not update to 1.1.0") && ReadShared(log).Contains(ManifestUpdateService.Pkexec));
    }

    [AvaloniaFact]
    public async Task AnMsiBuildDownloadsTheInstallerAndRefusesOneThatFailsItsChecksum()
    {
        TestProgram.Start();
        var staging = Path.Combine(Directory.CreateTempSubdirectory("ut2-staging-").FullName, "update");
        // The service is built directly as an MSI build, installed at 1.0.0 against the program's
        // update feed.
        var msi = MsiUpdates(AppInfo.UpdateFeedUrl, staging);

        var update = await msi.CheckForUpdateAsync();
        var percent = 0;
        await msi.DownloadAsync(update!, new Progress<int>(p => percent = p));

        var installer = Path.Combine(staging, "UndergroundTool2-1.1.0-x64.msi");
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestProgram.RepoRoot, "stubs", "update-feed", "UndergroundTool2-1.1.0-x64.msi")), File.ReadAllBytes(installer));
        // Progress<T> reports through the synchronization context rather than inline, so 100% is
        // waited for rather than asserted at once.
        await TestProgram.WaitFor(() => percent == 100);

        // The same feed with the installer changed after its checksum was published.
        var altered = Directory.CreateTempSubdirectory("ut2-feed-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(TestProgram.RepoRoot, "stubs", "update-feed")))
        {
            File.Copy(file, Path.Combine(altered, Path.GetFileName(file)));
        }
        // The bytes appended after the checksum was published make the download fail its check.
        File.AppendAllText(Path.Combine(altered, "UndergroundTool2-1.1.0-x64.msi"), "tampered");
        // The altered copy is served locally on port 8801 over HTTP for this test only.
        using var feed = TestProgram.StartQuietly("python3", $"-m http.server 8801 --bind 127.0.0.1 --directory {altered}");
        try
        {
            msi = MsiUpdates("http://127.0.0.1:8801/", staging);
            await TestProgram.WaitFor(() => TestProgram.Answers(8801));
            update = await msi.CheckForUpdateAsync();
            await Assert.ThrowsAsync<InvalidDataException>(() => msi.DownloadAsync(update!));
            // The installer was at this path after the first download; the failed download leaves
            // none there.
            Assert.False(File.Exists(installer));
        }
        finally
        {
            // The server process is killed even if an assertion failed.
            feed.Kill();
        }
    }

    [AvaloniaFact]
    public async Task AboutShowsTheVersionReleaseNotesAndLicences()
    {
        InterFont();
        var page = await TestProgram.ShowPage<SettingsPage>();
        // The About card shows "Version" followed by AppInfo.Version.
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Version " + AppInfo.Version);

        Click(page, "Release notes");
        var guide = await GuideAsync();
        Assert.Equal("Release notes", ActiveChapter(guide));
        Assert.NotNull(guide.FindControl<UndergroundTool2.Desktop.Controls.MarkdownView>("Chapter")!.FindAnchor("100"));
        guide.Close();

        Assert.True(File.Exists(AppPaths.ThirdPartyNoticesFile));
        Assert.Equal([AppPaths.ThirdPartyNoticesFile], await TestProgram.OpenedByDesktop(() => Click(page, "View licences")));
    }

    // ---- L. User guide ----

    [AvaloniaFact]
    public async Task F1OpensThePagesChapterAndTheFooterItemTheGuidesStart()
    {
        InterFont();
        var window = TestProgram.Window;
        await TestProgram.ShowPage<SettingsPage>();

        // F1 opens the guide at the chapter for the current page, here Settings.
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        var guide = await GuideAsync();
        Assert.Equal("Settings", ActiveChapter(guide));
        guide.Close();

        var item = window.UserGuideItem;
        // The footer item is clicked at its centre, translated into window coordinates, as a
        // pointer would click it.
        var centre = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        guide = await GuideAsync();
        Assert.Equal("Getting started", ActiveChapter(guide));
        // Opening the guide from the footer leaves the main window on the page it was showing.
        Assert.IsType<SettingsPage>(window.ContentFrame.Content);
        guide.Close();
    }

    [AvaloniaFact]
    public async Task SearchesFollowsLinksAndCopiesCode()
    {
        InterFont();
        TestProgram.Get<GuideWindowService>().Open();
        var guide = await GuideAsync();
        var viewModel = guide.ViewModel;

        viewModel.Query = "package SIDELOAD";
        Assert.Equal("ADB › Sideload", viewModel.Results[0].Title);
        viewModel.Results[0].Open.Execute(null);
        Assert.Equal("ADB", ActiveChapter(guide));
        // The query is cleared so the result list does not stay over the chapter.
        viewModel.Query = "";

        // At its minimum height the guide window must scroll to reach the anchors below.
        guide.Height = guide.MinHeight;
        var scroller = guide.FindControl<ScrollViewer>("Scroller")!;
        viewModel.FollowLink("settings.md#updates");
        Assert.Equal("Settings", ActiveChapter(guide));
        await ScrolledAsync(() => scroller.Offset.Y > 0);
        var updates = scroller.Offset.Y;
        viewModel.FollowLink("#captured-files");
        // A link with only an anchor stays in the current chapter; here it is expected to scroll
        // to a position above the Updates anchor but still past the top.
        await ScrolledAsync(() => scroller.Offset.Y > 0 && scroller.Offset.Y < updates);
        // A link to a chapter that does not exist leaves the current chapter shown.
        viewModel.FollowLink("missing.md");
        Assert.Equal("Settings", ActiveChapter(guide));
        viewModel.FollowLink("adb.md");
        Assert.Equal("ADB", ActiveChapter(guide));
        Assert.Equal(["https://developer.android.com/studio/debug/dev-options"],
            await TestProgram.OpenedByDesktop(() => viewModel.FollowLink("https://developer.android.com/studio/debug/dev-options")));

        var shown = TestProgram.Toasts.Count;
        // The Copy button is the only button whose tooltip is "Copy", on the one code block the
        // ADB chapter shows.
        var copy = guide.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Copy");
        ((Avalonia.Automation.Provider.IInvokeProvider)Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(copy)).Invoke();
        await ToastAsync("Copied", shown);
        Assert.Equal("getprop ro.build.version.release", (await TestProgram.Window.Clipboard!.TryGetTextAsync())?.Trim());
        guide.Close();
    }

    [AvaloniaFact]
    public async Task ServiceOnlyChaptersShowOnlyInServiceMode()
    {
        InterFont();
        var shell = TestProgram.Get<MainWindowViewModel>();
        // Service mode is kept on disk: start from it off, and leave it as found.
        var before = shell.IsServiceModeActive;
        if (before)
        {
            TapLogo(shell);
        }
        TestProgram.Get<GuideWindowService>().Open();
        var guide = await GuideAsync();
        var viewModel = guide.ViewModel;
        viewModel.Query = "fastboot";

        // With service mode off, neither the contents nor the search results list service-only
        // chapters.
        Assert.DoesNotContain(viewModel.Contents, row => row.Title is "Cloud" or "Fastboot");
        Assert.DoesNotContain(viewModel.Results, row => row.Title.StartsWith("Fastboot"));
        TapLogo(shell);
        Assert.Contains(viewModel.Contents, row => row.Title == "Fastboot");
        Assert.Contains(viewModel.Results, row => row.Title.StartsWith("Fastboot"));
        viewModel.FollowLink("fastboot.md");
        Assert.Equal("Fastboot", ActiveChapter(guide));

        TapLogo(shell);
        // Turning service mode off while a service-only chapter is shown sends the guide back to
        // Getting started.
        Assert.Equal("Getting started", ActiveChapter(guide));
        Assert.DoesNotContain(viewModel.Contents, row => row.Title is "Cloud" or "Fastboot");
        guide.Close();
        if (before)
        {
            TapLogo(shell);
        }
    }

    [AvaloniaFact]
    public async Task SavesTheWholeGuideAsMarkdown()
    {
        InterFont();
        TestProgram.Get<GuideWindowService>().Open();
        var guide = await GuideAsync();
        var folder = Directory.CreateTempSubdirectory("ut2-guide-").FullName;

        await Picker.WithChooserAsync(guide, async () =>
        {
            var saving = guide.ViewModel.SaveGuideCommand.ExecuteAsync(null);
            var chooser = await Picker.ChooserAsync();
            // The chooser suggests a file name built from AppInfo.Version.
            Assert.Equal("UndergroundTool2-guide-" + AppInfo.Version + ".md", chooser.FileName);
            chooser.Navigate(folder);
            chooser.Ok();
            await TestProgram.WaitFor(() => saving.IsCompleted);
        });

        var saved = File.ReadAllText(Path.Combine(folder, "UndergroundTool2-guide-" + AppInfo.Version + ".md"));
        Assert.StartsWith("# Getting started", saved);
        // Links between chapters are rewritten to anchors within the single saved file.
        Assert.Contains("[Logs](#logs)", saved);
        Assert.Contains("[ADB page](#capture)", saved);
        Assert.Contains("## 1.0.0", saved);
        // The Fastboot chapter is saved exactly when service mode is on.
        Assert.Equal(TestProgram.Get<MainWindowViewModel>().IsServiceModeActive, saved.Contains("# Fastboot"));
        guide.Close();
    }

    // ---- Helpers ----

    /// <summary>The settings as the file on disk holds them.</summary>
    private static AppSettings Saved() => new SettingsService(AppPaths.SettingsFile, NullLogger<SettingsService>.Instance).Settings;

    /// <summary>The toast titled <paramref name="title"/> among those shown after the first <paramref name="since"/>.</summary>
    private static async Task<Notification> ToastAsync(string title, int since)
    {
        // Start ensures this test's program is running before its toasts are awaited.
        TestProgram.Start();
        await TestProgram.WaitFor(() => TestProgram.Toasts.Skip(since).Any(t => t.Title == title));
        // The newest matching toast is returned, so an older one with the same title is not
        // picked.
        return TestProgram.Toasts.Skip(since).Last(t => t.Title == title);
    }

    /// <summary>
    /// The program's startup notice on a settings file that holds <paramref name="lastSeen"/>, or none at all when null.
    /// </summary>
    private static async Task<SettingsService> NoticeOnStartAsync(string? lastSeen)
    {
        // Each call gets its own temporary folder, so runs never share a settings file.
        var file = Path.Combine(Directory.CreateTempSubdirectory("ut2-settings-").FullName, "settings.json");
        if (lastSeen is not null)
        {
            var written = new SettingsService(file, NullLogger<SettingsService>.Instance);
            written.Settings.LastSeenVersion = lastSeen;
            written.Save();
        }
        var settings = new SettingsService(file, NullLogger<SettingsService>.Instance);
        // The notice service gets the program's other services but this settings file, so it acts
        // as it would on starting with that file.
        var notice = ActivatorUtilities.CreateInstance<StartupNoticeService>(TestProgram.Start().Services, (ISettingsService)settings);
        await notice.StartAsync(CancellationToken.None);
        // The notice is done once it has recorded the current version in the settings.
        await TestProgram.WaitFor(() => settings.Settings.LastSeenVersion == AppInfo.Version);
        return settings;
    }

    /// <summary>
    /// The Inter font Program.BuildAvaloniaApp adds (WithInterFont), which the guide window and the update notes name
    /// (fonts:Inter); TestProgram's builder leaves it out, so a test that opens either adds it to its own program.
    /// </summary>
    private static void InterFont()
    {
        TestProgram.Start();
        try
        {
            FontManager.Current.AddFontCollection(new Avalonia.Fonts.Inter.InterFontCollection());
        }
        catch (ArgumentException)
        {
            // This test's program has it already.
        }
    }

    /// <summary>This test's guide window (the window list is shared by every test's program: the newest open one).</summary>
    private static async Task<GuideWindow> GuideAsync()
    {
        // A guide window counts only once it is visible and its contents have loaded.
        await TestProgram.WaitFor(() => TestProgram.Windows.OfType<GuideWindow>().Any(w => w.IsVisible && w.ViewModel.Contents.Count > 0));
        return TestProgram.Windows.OfType<GuideWindow>().Last(w => w.IsVisible && w.ViewModel.Contents.Count > 0);
    }

    /// <summary>
    /// Single fails if no chapter, or more than one, is marked active.
    /// </summary>
    private static string ActiveChapter(GuideWindow guide) => guide.ViewModel.Contents.Single(row => row.IsActive).Title;

    /// <summary>
    /// Scrolling to an anchor or a card waits for the layout, in a job at Loaded priority; the jobs are run while waiting.
    /// </summary>
    private static Task ScrolledAsync(Func<bool> scrolled) => TestProgram.WaitFor(() =>
    {
        // Running the dispatcher's pending jobs lets the scroll happen between checks.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return scrolled();
    });

    /// <summary>
    /// All dialogs in the main window's tree, including ones that have just been hidden.
    /// </summary>
    private static IEnumerable<FAContentDialog> Dialogs() => TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>();

    private static Button Button(Control root, string content) => FindButton(root, content)!;

    private static Button? FindButton(Control root, string content) =>
        root.GetLogicalDescendants().Concat(root.GetVisualDescendants()).OfType<Button>().Distinct().SingleOrDefault(b => Equals(b.Content, content));

    /// <summary>Clicks the button showing <paramref name="content"/>; the task is its command's, when it has one.</summary>
    private static Task Click(Control root, string content)
    {
        var button = Button(root, content);
        // As a click does: the button's own handlers, then its command.
        ((Avalonia.Automation.Provider.IInvokeProvider)Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        // Buttons without an async command return a completed task, so callers can await either
        // kind.
        return (button.Command as CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)?.ExecutionTask ?? Task.CompletedTask;
    }

    private static void TapLogo(MainWindowViewModel shell)
    {
        // Ten taps switch service mode once, either way.
        for (var tap = 0; tap < 10; tap++)
        {
            shell.RegisterLogoTap();
        }
    }

    private static ManifestUpdateService MsiUpdates(string feed, string staging) => new(
        new HttpClientHandler(),
        TestProgram.Get<IProcessRunner>(),
        InstallKind.Msi,
        feed,
        "1.0.0",
        staging,
        NullLogger<ManifestUpdateService>.Instance);

    private static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing allow opening a log the logger still has open, or may
        // remove.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }
}
