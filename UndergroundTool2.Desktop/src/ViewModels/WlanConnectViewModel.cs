using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Backs the ADB over WLAN dialog: connects to (or disconnects from) a device by its address, and
/// switches the USB-attached device's adbd to TCP/IP so it can be reached that way.
/// </summary>
public sealed partial class WlanConnectViewModel : ObservableObject
{
    private const int DefaultPort = 5555;

    private readonly IAdbService _adbService;
    private readonly IDeviceMonitorService _monitor;
    private readonly ISettingsService _settings;
    private readonly ILogger<WlanConnectViewModel> _logger;

    /// <summary>The device's address as typed: an IP or host name, optionally with ":port".</summary>
    [ObservableProperty]
    private string _address = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>Whether adb holds a connection to the address, so the button disconnects instead.</summary>
    [ObservableProperty]
    private bool _isConnected;

    public WlanConnectViewModel(
        IAdbService adbService,
        IDeviceMonitorService monitor,
        ISettingsService settings,
        IUiDispatcher dispatcher,
        ILogger<WlanConnectViewModel> logger)
    {
        _adbService = adbService;
        _monitor = monitor;
        _settings = settings;
        _logger = logger;
        // Follows adb's list as the device bar does, so a device that drops while the dialog is open turns the button
        // back to Connect.
        _monitor.DevicesChanged += (_, _) => dispatcher.Post(RefreshConnected);
    }

    /// <summary>
    /// Clears the last visit's messages and, with nothing typed yet, fills in the address last
    /// connected to or else the address of the USB-attached device.
    /// </summary>
    public async Task OnOpenedAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (string.IsNullOrWhiteSpace(Address))
        {
            Address = _settings.Settings.AdbIpAddress
                ?? (UsbSerial() is { } serial ? await _adbService.GetDeviceIpAsync(serial).ConfigureAwait(true) : null)
                ?? "";
        }
        RefreshConnected();
    }

    partial void OnAddressChanged(string value) => RefreshConnected();

    /// <summary>Connects to the address, or drops the connection when there is one.</summary>
    [RelayCommand]
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (Target() is not { } address)
        {
            ErrorMessage = "Type the device's IP address, for example 192.168.1.10.";
            return;
        }

        var (host, port) = address;
        string target = $"{host}:{port}";
        try
        {
            if (IsConnected)
            {
                await _adbService.DisconnectAsync(target, cancellationToken).ConfigureAwait(true);
                IsConnected = false;
                StatusMessage = $"Disconnected from {target}.";
                return;
            }

            StatusMessage = $"Connecting to {target}…";
            string reply = await _adbService.ConnectAsync(host, port, cancellationToken).ConfigureAwait(true);
            AdbConnectOutcome outcome = AdbConnectResult.Classify(reply);
            _logger.LogInformation("adb connect {Target}: {Outcome}", target, outcome);
            IsConnected = outcome.Attached();
            StatusMessage = IsConnected ? $"Connected to {target}." : null;
            if (IsConnected)
            {
                _settings.Settings.AdbIpAddress = Address.Trim();
                _settings.Save();
            }
            ErrorMessage = outcome switch
            {
                AdbConnectOutcome.Refused => $"{target} refused the connection. Enable TCP/IP on the device first.",
                AdbConnectOutcome.Unanswered => $"No answer from {target}. Check the address, and that the device is on the same network.",
                AdbConnectOutcome.Unauthorized => "The device did not authorize this computer. Accept the prompt on the device, then connect again.",
                AdbConnectOutcome.Failed => string.IsNullOrWhiteSpace(reply) ? $"Could not connect to {target}." : reply.Trim(),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "ADB over WLAN to {Target} failed", target);
            StatusMessage = null;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Switches the USB-attached device to listen for adb on TCP port 5555.</summary>
    [RelayCommand]
    private async Task EnableTcpIpAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (UsbSerial() is not { } serial)
        {
            ErrorMessage = "Connect the device with a USB cable and choose it in the device list first.";
            return;
        }

        try
        {
            // Read before the switch: adbd restarts on it, and the shell is briefly unavailable.
            string? ip = await _adbService.GetDeviceIpAsync(serial, cancellationToken).ConfigureAwait(true);
            await _adbService.EnableTcpIpAsync(serial, DefaultPort, cancellationToken).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(Address) && ip is not null)
            {
                Address = ip;
            }
            StatusMessage = ip is null
                ? $"TCP/IP is on, port {DefaultPort}. Type the device's IP address and connect."
                : $"TCP/IP is on, port {DefaultPort}. The device's address is {ip}; connect to it.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Enabling TCP/IP on {Serial} failed", serial);
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>The active device, when it is online over USB (not itself a network connection).</summary>
    private string? UsbSerial() =>
        _monitor.ActiveDevice is { State: DeviceConnectionState.Online, IsWireless: false } device ? device.Serial : null;

    /// <summary>Host and port from the address box; the port defaults to 5555.</summary>
    private (string Host, int Port)? Target()
    {
        string text = Address.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        int colon = text.LastIndexOf(':');
        if (colon > 0 && int.TryParse(text[(colon + 1)..], out int port) && port is > 0 and <= 65535)
        {
            return (text[..colon], port);
        }
        return colon < 0 ? (text, DefaultPort) : null;
    }

    /// <summary>Connected when adb lists the address as a device that is up.</summary>
    private void RefreshConnected()
    {
        string? target = Target() is { } address ? $"{address.Host}:{address.Port}" : null;
        IsConnected = target is not null && _monitor.Devices.Any(device => device.Serial == target && device.IsConnected);
    }
}
