/*
 * Keeps a bindable device list in step with the device monitor and cloud bridge. Monitor and
 * bridge events call QueueRefresh, which posts at most one Refresh to the UI dispatcher until that
 * Refresh starts. Refresh builds items from the monitor's devices, appends a fixed "Connect over
 * WLAN" entry, and replaces the collection only when the sequence differs. Selection runs both
 * ways: Refresh mirrors the monitor's active device into SelectedDevice, while a user's pick goes
 * back to the monitor, and picking the WLAN entry raises WlanDialogRequested instead.
 */
using System.Collections.ObjectModel;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public sealed record DeviceListItem(
    string Serial,
    string Display,
    bool IsConnected,
    bool IsWireless)
{
    /// <summary>
    /// Init-only members take part in record equality, so a changed CloudSessionId also counts as a
    /// list change in Refresh.
    /// </summary>
    public IAsyncRelayCommand<DeviceListItem>? DisconnectCommand { get; init; }

    /// <summary>The cloud session backing this phone, or null for a local device.</summary>
    public string? CloudSessionId { get; init; }

    /// <summary>
    /// Marks the synthetic entry; selecting it asks for the WLAN dialog rather than choosing a
    /// device.
    /// </summary>
    public bool IsWlanAction { get; init; }
}

public partial class DeviceBarViewModel : ObservableObject
{
    private readonly IDeviceMonitorService _monitor;
    private readonly IUiDispatcher _dispatcher;
    private readonly IAdbService _adbService;
    private readonly ICloudBridgeService _cloudBridge;
    private readonly ILogger<DeviceBarViewModel> _logger;
    /// <summary>
    /// Set while code assigns SelectedDevice itself, so OnSelectedDeviceChanged does not send those
    /// assignments back to the monitor.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Holds 0 or 1 and is changed through Interlocked, so events from any thread leave at most one
    /// Refresh pending.
    /// </summary>
    private int _refreshQueued;

    public event EventHandler? WlanDialogRequested;

    public ObservableCollection<DeviceListItem> Devices { get; } = [];

    [ObservableProperty]
    private DeviceListItem? _selectedDevice;

    [ObservableProperty]
    private string _connectionStatus = "Device not connected";

    [ObservableProperty]
    private bool _hasDevices;

    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// One shared instance keeps the last entry equal across refreshes, so it alone never forces a
    /// rebuild.
    /// </summary>
    private static readonly DeviceListItem ConnectOverWlanItem = new("", "Connect over WLAN", false, false) { IsWlanAction = true };

    public DeviceBarViewModel(
        IDeviceMonitorService monitor,
        IUiDispatcher dispatcher,
        IAdbService adbService,
        ICloudBridgeService cloudBridge,
        ILogger<DeviceBarViewModel> logger)
    {
        _monitor = monitor;
        _dispatcher = dispatcher;
        _adbService = adbService;
        _cloudBridge = cloudBridge;
        _logger = logger;
        _monitor.DevicesChanged += (_, _) => QueueRefresh();
        _monitor.ActiveDeviceChanged += (_, _) => QueueRefresh();
        _cloudBridge.BridgesChanged += (_, _) => QueueRefresh();
        Refresh();
    }

    private void SyncSelection()
    {
        var serial = _monitor.ActiveDevice?.Serial;
        // If the active serial is not in the list, the selection becomes null.
        SelectedDevice = serial is null ? null : Devices.FirstOrDefault(d => d.Serial == serial);
    }

    private void QueueRefresh()
    {
        // Exchange returns the old value, so only the caller that turns 0 into 1 posts.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            _dispatcher.Post(Refresh);
    }

    private void Refresh()
    {
        // Cleared before the monitor is read, so an event during this pass queues another one
        // instead of being dropped.
        Interlocked.Exchange(ref _refreshQueued, 0);
        _refreshing = true;
        try
        {
            var items = _monitor.Devices.Select(ToListItem).ToList();
            var active = _monitor.ActiveDevice;
            // Counted before the WLAN entry is appended, so it reflects real devices only.
            HasDevices = items.Count > 0;
            items.Add(ConnectOverWlanItem);
            // When nothing changed, the collection is left alone and bound lists are not reset.
            if (!items.SequenceEqual(Devices))
            {
                Devices.Clear();
                foreach (var item in items)
                    Devices.Add(item);
            }

            SyncSelection();

            IsConnected = active?.IsConnected ?? false;
            ConnectionStatus = StatusText(active);
        }
        finally
        {
            _refreshing = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectWirelessAsync(DeviceListItem? item, CancellationToken cancellationToken)
    {
        // Null or non-wireless items do nothing.
        if (item is not { IsWireless: true })
            return;

        try
        {
            if (item.CloudSessionId is { } sessionId)
            {
                await _cloudBridge.DisconnectAsync(sessionId);
                _logger.LogInformation("Disconnected cloud device {Serial}", item.Serial);
            }
            else
            {
                await _adbService.DisconnectAsync(item.Serial, cancellationToken);
                _logger.LogInformation("Disconnected wireless device {Serial}", item.Serial);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect {Serial}", item.Serial);
        }
    }

    partial void OnSelectedDeviceChanged(DeviceListItem? value)
    {
        if (_refreshing)
            return;

        if (value is { IsWlanAction: true })
        {
            // Deferred, then SyncSelection puts back the active device (or null) so the WLAN entry
            // does not stay selected.
            _dispatcher.Post(() =>
            {
                _refreshing = true;
                try { SyncSelection(); }
                finally { _refreshing = false; }
                WlanDialogRequested?.Invoke(this, EventArgs.Empty);
            });
            return;
        }

        // A null selection is not forwarded.
        if (value is not null)
            _monitor.SelectDevice(value.Serial);
    }

    private DeviceListItem ToListItem(DeviceInfo device)
    {
        var cloudBridge = device.IsWireless ? _cloudBridge.ForSerial(device.Serial) : null;
        var label = cloudBridge is not null
            ? cloudBridge.Target == CloudSessionTarget.Synthetic ? $"{cloudBridge.Device.Name} (agent)" : cloudBridge.Device.Name
            : device.Serial;
        var name = string.IsNullOrEmpty(device.Model) ? label : device.Model + " · " + label;
        return new DeviceListItem(device.Serial, name, device.IsConnected, device.IsWireless)
        {
            DisconnectCommand = DisconnectWirelessCommand,
            CloudSessionId = cloudBridge?.Session.SessionId
        };
    }

    private static string StatusText(DeviceInfo? device) => DeviceStateText.Status(device?.State);
}
