/*
 * Runs a page for a device in the bootloader state. It reads every fastboot variable and derives
 * the model, brand, lock state, production mode and flash scopes from them, then offers refresh,
 * lock or unlock, reboot, firmware flashing and a production-mode write. Each device action runs
 * inside BusyAsync. The commands' CanExecute predicates depend on IsBusy, the monitor's active
 * device and several properties, so the change hooks re-notify the commands. Flashing confirms
 * with the user, checks the device again, feeds progress into bound properties and then applies a
 * post-flash policy that may write production mode, lock and reboot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Fastboot;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public partial class FastbootPageViewModel : PageViewModelBase
{
    private const string GoogleUsbDriverUrl = "https://dl.google.com/android/repository/usb_driver_r13-windows.zip";
    /// <summary>
    /// Read in RefreshAsync and written by both ApplyPostFlashPolicyAsync and SaveVariablesAsync.
    /// </summary>
    private const string ProductionModeVariable = "bl.production";

    private readonly IFastbootService _fastbootService;
    private readonly IFirmwareFlashService _flashService;
    private readonly IToastService _toastService;
    private readonly IFilePickerService _filePicker;
    private readonly IShellService _shellService;
    private readonly IServiceOptionsStore _serviceOptionsStore;

    [ObservableProperty] private string _deviceModel = "";
    [ObservableProperty] private string _currentBrand = "";
    [ObservableProperty] private string _selectedBrand = "";
    [ObservableProperty] private bool _isBootloaderUnlocked;
    [ObservableProperty] private bool _isProductionMode;
    /// <summary>
    /// Last production-mode value read from or written to the device, and null when the variable
    /// was missing or empty; it is compared with the IsProductionMode toggle to decide whether a
    /// write is needed.
    /// </summary>
    private string? _deviceProductionMode;
    [ObservableProperty] private string _firmwarePackage = "";
    /// <summary>
    /// CanFlash reads this cached File.Exists result instead of the disk; it is recomputed only
    /// when FirmwarePackage changes.
    /// </summary>
    private bool _firmwarePackageExists;
    [ObservableProperty] private IReadOnlyList<FlashScope> _flashScopes = Array.Empty<FlashScope>();
    [ObservableProperty] private FlashScope _selectedScope;
    [ObservableProperty] private int _flashProgress;
    [ObservableProperty] private int _flashProgressMaximum = 1;
    [ObservableProperty] private bool _isFlashing;
    [ObservableProperty] private bool _isFlashSupported;
    [ObservableProperty] private bool _areServiceOptionsUnlocked;

    /// <summary>Brand names offered for selection.</summary>
    public IReadOnlyList<string> Brands { get; } = new[] { "", FlashPlan.NordicIdBrand, FlashPlan.BradyBrand };

    /// <summary>
    /// Holds the variables from the last refresh, sorted by name, and is cleared when no bootloader
    /// device is present.
    /// </summary>
    public ObservableCollection<FastbootVariable> Variables { get; } = new();

    public FastbootPageViewModel(
        IDeviceMonitorService monitor,
        IFastbootService fastbootService,
        IFirmwareFlashService flashService,
        IDialogService dialogService,
        IUiDispatcher dispatcher,
        IToastService toastService,
        IFilePickerService filePicker,
        IShellService shellService,
        IServiceOptionsStore serviceOptionsStore,
        ILogger<FastbootPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _fastbootService = fastbootService;
        _flashService = flashService;
        _toastService = toastService;
        _filePicker = filePicker;
        _shellService = shellService;
        _serviceOptionsStore = serviceOptionsStore;

        // Seeded into the backing field rather than the property, so
        // OnAreServiceOptionsUnlockedChanged does not fire during construction.
        _areServiceOptionsUnlocked = serviceOptionsStore.IsUnlocked;
    }

    /// <summary>
    /// Lists only the commands that have a CanExecute predicate; a new gated command must be added
    /// here or its enabled state goes stale.
    /// </summary>
    protected override void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        ToggleBootloaderLockCommand.NotifyCanExecuteChanged();
        RebootCommand.NotifyCanExecuteChanged();
        FlashFirmwareCommand.NotifyCanExecuteChanged();
        SaveVariablesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The device is in the ADB <c>bootloader</c> state — the fastboot prerequisite.</summary>
    private bool IsInBootloader =>
        Monitor.ActiveDevice?.State == DeviceConnectionState.BootLoader;

    /// <summary>
    /// Gates every device command: nothing runs while another operation is busy or while the active
    /// device is not in the bootloader state.
    /// </summary>
    private bool CanUseFastboot() => !IsBusy && IsInBootloader;

    /// <summary>
    /// An unknown model that yields no scopes keeps flashing disabled even with an unlocked
    /// bootloader and a valid file.
    /// </summary>
    private bool CanFlash() =>
        CanUseFastboot() && _firmwarePackageExists && IsBootloaderUnlocked && FlashScopes.Count > 0;

    private bool CanSaveVariables() => CanUseFastboot() && AreServiceOptionsUnlocked;

    protected override async Task LoadAsync()
    {
        // Skips reloading while an operation runs.
        if (IsBusy)
        {
            return;
        }

        if (!IsInBootloader)
        {
            // Clears the derived values so a missing device shows no stale model, scopes or
            // variables.
            Variables.Clear();
            DeviceModel = "";
            CurrentBrand = "";
            FlashScopes = Array.Empty<FlashScope>();
            IsFlashSupported = false;
            Status = "Connect a device in bootloader mode.";
            return;
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanUseFastboot))]
    private async Task RefreshAsync() => await BusyAsync(async _ =>
    {
        Status = "Reading bootloader variables…";

        var variables = await _fastbootService.GetAllVariablesAsync();

        Variables.Clear();
        // Ordinal ordering gives a stable, culture-independent list order.
        foreach (var (name, value) in variables.OrderBy(v => v.Key, StringComparer.Ordinal))
        {
            Variables.Add(new FastbootVariable(name, value));
        }

        // Treats a missing variable and an empty value alike by returning null, so the ?? chains
        // fall through. For example, an empty hw.modelname with nid-hw-variant set uses the
        // variant.
        string? Lookup(string name) =>
            variables.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

        DeviceModel = Lookup("hw.modelname") ?? Lookup("nid-hw-variant") ?? "";
        CurrentBrand = Lookup("hw.brand") ?? "";
        // Every refresh resets the brand choice to the device's own brand.
        SelectedBrand = CurrentBrand;
        // Counts as unlocked when the value contains "yes" in any case; missing, empty or other
        // values count as locked.
        IsBootloaderUnlocked = Lookup("unlocked")?.Contains("yes", StringComparison.OrdinalIgnoreCase) == true;

        _deviceProductionMode = Lookup(ProductionModeVariable);
        // Only exactly "1" means production mode; null or any other value gives false.
        IsProductionMode = _deviceProductionMode == "1";

        IsFlashSupported = FlashPlan.IsFlashSupported(DeviceModel);
        FlashScopes = FlashPlan.ScopesFor(DeviceModel).ToList();
        // Keeps the user's scope if the new model still offers it; otherwise takes the first
        // scope, or the default FlashScope when the list is empty.
        if (!FlashScopes.Contains(SelectedScope))
        {
            SelectedScope = FlashScopes.FirstOrDefault();
        }

        Status = DeviceModel.Length > 0 ? $"{DeviceModel} in bootloader" : "Device in bootloader";
    }, "Failed to read bootloader variables");

    [RelayCommand(CanExecute = nameof(CanUseFastboot))]
    private async Task ToggleBootloaderLockAsync()
    {
        // The direction comes from the last-read lock state and is captured before the dialog is
        // shown.
        var unlock = !IsBootloaderUnlocked;
        if (!await DialogService.ConfirmAsync(
                "Bootloader",
                unlock ? "Unlock the bootloader? The device will be factory reset." : "Lock the bootloader?",
                "Yes",
                "No"))
        {
            return;
        }

        await BusyAsync(async _ =>
        {
            if (unlock)
            {
                await _fastbootService.FlashingUnlockAsync();
            }
            else
            {
                await _fastbootService.FlashingLockAsync();
            }

            _toastService.ShowSuccess("Bootloader", unlock ? "Unlock requested." : "Lock requested.");
        }, "Bootloader command failed");

        // Only a lock is followed by a re-read of the variables; after an unlock, the shown lock
        // state stays unchanged until the next refresh.
        if (!unlock)
        {
            await RefreshAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseFastboot))]
    private async Task RebootAsync() => await BusyAsync(async _ =>
    {
        await _fastbootService.RebootAsync();
        _toastService.ShowSuccess("Reboot", "Rebooting to system…");
    }, "Failed to reboot");

    [RelayCommand]
    private async Task BrowseFirmwareAsync()
    {
        var files = await _filePicker.PickFilesAsync(
            "Select firmware package…",
            false,
            new FilePickerFileType("Firmware packages")
            {
                Patterns = new[] { "*.tar.gz", "*.gz", "*.zip" },
                MimeTypes = new[] { "application/gzip", "application/zip" },
            });

        // A cancelled picker returns no files and leaves the current package unchanged.
        if (files.Count > 0)
        {
            FirmwarePackage = files.Paths[0];
        }
    }

    /// <summary>
    /// These properties feed CanFlash, so each change re-evaluates only the flash command.
    /// </summary>
    partial void OnFlashScopesChanged(IReadOnlyList<FlashScope> value)
        => FlashFirmwareCommand.NotifyCanExecuteChanged();

    partial void OnIsBootloaderUnlockedChanged(bool value)
        => FlashFirmwareCommand.NotifyCanExecuteChanged();

    partial void OnFirmwarePackageChanged(string value)
    {
        // An empty path short-circuits before File.Exists is called.
        _firmwarePackageExists = value.Length > 0 && File.Exists(value);
        FlashFirmwareCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The unlock flag affects CanSaveVariables and which brand a flash uses, so all commands are
    /// re-notified.
    /// </summary>
    partial void OnAreServiceOptionsUnlockedChanged(bool value) => NotifyCommands();

    [RelayCommand(CanExecute = nameof(CanFlash))]
    private async Task FlashFirmwareAsync()
    {
        if (!await DialogService.ConfirmAsync(
                "Flash firmware",
                $"Flash {SelectedScope} from {Path.GetFileName(FirmwarePackage)} to {DeviceModel}?\n\n" +
                "Don't unplug the device or press any button on it during the installation. This cannot be cancelled once started.",
                "Yes",
                "No"))
        {
            return;
        }

        // The device can change underneath us between the checks above and the flash starting.
        if (!IsInBootloader || !IsBootloaderUnlocked)
        {
            await DialogService.ShowErrorAsync(
                "Flash firmware",
                "The device is no longer an unlocked device in bootloader mode.");
            return;
        }

        // A different target brand is possible only with service options unlocked; otherwise the
        // device's current brand is passed as both target and current.
        var brand = AreServiceOptionsUnlocked ? SelectedBrand : CurrentBrand;
        var request = new FlashRequest(FirmwarePackage, SelectedScope, DeviceModel, brand, CurrentBrand);

        IsFlashing = true;
        FlashProgress = 0;

        // Progress<T> runs this callback on the synchronization context captured when it is
        // created. Each report sets both bounds; for example, step 3 of 12 sets the maximum to 12
        // and the value to 3.
        var progress = new Progress<FlashProgress>(p =>
        {
            FlashProgressMaximum = p.TotalSteps;
            FlashProgress = p.Step;
            Status = p.Message;
        });

        // flashed becomes true only after FlashAsync completes, and the code after BusyAsync reads
        // it to choose between the failure status and the post-flash policy.
        var flashed = false;
        await BusyAsync(async _ =>
        {
            await _flashService.FlashAsync(request, progress);
            flashed = true;
            _toastService.ShowSuccess("Flash firmware", "Flashing complete.");
        }, "Flashing failed");

        IsFlashing = false;

        if (!flashed)
        {
            // A failed flash skips ApplyPostFlashPolicyAsync, which holds the only lock that
            // follows flashing.
            Status = "Flashing failed. The device was NOT locked.";
            return;
        }

        // Rebooted, the device has left the bootloader (fastboot would wait for it); only a forced lock keeps it there.
        if (await ApplyPostFlashPolicyAsync())
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Runs after the images are on the device and the device is still in
    /// bootloader: writes the production mode, locks the bootloader if requested
    /// and reboots unless a lock is forced. True when the device stays in bootloader.
    /// </summary>
    private async Task<bool> ApplyPostFlashPolicyAsync()
    {
        // The policy compares the toggle with the device's last known production mode, and its
        // fields decide the write, the lock and the reboot.
        var policy = PostFlashPolicy.Decide(IsProductionMode, _deviceProductionMode);

        var lockRequested = policy.ForceLock;
        // A forced lock skips the question; the dialog appears only when the policy asks and no
        // lock is forced.
        if (!lockRequested && policy.AskUserToLock)
        {
            lockRequested = await DialogService.ConfirmAsync(
                "Flash success!",
                "Do you want to lock the bootloader?",
                "Yes",
                "No");
        }

        // Production mode is written and the lock applied before any reboot, because once rebooted
        // the device has left the bootloader and the fastboot commands cannot reach it.
        await BusyAsync(async _ =>
        {
            if (policy.ProductionModeToWrite is { } production)
            {
                await _fastbootService.SetVariableAsync(ProductionModeVariable, production);
                // The mirror is updated only after the write call returns.
                _deviceProductionMode = production;
            }

            if (lockRequested)
            {
                await _fastbootService.FlashingLockAsync();
            }

            if (!policy.ForceLock)
            {
                await _fastbootService.RebootAsync();
            }
        }, "Post-flash step failed");
        // The result comes from the policy alone, not from whether the steps above succeeded.
        return policy.ForceLock;
    }

    [RelayCommand(CanExecute = nameof(CanSaveVariables))]
    private async Task SaveVariablesAsync()
    {
        await BusyAsync(async _ =>
        {
            // The toggle maps to "1" or "0". For example, a device value of null with the toggle
            // off gives "0", which differs, so the write happens.
            var productionMode = IsProductionMode ? "1" : "0";

            // Only touch the bootloader when the value actually changed.
            if (_deviceProductionMode != productionMode)
            {
                await _fastbootService.SetVariableAsync(ProductionModeVariable, productionMode);
                _deviceProductionMode = productionMode;
            }

            _toastService.ShowSuccess("Service options", "Settings changed successfully.");
        }, "Failed to write bootloader variables");

        // Re-reads the variables so the page shows what the device now reports.
        await RefreshAsync();
    }

    /// <summary>Re-reads the unlock flag when the Service options page regains focus.</summary>
    public void RefreshServiceOptions() => AreServiceOptionsUnlocked = _serviceOptionsStore.IsUnlocked;

    /// <summary>
    /// Has no CanExecute, so it stays available without a connected device.
    /// </summary>
    [RelayCommand]
    private void DownloadUsbDrivers() => RunGuarded(
        () => _shellService.OpenUrl(GoogleUsbDriverUrl),
        "Failed to open the driver download");
}
