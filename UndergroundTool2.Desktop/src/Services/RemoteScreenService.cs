using System.Collections.Concurrent;
using AdvancedSharpAdbClient;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Opens the Screen window — the desktop stand-in for the tablet's own. One instance
/// per device: touching Screen again opens no second window, and so no second
/// framebuffer stream onto the same adbd, while one for that serial is showing.
/// </summary>
public sealed class RemoteScreenService : IRemoteScreenService
{
    private readonly IAdbClient adbClient;
    private readonly ICloudGatewayClient gateway;
    private readonly ITopLevelProvider topLevel;
    private readonly IUiDispatcher dispatcher;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<RemoteScreenService> logger;
    private readonly ConcurrentDictionary<string, Avalonia.Controls.Window> _windows =
        new(StringComparer.Ordinal);

    public RemoteScreenService(
        IAdbClient adbClient,
        ICloudGatewayClient gateway,
        ITopLevelProvider topLevel,
        IUiDispatcher dispatcher,
        ILoggerFactory loggerFactory,
        ILogger<RemoteScreenService> logger)
    {
        this.adbClient = adbClient;
        this.gateway = gateway;
        this.topLevel = topLevel;
        this.dispatcher = dispatcher;
        this.loggerFactory = loggerFactory;
        this.logger = logger;
    }

    /// <inheritdoc />
    public bool Show(string serial, CloudDevice? device)
    {
        // The key is removed only when the window closes, so a serial stays blocked for exactly as
        // long as its window is open.
        if (_windows.ContainsKey(serial))
        {
            // Already open — nothing more to open.
            logger.LogInformation("The screen of {Serial} is already showing — not opening another window", serial);
            return false;
        }

        // Without a cloud record the window is titled by the serial.
        string label = device?.Name ?? serial;

        RemoteScreenViewModel body = new(
            adbClient.EndPoint,
            serial,
            label,
            dispatcher,
            loggerFactory.CreateLogger<RemoteScreenViewModel>(),
            device is not null && device.GatewayRelaysScreenShare
                ? token => gateway.RequestScreenShareAsync(device.DeviceId, token)
                : null);

        RemoteScreenWindow window = new(body);
        // Registered before the window is shown, so a second Show for the same serial is refused
        // from here on.
        _windows[serial] = window;
        // Ordinal keys match serials exactly, so serials differing only in case count as separate
        // devices.
        window.Closed += (_, _) => _windows.TryRemove(serial, out _);

        logger.LogInformation("Opening the agent-served screen of {Serial}", serial);
        // Hooked before Show, so the window also closes when the main window does.
        UnownedWindows.CloseWithShell(window, topLevel.MainWindow);
        window.Show();
        return true;
    }
}
