using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// State of the device page: selected <c>getprop</c> values of the connected
/// device as property/value rows. Driven by
/// <see cref="IDeviceMonitorService.ActiveDeviceChanged"/> — no polling, since
/// device properties do not change while a unit stays connected.
/// </summary>
public partial class DevicePageViewModel : ObservableObject
{
    public System.Collections.ObjectModel.ObservableCollection<DeviceProperty> Properties { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<DeviceProperty> Hardware { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<DeviceFlag> Flags { get; } = new();

    [ObservableProperty]
    private bool _hasHardware;

    [ObservableProperty]
    private bool _hasVitals;

    [ObservableProperty]
    private string? _batteryValue;

    [ObservableProperty]
    private string? _batteryCaption;

    [ObservableProperty]
    private string? _storageValue;

    [ObservableProperty]
    private string? _storageCaption;

    [ObservableProperty]
    private string? _memoryValue;

    [ObservableProperty]
    private string? _memoryCaption;

    [ObservableProperty]
    private string? _uptimeValue;

    [ObservableProperty]
    private double _batteryPercent;

    [ObservableProperty]
    private bool _hasBatteryMeter;

    [ObservableProperty]
    private bool _isBatteryLow;

    [ObservableProperty]
    private double _storagePercent;

    [ObservableProperty]
    private bool _hasStorageMeter;

    [ObservableProperty]
    private bool _isStorageLow;

    [ObservableProperty]
    private double _memoryPercent;

    [ObservableProperty]
    private bool _hasMemoryMeter;

    /// <summary>Local time of the last check, for the toolbar.</summary>
    [ObservableProperty]
    private string? _capturedAt;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReloadCommand))]
    private bool _isRefreshing;

    /// <summary>
    /// Why there is nothing to show — the device's own ADB state rendered by
    /// <see cref="Core.Adb.DeviceStateText"/>, so this page and the devices
    /// sidebar never disagree about a disconnected unit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGuidance))]
    private string? _guidance;

    public bool HasGuidance => Guidance is not null;

    /// <summary>Whether the disconnected state offers the unauthorized-device help.</summary>
    [ObservableProperty]
    private bool _showEnableAdbHelp;

    [ObservableProperty]
    private bool _hasProperties;

    [ObservableProperty]
    private string _headline = "No device connected";

    [ObservableProperty]
    private string _connectionSummary = "Connected over USB";

    private readonly IDeviceMonitorService _monitor;
    private readonly IAdbService _adbService;
    private readonly IToastService _toastService;
    private readonly IClipboardService _clipboardService;
    private readonly ICloudBridgeService _cloudBridge;
    private readonly ILogger<DevicePageViewModel> _logger;

    private string? _loadedSerial;
    private int _loadVersion;
    private CancellationTokenSource? _loadCancellation;

    public DevicePageViewModel(
        IDeviceMonitorService monitor,
        IAdbService adbService,
        IUiDispatcher dispatcher,
        IToastService toastService,
        IClipboardService clipboardService,
        ICloudBridgeService cloudBridge,
        ILogger<DevicePageViewModel> logger)
    {
        _monitor = monitor;
        _adbService = adbService;
        _toastService = toastService;
        _clipboardService = clipboardService;
        _cloudBridge = cloudBridge;
        _logger = logger;

        // The event may be raised off the UI thread; posting through the dispatcher keeps every
        // collection and property change on it. The returned task is dropped because RefreshAsync
        // catches its own failures.
        _monitor.ActiveDeviceChanged += (_, _) => dispatcher.Post(() => _ = RefreshAsync());

        _ = RefreshAsync();
    }

    /// <summary>
    /// Renders the device the monitor currently considers active. An empty page
    /// merely looking busy is not acceptable, so every non-ready state offers a
    /// next step rather than a bare message.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var device = _monitor.ActiveDevice;

            if (device?.State == DeviceConnectionState.Online)
            {
                // Another unit's rows, headline and hardware go first, so a load that fails
                // leaves none of them under this unit's connection summary.
                if (_loadedSerial != device.Serial)
                {
                    ShowDisconnected(device.Serial, "");
                }

                // Clearing guidance before loading hides the disconnected explanation as soon as
                // the unit is authorized, even while properties are still loading.
                Guidance = null;
                ShowEnableAdbHelp = false;

                var bridge = _cloudBridge.ForSerial(device.Serial);
                ConnectionSummary = bridge is not null ? $"Connected through the cloud as {bridge.Device.Name}"
                    : device.IsWireless ? "Connected over WLAN"
                    : "Connected over USB";

                // Reloads on a serial change, or when an earlier load for the same serial never
                // reached HasProperties = true (failed or superseded); otherwise the monitor's
                // repeated events reuse what is already shown.
                if (_loadedSerial != device.Serial || !HasProperties)
                {
                    await LoadPropertiesAsync(device.Serial);
                }

                return;
            }

            var notice = DeviceStateText.Notice(device?.State);
            ShowDisconnected(notice.Headline, notice.Guidance);
            ShowEnableAdbHelp = notice.OffersEnableAdbHelp;
        }
        catch (OperationCanceledException)
        {
            // A newer load already owns the page; the connection is untouched,
            // so there is nothing to explain to the user.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device page refresh failed");
        }
    }

    private async Task LoadPropertiesAsync(string serial)
    {
        var newCancellation = new CancellationTokenSource();
        // Interlocked.Exchange installs this load's token before the previous one is cancelled, so
        // at most one load holds an uncancelled token; cancelling the old one makes its pending
        // ADB calls throw OperationCanceledException, which the callers swallow.
        var previousCancellation = Interlocked.Exchange(ref _loadCancellation, newCancellation);
        if (previousCancellation is not null)
        {
            previousCancellation.Cancel();
            previousCancellation.Dispose();
        }
        var cancellationToken = newCancellation.Token;
        // Incremented only here, so the latest caller owns the page; any load that resumes with an
        // older version discards its results at the check below.
        var version = ++_loadVersion;

        // Properties first. Vitals are best-effort on top — a failed df or
        // dumpsys must not blank the page that had working properties.
        var props = await _adbService.GetPropertiesAsync(serial, cancellationToken);

        // Defaults stand in when the vitals call fails, so the rows below show "N/A" for the
        // kernel and the vitals panel reflects an empty reading instead of aborting the load.
        var vitals = new DeviceVitals();
        try
        {
            vitals = await _adbService.GetVitalsAsync(serial, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Vitals unavailable for {Serial}", serial);
        }

        // The version counter and the serial check are both needed: cancellation alone cannot stop
        // a load whose awaits already finished, and a device that left mid-load must not repaint a
        // page that ShowDisconnected already cleared.
        if (version != _loadVersion || _monitor.ActiveDevice?.Serial != serial)
        {
            return; // a newer refresh or a disconnect won
        }

        // ro.hw.modelname is blank on units whose firmware never set it, so an
        // empty value falls through to the product model.
        var hardwareModel = Value(props, "ro.hw.modelname", "");
        if (hardwareModel.Length == 0)
        {
            hardwareModel = Value(props, "ro.product.model", "");
        }

        Properties.Clear();
        Properties.Add(new DeviceProperty("Product", Value(props, "ro.build.product")));
        // Headline falls back to the serial and this row to "N/A" only when both model properties
        // are blank.
        Properties.Add(new DeviceProperty("Model", hardwareModel.Length > 0 ? hardwareModel : "N/A"));
        Properties.Add(new DeviceProperty("Manufacturer", Value(props, "ro.product.manufacturer")));
        Properties.Add(new DeviceProperty("Serial Number", Value(props, "ro.serialno")));
        Properties.Add(new DeviceProperty("Android Version", Value(props, "ro.build.version.release")));
        Properties.Add(new DeviceProperty("SDK Level", Value(props, "ro.build.version.sdk")));
        Properties.Add(new DeviceProperty("Build ID", Value(props, "ro.build.id")));
        Properties.Add(new DeviceProperty("Build Date", Value(props, "ro.build.date")));
        Properties.Add(new DeviceProperty("Security Patch", Value(props, "ro.build.version.security_patch")));
        Properties.Add(new DeviceProperty("Platform", Value(props, "ro.board.platform")));
        Properties.Add(new DeviceProperty("CPU Architecture", Value(props, "ro.product.cpu.abi")));
        Properties.Add(new DeviceProperty("Kernel Version", vitals.KernelVersion ?? "N/A"));

        ShowVitals(vitals);
        ShowFlags(props, vitals);
        ShowHardware(props);

        Headline = hardwareModel.Length > 0 ? hardwareModel : serial;
        HasProperties = true;
        _loadedSerial = serial;
    }

    [RelayCommand]
    private Task CopyDeviceInfoAsync() => CopyToClipboardAsync("Device information", Properties);

    [RelayCommand]
    private Task CopyHardwareAsync() => CopyToClipboardAsync("Hardware configuration", Hardware);

    private async Task CopyToClipboardAsync(string what, IReadOnlyCollection<DeviceProperty> rows)
    {
        // An empty table copies nothing and shows no toast, so the user is not told an empty
        // clipboard write succeeded.
        if (rows.Count == 0)
        {
            return;
        }

        try
        {
            // The toast appears only when the clipboard service reports success; a false result
            // stays silent and an exception is only logged.
            if (await _clipboardService.SetTextAsync(DeviceProperty.ToTabSeparated(rows)))
            {
                _toastService.ShowSuccess("Copied", $"{what} copied to the clipboard.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Copy {What} to clipboard", what);
        }
    }

    private bool CanReload() => !IsRefreshing;

    [RelayCommand(CanExecute = nameof(CanReload))]
    private async Task ReloadAsync()
    {
        var device = _monitor.ActiveDevice;
        // Reload acts only on a fully authorized device; other states are already explained by
        // RefreshAsync, so there is nothing to reload.
        if (device is not { State: DeviceConnectionState.Online })
        {
            return;
        }

        // Disables the Reload command while running, through NotifyCanExecuteChangedFor, so
        // repeated clicks cannot stack loads.
        IsRefreshing = true;
        try
        {
            await LoadPropertiesAsync(device.Serial);
        }
        catch (OperationCanceledException)
        {
            // Disconnected mid-refresh; the monitor already redrew the page.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device refresh failed");
        }
        finally
        {
            // Reset in finally so a failed or cancelled load never leaves the command disabled.
            IsRefreshing = false;
        }
    }

    /// <summary>Fills the battery, storage, memory and uptime tiles; an unknown reading leaves its tile hidden.</summary>
    private void ShowVitals(DeviceVitals vitals)
    {
        BatteryValue = vitals.BatteryLevelPercent is { } level ? $"{level}%" : null;
        BatteryPercent = vitals.BatteryLevelPercent ?? 0;
        HasBatteryMeter = vitals.BatteryLevelPercent is not null;
        IsBatteryLow = vitals.BatteryLevelPercent is { } low && low < LowBatteryPercent;
        BatteryCaption = vitals.BatteryTemperatureCelsius is { } celsius
            ? $"{vitals.BatteryStatus} · {celsius:0.0} °C"
            : vitals.BatteryStatus.ToString();

        var hasStorage = vitals.StorageTotalBytes is > 0 && vitals.StorageFreeBytes is not null;
        StoragePercent = hasStorage ? 100.0 * vitals.StorageFreeBytes!.Value / vitals.StorageTotalBytes!.Value : 0;
        HasStorageMeter = hasStorage;
        IsStorageLow = hasStorage && StoragePercent < LowStoragePercent;
        StorageValue = hasStorage ? FormatBytes(vitals.StorageFreeBytes!.Value) + " free" : null;
        StorageCaption = hasStorage ? "of " + FormatBytes(vitals.StorageTotalBytes!.Value) : null;

        var hasMemory = vitals.MemoryTotalBytes is > 0 && vitals.MemoryAvailableBytes is not null;
        MemoryPercent = hasMemory ? 100.0 * vitals.MemoryAvailableBytes!.Value / vitals.MemoryTotalBytes!.Value : 0;
        HasMemoryMeter = hasMemory;
        MemoryValue = hasMemory ? FormatBytes(vitals.MemoryAvailableBytes!.Value) + " free" : null;
        MemoryCaption = hasMemory ? "of " + FormatBytes(vitals.MemoryTotalBytes!.Value) : null;

        UptimeValue = vitals.Uptime is { } uptime ? FormatUptime(uptime) : null;

        HasVitals = BatteryValue is not null || hasStorage || hasMemory || UptimeValue is not null;
        CapturedAt = $"Updated {DateTime.Now:t}";
    }

    /// <summary>
    /// Derives the warning chips — the service-relevant red flags, flagged the
    /// moment they appear rather than buried in a row nobody reads.
    /// </summary>
    private void ShowFlags(
        IReadOnlyDictionary<string, string> props,
        DeviceVitals vitals)
    {
        Flags.Clear();

        if (DateTime.TryParseExact(
                Value(props, "ro.build.version.security_patch", ""),
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var patchDate))
        {
            // Whole years, truncated: a patch 700 days old gives 700 / 365.25 ≈ 1.92, so "1 year
            // old"; anything under 365.25 days raises no flag. A date that does not parse as
            // yyyy-MM-dd, or is missing, skips this flag entirely.
            var ageYears = (int)((DateTime.UtcNow - patchDate).TotalDays / 365.25);
            if (ageYears >= 1)
            {
                Flags.Add(new DeviceFlag(
                    ageYears == 1 ? "Security patch 1 year old" : $"Security patch {ageYears} years old",
                    IsWarning: true));
            }
        }

        // Reads the IsStorageLow and StoragePercent values that ShowVitals set just before, so
        // ShowFlags must run after ShowVitals.
        if (IsStorageLow)
        {
            Flags.Add(new DeviceFlag($"Storage {StoragePercent:0}% free", IsWarning: true));
        }

        // The property pattern matches only a non-null reading, so an unknown temperature never
        // flags; exactly 45 °C counts as hot.
        if (vitals.BatteryTemperatureCelsius is >= HotBatteryCelsius)
        {
            Flags.Add(new DeviceFlag($"Battery {vitals.BatteryTemperatureCelsius:0.0} °C", IsWarning: true));
        }

        // Unlocked is a finding, not a fault — developer units legitimately
        // ship that way — so it flags without the warning colour.
        var lockState = Value(props, "ro.boot.flash.locked", "");
        // Either source is enough: the vitals probe, or the boot property reporting "0". A missing
        // property is treated as no evidence, not as locked or unlocked.
        if (vitals.IsBootloaderUnlocked == true || lockState == "0")
        {
            Flags.Add(new DeviceFlag("Bootloader unlocked", IsWarning: false));
        }
    }

    /// <summary>
    /// Builds the hardware configuration from the <c>ro.hw.*</c> identity
    /// properties. On firmware that reports none of them the list stays empty,
    /// which the page renders as nothing at all rather than a panel full of blanks.
    /// </summary>
    private void ShowHardware(IReadOnlyDictionary<string, string> props)
    {
        Hardware.Clear();

        foreach (var (name, key) in new[]
        {
            ("Brand", "ro.hw.brand"),
            ("Revision", "ro.hw.revision"),
            ("Barcode engine", "ro.hw.bcr"),
            ("RFID module", "ro.hw.rfid"),
            ("RFID region", "ro.hw.rfid.regionid"),
            ("Modem", "ro.hw.modem"),
            ("WLAN MAC", "ro.hw.wlan"),
            ("Bluetooth MAC", "ro.hw.bt"),
        })
        {
            // A present but empty value is skipped, the same rule Value applies, so blank
            // properties never become rows.
            if (props.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
            {
                Hardware.Add(new DeviceProperty(name, value));
            }
        }

        // Drives whether the hardware panel appears at all.
        HasHardware = Hardware.Count > 0;
    }

    // The temperature at which a running device is considered hot — a finding
    // in its own right, since heat both damages hardware and throttles the CPU.
    private const double HotBatteryCelsius = 45;

    // The thresholds below are advisory — ordinary field-diagnostics wisdom, not a
    // contract. Android also warns at its own (unrelated) thresholds.
    private const double LowStoragePercent = 10;
    private const double LowBatteryPercent = 20;

    private static string FormatBytes(long bytes)
    {
        return Formatting.Bytes(bytes);
    }

    private static string FormatUptime(TimeSpan uptime)
    {
        // Days and hours from one day up, e.g. 1.5 days is "1d 12h"; below that hours and
        // zero-padded minutes, e.g. 90 minutes is "1h 30m".
        return uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime.Hours}h"
            : $"{(int)uptime.TotalHours}h {uptime.Minutes:00}m";
    }

    private void ShowDisconnected(string headline, string guidance)
    {
        Headline = headline;
        Guidance = guidance;
        // Cleared here; RefreshAsync sets it again right after from the state notice, so that
        // assignment must stay after this call.
        ShowEnableAdbHelp = false;
        Properties.Clear();
        Hardware.Clear();
        Flags.Clear();
        HasProperties = false;
        HasHardware = false;
        HasVitals = false;
        CapturedAt = null;
        // Forgetting the serial makes the next connection of the same unit load again instead of
        // reusing the cleared page.
        _loadedSerial = null;
    }

    private static string Value(
        IReadOnlyDictionary<string, string> props, string key, string defaultValue = "N/A")
    {
        // A key that is missing and a key with an empty value both give the default, so callers
        // cannot tell the two apart.
        return props.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : defaultValue;
    }
}
