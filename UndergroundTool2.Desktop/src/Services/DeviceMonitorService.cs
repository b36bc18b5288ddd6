using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.Models;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Fastboot;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// The device list: what the adb server's tracking stream reports, plus the devices fastboot sees in
/// the bootloader, polled. Keeps one of them active — the one last picked while it is listed, else the
/// first usable one.
/// </summary>
/// <remarks>
/// Events are raised on whichever thread noticed the change; subscribers post to the UI themselves.
/// </remarks>
public sealed class DeviceMonitorService : IDeviceMonitorService
{
    /// <summary>How often fastboot is asked for bootloader devices, which adb does not list.</summary>
    private static readonly TimeSpan BootloaderPollInterval = TimeSpan.FromSeconds(3);

    private readonly Func<IDeviceMonitor> _monitorFactory;
    private readonly IFastbootService _fastboot;
    private readonly ILogger<DeviceMonitorService> _logger;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly CancellationTokenSource _disposed = new();

    private IDeviceMonitor? _monitor;
    private EventHandler<DeviceDataNotifyEventArgs>? _monitorHandler;
    private Task? _poll;
    private IReadOnlyList<DeviceInfo> _adbDevices = [];
    private IReadOnlyList<DeviceInfo> _bootloaderDevices = [];
    private IReadOnlyList<DeviceInfo> _devices = [];
    private DeviceInfo? _activeDevice;
    /// <summary>The serial picked last, or the one active last; it wins again whenever it is listed.</summary>
    private string? _preferredSerial;

    public DeviceMonitorService(
        Func<IDeviceMonitor> monitorFactory,
        IFastbootService fastboot,
        ILogger<DeviceMonitorService> logger)
    {
        _monitorFactory = monitorFactory;
        _fastboot = fastboot;
        _logger = logger;
    }

    public IReadOnlyList<DeviceInfo> Devices
    {
        get { lock (_gate) return _devices; }
    }

    public DeviceInfo? ActiveDevice
    {
        get { lock (_gate) return _activeDevice; }
    }

    public event EventHandler? DevicesChanged;
    public event EventHandler? ActiveDeviceChanged;

    /// <summary>Starts tracking; call once the adb server is up.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await ReplaceMonitorAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _poll ??= Task.Run(() => PollAsync(_disposed.Token));
        }
    }

    /// <summary>
    /// Drops the tracking connection and opens a new one, for after the adb server restarted: the old
    /// connection ended with the server it was talking to.
    /// </summary>
    public Task RestartMonitorAsync(CancellationToken cancellationToken = default) => ReplaceMonitorAsync(cancellationToken);

    public void SelectDevice(string serial)
    {
        lock (_gate)
        {
            _preferredSerial = serial;
        }
        Publish();
    }

    private async Task ReplaceMonitorAsync(CancellationToken cancellationToken)
    {
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DropMonitor();
            try
            {
                var monitor = _monitorFactory();
                // The handler is bound to this monitor, so a late event from one already replaced is ignored.
                EventHandler<DeviceDataNotifyEventArgs> handler = (_, args) => OnAdbDevices(monitor, args.Devices);
                lock (_gate)
                {
                    _monitor = monitor;
                    _monitorHandler = handler;
                }
                monitor.DeviceListChanged += handler;
                await monitor.StartAsync(cancellationToken).ConfigureAwait(false);
                OnAdbDevices(monitor, monitor.Devices);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // No server to track yet; the list stays empty until the poll below finds one.
                _logger.LogDebug(ex, "Could not start tracking adb devices");
                lock (_gate)
                {
                    _adbDevices = [];
                }
                Publish();
            }
        }
        finally
        {
            _startGate.Release();
        }
    }

    private void DropMonitor()
    {
        IDeviceMonitor? old;
        EventHandler<DeviceDataNotifyEventArgs>? handler;
        lock (_gate)
        {
            old = _monitor;
            handler = _monitorHandler;
            _monitor = null;
            _monitorHandler = null;
        }

        if (old is null)
        {
            return;
        }

        old.DeviceListChanged -= handler;
        old.Dispose();
    }

    private void OnAdbDevices(IDeviceMonitor source, IEnumerable<DeviceData> devices)
    {
        var list = devices
            .Where(device => !string.IsNullOrEmpty(device.Serial))
            .Select(device => new DeviceInfo(device.Serial, StateOf(device.State), device.Model, device.Product, device.Name))
            .ToList();
        lock (_gate)
        {
            if (!ReferenceEquals(source, _monitor))
            {
                return;
            }
            _adbDevices = list;
        }
        Publish();
    }

    /// <summary>
    /// Every few seconds: asks fastboot for bootloader devices, and opens the tracking connection again
    /// when it ended — the adb server it followed was stopped or restarted from outside this app.
    /// </summary>
    private async Task PollAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                bool tracking;
                lock (_gate)
                {
                    tracking = _monitor is { IsRunning: true };
                }
                if (!tracking && _startGate.CurrentCount > 0)
                {
                    await ReplaceMonitorAsync(cancellationToken).ConfigureAwait(false);
                }

                var serials = await _fastboot.GetDeviceSerialsAsync(cancellationToken).ConfigureAwait(false);
                var list = serials.Select(serial => new DeviceInfo(serial, DeviceConnectionState.BootLoader)).ToList();
                bool changed;
                lock (_gate)
                {
                    changed = !list.SequenceEqual(_bootloaderDevices);
                    _bootloaderDevices = list;
                }
                if (changed)
                {
                    Publish();
                }

                await Task.Delay(BootloaderPollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Polling fastboot for bootloader devices failed");
                try
                {
                    await Task.Delay(BootloaderPollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>Merges both sources, re-picks the active device and raises what changed.</summary>
    private void Publish()
    {
        bool listChanged;
        bool activeChanged;
        lock (_gate)
        {
            // A serial adb lists is taken from adb; fastboot only adds the devices adb cannot see.
            var merged = _adbDevices
                .Concat(_bootloaderDevices.Where(b => _adbDevices.All(a => a.Serial != b.Serial)))
                .ToList();
            listChanged = !merged.SequenceEqual(_devices);
            _devices = merged;

            var active = merged.FirstOrDefault(device => device.Serial == _preferredSerial)
                ?? merged.FirstOrDefault(device => device.IsConnected)
                ?? merged.FirstOrDefault();
            activeChanged = active != _activeDevice;
            _activeDevice = active;
            if (active is not null)
            {
                _preferredSerial = active.Serial;
            }
        }

        if (listChanged)
        {
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }
        if (activeChanged)
        {
            _logger.LogInformation("Active device: {Device}", ActiveDevice?.ToString() ?? "none");
            ActiveDeviceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static DeviceConnectionState StateOf(DeviceState state) => state switch
    {
        DeviceState.Online => DeviceConnectionState.Online,
        DeviceState.Offline => DeviceConnectionState.Offline,
        DeviceState.Bootloader => DeviceConnectionState.BootLoader,
        DeviceState.Recovery => DeviceConnectionState.Recovery,
        DeviceState.Sideload => DeviceConnectionState.Sideload,
        DeviceState.Unauthorized => DeviceConnectionState.Unauthorized,
        DeviceState.Authorizing => DeviceConnectionState.Authorizing,
        DeviceState.Connecting => DeviceConnectionState.Connecting,
        DeviceState.Host => DeviceConnectionState.Host,
        DeviceState.NoPermissions => DeviceConnectionState.NoPermissions,
        _ => DeviceConnectionState.Unknown,
    };

    public void Dispose()
    {
        _disposed.Cancel();
        DropMonitor();
    }
}
