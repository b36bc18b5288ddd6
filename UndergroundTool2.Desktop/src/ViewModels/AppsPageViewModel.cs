/*
 * Backs the page that lists a device's installed apps and acts on them. RefreshAsync reads the
 * package list and user id over adb into _allPackages, sorted by name. ApplyFilter derives
 * Packages from that list by the system-app switch and the filter text, and clears the selection
 * each time. The view fills SelectedPackages and must call OnSelectionChanged so the
 * selection-bound commands follow it. Each action copies the selection, checks OnlineSerial, runs
 * through the base class's batch or busy helpers with the captured user id, then reads the list
 * again. When the serial is carried by a cloud bridge whose target is Synthetic, install and
 * uninstall go through the gateway one app at a time instead of adb, and several actions on the
 * agent package are refused while any bridge is open.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public partial class AppsPageViewModel : PageViewModelBase
{
    // Allowed types
    private static readonly FilePickerFileType ApkFileType = new("Android packages")
    {
        Patterns = new[] { "*.apk", "*.apks" },
        MimeTypes = new[] { "application/vnd.android.package-archive", "application/zip" },
    };

    private readonly IAdbService _adbService;
    private readonly IToastService _toastService;
    private readonly IFilePickerService _filePicker;
    private readonly IOutputFolderService _outputFolders;
    private readonly AppDownloader _downloader;
    private readonly IShellService _shellService;

    /// <summary>
    /// Cloud services, consulted only when the online serial has a bridge; with no bridge every
    /// path below falls back to plain adb.
    /// </summary>
    private readonly ICloudBridgeService _bridges;
    private readonly ICloudOnboardingService _onboarding;
    private readonly ICloudGatewayClient _gateway;

    /// <summary>
    /// Full package list from the last read, sorted by name and never filtered; Packages is always
    /// derived from it by ApplyFilter.
    /// </summary>
    private IReadOnlyList<InstalledPackage> _allPackages = Array.Empty<InstalledPackage>();
    /// <summary>
    /// The user id reported with the last package list, passed to every per-user adb call; it stays
    /// zero until the first successful refresh.
    /// </summary>
    private int _userId;

    /// <summary>
    /// Replaced as a whole list on each filter pass rather than edited in place, so the property
    /// change is what tells the view to redraw.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<InstalledPackage> _packages = Array.Empty<InstalledPackage>();
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private bool _showSystemApps = false;

    /// <summary>
    /// Set by ReadSessionKind; a change re-evaluates Uninstall, because an agent session allows one
    /// app at a time there, and it also decides whether PermissionChanger is offered.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UninstallSelectedCommand))]
    
    private bool _isSyntheticSession;

    /// <summary>
    /// True when the Apps output folder exists and holds at least one file at its top level; it
    /// gates the open-folder command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDownloadedAppsCommand))]
    
    private bool _hasDownloadedApps;

    /// <summary>
    /// Filled in place by the view, so it raises no change notification of its own;
    /// OnSelectionChanged has to be called after every edit.
    /// </summary>
    public IList<InstalledPackage> SelectedPackages { get; } = new List<InstalledPackage>();

    /// <summary>
    /// Raised with the details read by ViewDetailsAsync; nothing is raised when that read fails.
    /// </summary>
    public event EventHandler<AppDetails>? AppDetailsReady;

    public AppsPageViewModel(IDeviceMonitorService monitor, IAdbService adbService, IDialogService dialogService,
        IUiDispatcher dispatcher, IToastService toastService, IFilePickerService filePicker,
        IOutputFolderService outputFolders, AppDownloader downloader, IShellService shellService,
        ICloudBridgeService bridges, ICloudOnboardingService onboarding, ICloudGatewayClient gateway, ILogger<AppsPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _adbService = adbService;
        _toastService = toastService;
        _filePicker = filePicker;
        _outputFolders = outputFolders;
        _downloader = downloader;
        _shellService = shellService;
        _bridges = bridges;
        _onboarding = onboarding;
        _gateway = gateway;
    }

    /// <summary>
    /// Re-evaluates every command, both the page-wide ones and the selection-bound ones, so a
    /// change in busy or online state reaches all buttons at once.
    /// </summary>
    protected override void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        InstallApkCommand.NotifyCanExecuteChanged();
        UninstallSelectedCommand.NotifyCanExecuteChanged();
        ViewDetailsCommand.NotifyCanExecuteChanged();
        NotifyActionCommands();
    }

    private void NotifyActionCommands()
    {
        DownloadCommand.NotifyCanExecuteChanged();
        ForceStopCommand.NotifyCanExecuteChanged();
        ClearDataCommand.NotifyCanExecuteChanged();
        DisableCommand.NotifyCanExecuteChanged();
        EnableCommand.NotifyCanExecuteChanged();
    }

    protected override void OnBatchSucceeded(string title, string message) => _toastService.ShowSuccess(title, message);

    /// <summary>
    /// The session kind and folder state are read before base.OnNavigatedTo runs, so both are
    /// current by the time the base class does its own work.
    /// </summary>
    public override void OnNavigatedTo()
    {
        ReadSessionKind();
        RefreshDownloadedState();
        base.OnNavigatedTo();
    }

    [RelayCommand(CanExecute = nameof(HasDownloadedApps))]
    private void OpenDownloadedApps()
    {
        // The folder may have been emptied since the button was enabled; re-reading first disables
        // the command through HasDownloadedApps instead of opening an empty folder.
        RefreshDownloadedState();
        if (!HasDownloadedApps)
            return;

        var folder = _outputFolders.TryGetExistingFolder(OutputCategory.Apps);
        if (folder is not null)
            RunGuarded(() => _shellService.OpenFolder(folder), "Open folder");
    }

    // The folder is the shared Apps output folder. Whatever else lands there counts too, which is what the button promises
    private void RefreshDownloadedState()
    {
        var folder = _outputFolders.TryGetExistingFolder(OutputCategory.Apps);
        // Only files directly in the folder count, not files in subfolders, and Any stops at the
        // first file found.
        HasDownloadedApps = folder is not null && Directory.EnumerateFiles(folder).Any();
    }

    protected override void OnActiveDeviceChanged() => ReadSessionKind();

    /// <summary>
    /// True only when the device is online and the bridge for its serial targets Synthetic; an
    /// offline device, a missing bridge or any other target gives false.
    /// </summary>
    private void ReadSessionKind() => IsSyntheticSession = OnlineSerial is { } s && _bridges.ForSerial(s)?.Target == CloudSessionTarget.Synthetic;

    // One app at a time on an agent session, because each one opens a confirmation on the handset and the result does not come back here. A system app is refused outright
    private bool CanUninstall() => CanAct() && (IsSyntheticSession ? SelectedPackages.Count == 1 : SelectedPackages.Count > 0) && !SelectedPackages.Any(p => p.IsSystem);

    // The reason the button sits idle, or null when a selection makes it live. A disabled control swallows its own hover, so the reason has to live somewhere else
    public string? UninstallTip => SelectedPackages.Any(p => p.IsSystem)
        ? AppActionText.SystemAppNotUninstallable
        : null;

    private bool CanViewDetails() => CanAct() && SelectedPackages.Count == 1;
    private bool CanActOnSelection() => CanAct() && SelectedPackages.Count > 0;
    /// <summary>
    /// A mixed selection enables both Disable and Enable, and each of them then acts only on the
    /// packages in the matching state.
    /// </summary>
    private bool CanDisable() => CanAct() && SelectedPackages.Any(p => !p.IsDisabled);
    private bool CanEnable() => CanAct() && SelectedPackages.Any(p => p.IsDisabled);

    /// <summary>
    /// Also called by ApplyFilter after it clears the selection, so the tooltip and buttons never
    /// refer to rows that are gone.
    /// </summary>
    public void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(UninstallTip));
        UninstallSelectedCommand.NotifyCanExecuteChanged();
        ViewDetailsCommand.NotifyCanExecuteChanged();
        NotifyActionCommands();
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private async Task DownloadAsync()
    {
        // Ask for the folder once, up front, rather than between packages where a dialog would strand the run half-way
        var serial = OnlineSerial;
        // Copied so a selection change during the run does not alter which packages are
        // downloaded.
        var selected = SelectedPackages.ToList();
        // The folder prompt is skipped when the device is offline, and a cancelled prompt returns
        // null, which ends the command before anything runs.
        var folder = serial is null ? null : await _outputFolders.GetOutputFolderAsync(OutputCategory.Apps);
        if (serial is null || folder is null || selected.Count == 0)
            return;

        // Captured once so every package in the batch uses the same user even if a refresh updates
        // _userId part-way.
        var user = _userId;
        var downloads = new List<AppDownload>();
        // Progress<T> posts each report to the context captured when it is constructed, so Status
        // is set on the thread this command started on.
        var progress = new Progress<AppDownloadProgress>(p =>
            Status = $"Downloading {p.Part} of {p.Count}: {p.FileName} ({Formatting.Bytes(p.SizeBytes)})…");

        // Each finished download is added to the list, and the summary is built from that list
        // once the batch ends.
        await RunBatchAsync(selected, "Download APK", "Downloading",
            package => package.Name,
            async (package, token) => downloads.Add(await _downloader.DownloadAsync(serial, user, package.Name, folder, progress, token)),
            _ => AppActionText.Downloaded(downloads));

        // Re-read so the open-folder button enables as soon as the first file lands.
        RefreshDownloadedState();
    }

    [RelayCommand(CanExecute = nameof(CanDisable))]
    private async Task DisableAsync()
    {
        // Only enabled packages are passed on; with three selected and one already disabled, two
        // are disabled.
        var selected = SelectedPackages.Where(p => !p.IsDisabled).ToList();
        // The agent check comes before the confirmation so the user is not asked to confirm
        // something that will be refused.
        if (await RefusedForTheAgentAsync("Disable", selected))
            return;

        if (!await DialogService.ConfirmAsync("Disable", AppActionText.ConfirmDisable(Names(selected)),
                "Disable", "Cancel"))
            return;

        await RunOnSelectionAsync(selected, "Disable", "Disabling", "disabled",
            (serial, user, package, token) => _adbService.SetEnabledAsync(serial, user, package, false, token));
    }

    // Bring back what Disable removed. No confirmation, it is the recovery path rather than another way to lose something, and Disable already carries one in front of it
    [RelayCommand(CanExecute = nameof(CanEnable))]
    private Task EnableAsync()
    {
        // Only disabled packages are enabled; any already enabled in the selection are left out of
        // the batch.
        var selected = SelectedPackages.Where(p => p.IsDisabled).ToList();
        return RunOnSelectionAsync(selected, "Enable", "Enabling", "enabled",
            (serial, user, package, token) => _adbService.SetEnabledAsync(serial, user, package, true, token));
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private async Task ForceStopAsync()
    {
        // All selected packages are stopped, with the agent refused first while a bridge is open.
        var selected = SelectedPackages.ToList();
        if (await RefusedForTheAgentAsync("Force stop", selected))
            return;

        await RunOnSelectionAsync(selected, "Force stop", "Stopping", "stopped",
            (serial, user, package, token) => _adbService.ForceStopAsync(serial, user, package, token));
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private async Task ClearDataAsync()
    {
        // Clearing data carries both the agent refusal and a confirmation, in that order.
        var selected = SelectedPackages.ToList();
        if (await RefusedForTheAgentAsync("Clear data", selected))
            return;

        if (!await DialogService.ConfirmAsync("Clear data", AppActionText.ConfirmClearData(Names(selected)),
                "Clear data", "Cancel"))
            return;

        await RunOnSelectionAsync(selected, "Clear data", "Clearing", "cleared",
            (serial, user, package, token) => _adbService.ClearDataAsync(serial, user, package, token));
    }

    // Runs one action over the given packages, then reads the list again
    private async Task RunOnSelectionAsync(IReadOnlyList<InstalledPackage> packages, string title, string verb, string pastTense,
        Func<string, int, string, CancellationToken, Task> action)
    {
        // Returns without a batch or refresh when the device is offline or the given list is
        // empty.
        var serial = OnlineSerial;
        if (serial is null || packages.Count == 0)
            return;

        // Captured outside the lambda so the whole batch uses one user id.
        var user = _userId;
        await RunBatchAsync(packages, title, verb,
            package => package.Name,
            (package, token) => action(serial, user, package.Name, token),
            _ => AppActionText.Done(Names(packages), pastTense));

        // The list is read again once the batch returns, so enabled and disabled states on screen
        // match the device.
        await RefreshAsync();
    }

    private static List<string> Names(IEnumerable<InstalledPackage> packages) => packages.Select(p => p.Name).ToList();

    // The package of the agent that carries a cloud session
    private static bool IsAgent(InstalledPackage package) => package.Name == AgentPackage.Name;

    // Acting on the agent would end the session that carries these commands, so it is refused while a bridge is open
    private async Task<bool> RefusedForTheAgentAsync(string title, IReadOnlyList<InstalledPackage> packages)
    {
        // Refusal needs both conditions: the agent among the packages and a bridge for the online
        // serial, of any target, not only Synthetic.
        if (!packages.Any(IsAgent) || CarryingBridge() is not { } bridge)
            return false;

        await DialogService.ShowErrorAsync(title, CloudPackageText.WouldEndTheConnection(bridge.Device.Name));
        return true;
    }

    /// <summary>
    /// The bridge for the online serial, or null when offline or when the serial has no bridge.
    /// </summary>
    private CloudBridge? CarryingBridge() => OnlineSerial is { } serial ? _bridges.ForSerial(serial) : null;

    [RelayCommand(CanExecute = nameof(CanViewDetails))]
    private async Task ViewDetailsAsync()
    {
        var serial = OnlineSerial;
        // CanViewDetails guarantees exactly one selected package, so index zero is read before the
        // serial check.
        var package = SelectedPackages[0];
        if (serial is null)
            return;

        await BusyAsync(async token =>
        {
            var details = await _adbService.GetAppDetailsAsync(serial, package.Name, token);
            // Raised from inside the busy callback, after the read completes and before BusyAsync
            // returns.
            AppDetailsReady?.Invoke(this, details);
        }, "Failed to read app details");
    }

    /// <summary>
    /// Null on an agent session, so the details dialog has nothing to call for granting or revoking
    /// there; read afresh each time the view asks.
    /// </summary>
    public Func<string, string, bool, CancellationToken, Task<AppDetails>>? PermissionChanger
        => IsSyntheticSession ? null : SetPermissionAsync;

    // Grants or revokes, then reads the details again so the dialog shows what the device now holds
    private async Task<AppDetails> SetPermissionAsync(string packageName, string permission, bool grant, CancellationToken cancellationToken)
    {
        // Throws instead of returning, because the caller expects fresh details and there is no
        // device to read them from.
        var serial = OnlineSerial ?? throw new InvalidOperationException("The device is not online.");

        // Revoking from the agent would sever the connection that is carrying these calls, so it is refused while the bridge is open
        if (!grant && packageName == AgentPackage.Name && CarryingBridge() is { } bridge)
            throw new InvalidOperationException(CloudPackageText.WouldEndTheConnection(bridge.Device.Name));

        // Both calls use the user id from the last list read, and either failure propagates before
        // the details are read.
        if (grant)
            await _adbService.GrantPermissionAsync(serial, _userId, packageName, permission, cancellationToken);
        else
            await _adbService.RevokePermissionAsync(serial, _userId, packageName, permission, cancellationToken);

        // The returned details replace what the dialog was showing, so it reflects the permission
        // state after the change.
        return await _adbService.GetAppDetailsAsync(serial, packageName, cancellationToken);
    }

    protected override async Task LoadAsync()
    {
        // Offline: the list is emptied and filtered once more, which clears the selection and
        // leaves Status empty.
        if (OnlineSerial is null)
        {
            _allPackages = Array.Empty<InstalledPackage>();
            ApplyFilter();
            return;
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RefreshAsync()
    {
        var serial = OnlineSerial;
        if (serial is null)
            return;

        await BusyAsync(async token =>
        {
            // The list call also reports the user id, stored so later per-user actions target the
            // same user as the rows shown.
            var result = await _adbService.ListPackagesAsync(serial, token);
            _userId = result.UserId;
            // Sorted without regard to case, so names differing only in case sit next to each
            // other.
            _allPackages = result.Packages.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            ApplyFilter();
        }, "Failed to list installed apps");
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task InstallApkAsync()
    {
        // Several files can be picked at once; picked entries not on this PC come back counted in
        // SkippedCount rather than in Paths.
        var picked = await _filePicker.PickFilesAsync("Select your APK…", allowMultiple: true, ApkFileType);
        if (picked.Count == 0)
        {
            // Files that are not on this PC are skipped, and a dialog that closes without doing anything reads as one that installed nothing
            if (picked.SkippedCount > 0)
                await DialogService.ShowErrorAsync("Install APK", "Those files are not on this PC. Copy them here and try again.");
            return;
        }

        // Picked paths go through the same install path as dropped files.
        await InstallFilesAsync(picked.Paths);
    }

    // The same install the picker runs, reached by dragging onto the page instead. Anything that is not an APK or a bundle is told that rather than left to look like a drag that nothing answered
    public async Task InstallDroppedFilesAsync(IEnumerable<string> files)
    {
        // The extension test ignores case, so App.APK counts; non-package files are dropped
        // silently when at least one package remains.
        var names = files.Where(f => IsApk(f) || IsBundle(f)).ToArray();
        if (names.Length == 0)
        {
            await DialogService.ShowErrorAsync("Install APK", "Wrong file format. Drop .apk or .apks files.");
            return;
        }

        await InstallFilesAsync(names);
    }

    private static bool IsApk(string file) => Path.GetExtension(file).Equals(".apk", StringComparison.OrdinalIgnoreCase);
    private static bool IsBundle(string file) => Path.GetExtension(file).Equals(".apks", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks one of three routes: the agent install request for a Synthetic session, plain adb with
    /// no bridge, or the onboarding watch for any other bridge.
    /// </summary>
    private async Task InstallFilesAsync(IReadOnlyList<string> files)
    {
        var serial = OnlineSerial;
        if (serial is null)
            return;

        // An agent session cannot install a bundle, the agent hands Android one APK file only.
        // The device's own adb installs bundles as usual.
        var bridge = _bridges.ForSerial(serial);
        // Checked before anything runs, so a batch holding any bundle is refused as a whole on an
        // agent session.
        if (bridge?.Target == CloudSessionTarget.Synthetic)
        {
            if (files.Any(IsBundle))
            {
                await DialogService.ShowErrorAsync("Install APK", CloudPackageText.NoSplitApps);
                return;
            }
            // The agent route handles only a single plain APK and returns without refreshing the
            // list.
            await AskToInstallAsync(bridge, serial, files);
            return;
        }

        // A bundle is reported by its app's name rather than its file name.
        string? lastBundle = null;

        // The summary names a single file by its file name or, for a bundle, by the app name
        // InstallBundleAsync returned; two or more files give a count, e.g. 3 apps installed.
        await RunBatchAsync(files, "Install APK", "Installing",
            file => Path.GetFileName(file),
            async (file, token) =>
            {
                // Bundles unpack first and install as a split set; plain APKs go to adb directly
                // or through the bridge watch.
                if (IsBundle(file))
                    lastBundle = await InstallBundleAsync(bridge, serial, file, token);
                else if (bridge is null)
                    await _adbService.InstallApkAsync(serial, file, cancellationToken: token);
                else
                    await InstallOverTheBridgeAsync(bridge, serial, t => _adbService.InstallApkAsync(serial, file, cancellationToken: t), token);
            },
            count => count == 1 ? (IsBundle(files[0]) ? lastBundle : Path.GetFileName(files[0])) + " installed." : $"{count} apps installed.");

        // If the install replaced the agent the bridge is gone, and there is no handset left to read
        if (bridge is not null && !IsStillBridged(bridge, serial))
        {
            // Emptying the list here also clears the selection and status, rather than asking a
            // device that is no longer reachable.
            _allPackages = Array.Empty<InstalledPackage>();
            ApplyFilter();
            return;
        }

        // With the bridge unchanged, or no bridge at all, the list is read again to show what the
        // install added.
        await RefreshAsync();
    }

    // A session cannot run adb install, but it can carry the file and ask the agent to open it, which puts the install confirmation in front of whoever is holding the device instead of inside this window
    private async Task AskToInstallAsync(CloudBridge bridge, string serial, IReadOnlyList<string> files)
    {
        // Refused up front, because each file would open its own confirmation on the handset.
        if (files.Count > 1)
        {
            await DialogService.ShowErrorAsync("Install APK", CloudPackageText.OneAtATime);
            return;
        }

        var file = files[0];
        var name = Path.GetFileName(file);
        // The file is pushed to a location under the agent's own files, which is also the path
        // later sent in the install request.
        var devicePath = SyntheticFileRoots.AgentFilesPathFor(file);

        // Set only inside the busy callback after the push finishes, so a failed or cancelled push
        // skips the install request.
        var delivered = false;
        await BusyAsync(async token =>
        {
            Status = "Pushing " + name + "…";
            await _adbService.PushAsync(serial, file, devicePath, cancellationToken: token);
            // A cancellation that arrives after the push completes still leaves delivered false.
            token.ThrowIfCancellationRequested();
            delivered = true;
            Status = "";
        }, "Install APK");

        if (!delivered)
            return;

        // The toast reports only that the handset was asked; the install outcome does not come
        // back to this page.
        RunSafely(async () =>
        {
            await _gateway.RequestInstallAsync(bridge.Session.DeviceId, devicePath);
            _toastService.ShowSuccess("Install APK", CloudPackageText.InstallAsked(name, bridge.Device.Name));
        }, "Could not ask " + bridge.Device.Name + " to install " + name);
    }

    // Returns the app's name for the result rather than the file's
    private async Task<string> InstallBundleAsync(CloudBridge? bridge, string serial, string file, CancellationToken token)
    {
        // A fresh folder per bundle, named with a new GUID, so concurrent or repeated unpacks
        // never share files.
        var staging = Path.Combine(Path.GetTempPath(), "UT2-apks-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            Status = "Checking " + Path.GetFileName(file) + "…";
            // Unpacking runs on the thread pool under the size cap; the token given to Task.Run
            // only stops it before it starts.
            var bundle = await Task.Run(() => SplitApkBundle.Unpack(file, staging, SplitApkBundle.MaxUnpackedBytes), token);
            // The name used for status and the result is built from the base entry and the number
            // of files in the bundle.
            var app = AppActionText.Bundle(bundle.Base, bundle.Files.Count);

            Status = "Installing " + app + "…";
            if (bridge is null)
            {
                await _adbService.InstallSplitAsync(serial, bundle.Files, cancellationToken: token);
            }
            else
            {
                await InstallOverTheBridgeAsync(bridge, serial, t => _adbService.InstallSplitAsync(serial, bundle.Files, cancellationToken: t), token);
            }
            return app;
        }
        finally
        {
            // Runs whether the install succeeded or threw, so unpacked files do not remain in the
            // temp folder.
            Directory.Delete(staging, recursive: true);
        }
    }

    // Runs the install through the onboarding service, which watches for a new agent version in case the install replaces the agent
    private async Task InstallOverTheBridgeAsync(CloudBridge bridge, string serial, Func<CancellationToken, Task<string>> install, CancellationToken token)
    {
        // Checked for every file, since the session may have changed between items of a batch.
        if (!IsStillBridged(bridge, serial))
            throw new InvalidOperationException(bridge.Device.Name + " is no longer connected.");

        // The agent version before the install, used to recognise that the install replaced the
        // agent.
        var before = bridge.Device.AgentVersion;
        // A reported version counts as new only when the old one is known and differs ordinally;
        // with before 1.4, a report of 1.5 counts, and with before null nothing ever does.
        var outcome = await _onboarding.InstallOverTheSessionAsync(
            bridge.Session.DeviceId, serial, install,
            version => before is not null && !string.Equals(version, before, StringComparison.Ordinal),
            new Progress<string>(step => Status = step), token);

        // The session ended before a new agent confirmed, so the file is reported as failed rather
        // than installed.
        if (outcome == CloudAgentUpdateOutcome.PendingConfirmation)
            throw new InvalidOperationException(bridge.Device.Name + " dropped the session before the install was confirmed. If this was the agent, the device reappears once the new one connects.");
    }

    /// <summary>
    /// Compares session ids, so a reconnect under a new session counts as no longer bridged even
    /// for the same serial.
    /// </summary>
    private bool IsStillBridged(CloudBridge bridge, string serial) => _bridges.ForSerial(serial)?.Session.SessionId == bridge.Session.SessionId;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private async Task UninstallSelectedAsync()
    {
        var serial = OnlineSerial;
        var selected = SelectedPackages.ToList();
        // The agent refusal runs last, only once there is a device and a selection to act on.
        if (serial is null || selected.Count == 0 || await RefusedForTheAgentAsync("Uninstall", selected))
            return;

        // An agent session asks the handset to remove the app instead of running adb
        if (_bridges.ForSerial(serial) is { Target: CloudSessionTarget.Synthetic } bridge)
        {
            // The handset is asked instead of adb, and the list is not read again here.
            await AskToUninstallAsync(bridge, selected);
            return;
        }

        // One app is named in the question; several are counted, e.g. delete 4 apps.
        var question = selected.Count == 1
            ? "Are you sure you want to delete '" + selected[0].Name + "' permanently?"
            : $"Are you sure you want to delete {selected.Count} apps permanently?";
        if (!await DialogService.ConfirmAsync("Confirm deletion", question, "Yes", "No"))
            return;

        // Each selected package is uninstalled in turn, and the summary lists all of them with
        // removed.
        await RunBatchAsync(selected, "Uninstall", "Uninstalling",
            package => package.Name,
            (package, token) => _adbService.UninstallPackageAsync(serial, package.Name, token),
            _ => AppActionText.Done(Names(selected), "removed"));

        // Read again so removed packages drop out of the list.
        await RefreshAsync();
    }

    private async Task AskToUninstallAsync(CloudBridge bridge, IReadOnlyList<InstalledPackage> selected)
    {
        // More than one app is refused, since each request opens its own confirmation on the
        // handset.
        if (selected.Count > 1)
        {
            await DialogService.ShowErrorAsync("Uninstall", CloudPackageText.OneAtATime);
            return;
        }

        // The confirmation names both the package and the device, since the removal is asked on
        // that handset.
        var package = selected[0].Name;
        if (!await DialogService.ConfirmAsync("Uninstall", CloudPackageText.ConfirmUninstall(package, bridge.Device.Name), "Yes", "No"))
            return;

        // The toast reports only that removal was asked, not that it happened.
        RunSafely(async () =>
        {
            await _gateway.RequestUninstallAsync(bridge.Session.DeviceId, package);
            _toastService.ShowSuccess("Uninstall", CloudPackageText.UninstallAsked(package, bridge.Device.Name));
        }, "Could not ask " + bridge.Device.Name + " to remove " + package);
    }

    /// <summary>
    /// Each keystroke in the filter re-filters, which also clears the selection.
    /// </summary>
    partial void OnFilterChanged(string value) => ApplyFilter();
    partial void OnShowSystemAppsChanged(bool value) => ApplyFilter();

    private void ApplyFilter()
    {
        // System apps are left out unless the switch is on.
        IEnumerable<InstalledPackage> source = ShowSystemApps ? _allPackages : _allPackages.Where(p => !p.IsSystem);

        // A package matches when the filter text appears, ignoring case, in its name or its APK
        // path; an empty filter keeps every row from the source.
        Packages = string.IsNullOrEmpty(Filter)
            ? source.ToList()
            : source.Where(p => p.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase)
                || p.ApkPath.Contains(Filter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Cleared because the selected rows may no longer be in Packages.
        SelectedPackages.Clear();
        OnSelectionChanged();
        // Counts the filtered rows, e.g. 1 app or 3 apps; empty when offline.
        Status = OnlineSerial is null ? "" : $"{Packages.Count} app{(Packages.Count == 1 ? "" : "s")}";
    }
}
