/*
 * Drives the running desktop app headlessly against the test device to check the adb server
 * lifecycle, the device bar, the WLAN connect dialog, the Device page and the Properties page.
 * Each test resolves shared services and view models from TestProgram and acts on them as the UI
 * would. It then waits for the device monitor or view model to catch up before asserting. Since
 * app and device state carry over between tests, any test that connects the wireless device, kills
 * the server or sets a filter undoes it before ending. Private helpers at the end select the cable
 * device, attach and detach the wireless one, read the clipboard and open pages or dialogs.
 */
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>The adb server, the device bar, the WLAN dialog, the Device page and the Properties page.</summary>
public class DeviceJobsTests
{
    /// <summary>
    /// Serial of the device attached by cable; most tests select it and wait for it to be online
    /// before doing anything else.
    /// </summary>
    private const string Cable = "emulator-5554";
    private const string Wireless = "127.0.0.2:5555";

    /// <summary>
    /// Read from TestProgram on each use; the waits below watch its Devices and ActiveDevice.
    /// </summary>
    private static IDeviceMonitorService Monitor => TestProgram.Get<IDeviceMonitorService>();

    [AvaloniaFact]
    public async Task AdbServerStartsWithTheAppRestartsFromSettingsAndStopsAtExitWhenSet()
    {
        // Starts only once the cable device is online, so the restart below acts on a running
        // server.
        await TestProgram.WaitFor(() => IsOnline(Cable));
        var settings = TestProgram.Get<SettingsPageViewModel>();
        // An open client connection to the adb server port makes the restart observable: a read
        // that returns 0 bytes means the server closed the socket. The token gives up after 10
        // seconds, so a server that never goes away fails the test instead of hanging it.
        using (var held = new TcpClient("127.0.0.1", 5037))
        {
            await settings.RestartAdbServerCommand.ExecuteAsync(null);
            // The old server closes every connection as it goes.
            Assert.Equal(0, await held.GetStream().ReadAsync(new byte[1], new CancellationTokenSource(10_000).Token));
        }
        // The restart counts as done only when the new server reports the cable device again.
        await TestProgram.WaitFor(() => IsOnline(Cable));

        // What the host does when the program ends: the server goes with it when Settings says so.
        settings.KillAdbOnExit = true;
        var lifecycle = TestProgram.Get<AdbLifecycleService>();
        await lifecycle.StopAsync(CancellationToken.None);
        await TestProgram.WaitFor(() => !TestProgram.Answers(5037));
        await lifecycle.StartAsync(CancellationToken.None);
        await TestProgram.WaitFor(() => IsOnline(Cable));
    }

    [AvaloniaFact]
    public async Task DeviceBarListsTheDeviceWithItsModelAndThePickedOneIsActiveOnEveryPage()
    {
        var bar = TestProgram.Get<DeviceBarViewModel>();
        var devicePage = TestProgram.Get<DevicePageViewModel>();
        await ConnectWirelessAsync();
        await TestProgram.WaitFor(() => bar.Devices.Any(d => d.Serial == Wireless));
        // The cable row's display joins the model HH83 and the serial with a middle dot, and a
        // connected cable row is not marked wireless.
        Assert.Contains(bar.Devices, d => d.Display == "HH83 · emulator-5554" && d.IsConnected && !d.IsWireless);

        // Picking a row in the bar makes it the monitor's active device, and the Device page
        // summary follows the transport: WLAN for the TCP serial, USB for the cable one.
        bar.SelectedDevice = bar.Devices.Single(d => d.Serial == Wireless);
        await TestProgram.WaitFor(() => Monitor.ActiveDevice?.Serial == Wireless && devicePage.ConnectionSummary == "Connected over WLAN");
        Assert.Equal("Connected", bar.ConnectionStatus);

        bar.SelectedDevice = bar.Devices.Single(d => d.Serial == Cable);
        await TestProgram.WaitFor(() => devicePage.ConnectionSummary == "Connected over USB");
        // Reselecting the cable device and dropping the wireless one leaves the state later tests
        // expect.
        await DisconnectWirelessAsync();
    }

    [AvaloniaFact]
    public async Task DisconnectingTheWirelessDeviceDropsItFromTheListAndTheCableOneTakesOver()
    {
        var bar = TestProgram.Get<DeviceBarViewModel>();
        await ConnectWirelessAsync();
        await TestProgram.WaitFor(() => bar.Devices.Any(d => d.Serial == Wireless));
        var row = bar.Devices.Single(d => d.Serial == Wireless);
        bar.SelectedDevice = row;
        await TestProgram.WaitFor(() => Monitor.ActiveDevice?.Serial == Wireless);

        // The row's Disconnect command is given the row itself; afterwards the row vanishes, the
        // monitor falls back to the cable device and the bar's selection follows it.
        await row.DisconnectCommand!.ExecuteAsync(row);
        await TestProgram.WaitFor(() => bar.Devices.All(d => d.Serial != Wireless) && Monitor.ActiveDevice?.Serial == Cable);
        Assert.Equal(Cable, bar.SelectedDevice?.Serial);
    }

    [AvaloniaFact]
    public async Task WlanDialogEnablesTcpIpConnectsRemembersTheAddressAndFollowsTheDeviceList()
    {
        await SelectCableAsync();
        var wlan = TestProgram.Get<WlanConnectViewModel>();
        // A blank entry and an address whose port is not a number both end in the same hint.
        foreach (var typed in new[] { " ", "127.0.0.2:port" })
        {
            wlan.Address = typed;
            await wlan.ConnectCommand.ExecuteAsync(null);
            Assert.Equal("Type the device's IP address, for example 192.168.1.10.", wlan.ErrorMessage);
        }

        // With the box empty, EnableTcpIp switches the selected cable device to TCP/IP and fills
        // in the device's address without a port.
        wlan.Address = "";
        await wlan.EnableTcpIpCommand.ExecuteAsync(null);
        Assert.Null(wlan.ErrorMessage);
        Assert.Equal("127.0.0.2", wlan.Address);
        wlan.Address = Wireless;
        await wlan.ConnectCommand.ExecuteAsync(null);
        await TestProgram.WaitFor(() => wlan.IsConnected && IsOnline(Wireless));

        // Opened again with the box emptied, the dialog offers the address last connected to, not the device's own guess.
        wlan.Address = "";
        // The dialog fills the emptied box only after it opens, hence the wait before comparing it
        // with the full serial rather than the bare address from EnableTcpIp.
        var dialog = await OpenWlanDialogAsync();
        await TestProgram.WaitFor(() => wlan.Address != "");
        Assert.Equal(Wireless, wlan.Address);
        Assert.True(wlan.IsConnected);

        // While connected, the same Connect command disconnects: IsConnected drops at once, the
        // status names the address, and the monitor loses the serial shortly after.
        await wlan.ConnectCommand.ExecuteAsync(null);
        Assert.False(wlan.IsConnected);
        Assert.Equal("Disconnected from 127.0.0.2:5555.", wlan.StatusMessage);
        await TestProgram.WaitFor(() => Monitor.Devices.All(d => d.Serial != Wireless));

        // Dropped outside the dialog while it is open, the device takes the Disconnect button with it.
        await wlan.ConnectCommand.ExecuteAsync(null);
        // Disconnecting through IAdbService, outside the dialog, must still clear the dialog's
        // IsConnected on its own.
        await TestProgram.WaitFor(() => wlan.IsConnected);
        await DisconnectWirelessAsync();
        await TestProgram.WaitFor(() => !wlan.IsConnected);
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task HowToEnableAdbOpensItsHelpWhileNoDeviceIsThere()
    {
        var page = await TestProgram.ShowPage<DevicePage>();
        var viewModel = TestProgram.Get<DevicePageViewModel>();
        TestProgram.RunAdb("kill-server");
        await TestProgram.WaitFor(() => viewModel.ShowEnableAdbHelp);
        // The button is found by its text in the page's visual tree and clicked by raising its
        // Click event directly.
        var help = page.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "How to enable ADB"));
        Assert.True(help.IsEffectivelyVisible);
        help.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestProgram.WaitFor(() => TestProgram.Window.GetVisualDescendants().OfType<EnableAdbDialog>().Any());
        var dialog = TestProgram.Window.GetVisualDescendants().OfType<EnableAdbDialog>().Single();
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Enable and allow USB debugging");
        dialog.Hide();
        // Restarting and waiting for the cable device gives later tests a running server again.
        await TestProgram.Get<IAdbServerRestart>().RestartAsync();
        await TestProgram.WaitFor(() => IsOnline(Cable));
    }

    [AvaloniaFact]
    public async Task DevicePageShowsTheDeviceRefreshesAndGuidesWhenItIsGone()
    {
        await SelectCableAsync();
        var page = TestProgram.Get<DevicePageViewModel>();
        // Properties load after selection, so the test waits for HasProperties before reading the
        // headline and rows.
        await TestProgram.WaitFor(() => page.HasProperties);
        Assert.Equal("HH83", page.Headline);
        Assert.Contains(new DeviceProperty("Security Patch", "2021-04-05"), page.Properties);
        Assert.DoesNotContain(page.Properties, row => row.Value == "N/A");
        Assert.True(page is { HasVitals: true, StorageValue: not null, MemoryValue: not null, UptimeValue: not null });
        // A security patch of 2021-04-05 is expected to raise a warning flag whose text starts
        // with "Security patch".
        Assert.Contains(page.Flags, flag => flag.IsWarning && flag.Text.StartsWith("Security patch"));
        // The brand is the bootloader's, which the Fastboot page's flash may have changed.
        Assert.Contains(new DeviceProperty("Brand", FastbootJobsTests.BootloaderVariable("hw.brand")!), page.Hardware);

        // The battery level comes from a file under the device folder; the test writes 42, reloads
        // and restores the old text before asserting, so a failed assert cannot leave the file
        // changed.
        var capacity = Path.Combine(TestProgram.DeviceFolder, "fs/sys/class/power_supply/battery/capacity");
        var level = File.ReadAllText(capacity);
        File.WriteAllText(capacity, "42\n");
        await page.ReloadCommand.ExecuteAsync(null);
        File.WriteAllText(capacity, level);
        Assert.Equal("42%", page.BatteryValue);

        // With the server gone, the page switches to guidance, drops its properties and shows "No
        // device connected"; the restart then brings the properties back.
        TestProgram.RunAdb("kill-server");
        await TestProgram.WaitFor(() => page is { HasGuidance: true, HasProperties: false, Headline: "No device connected" });
        await TestProgram.Get<IAdbServerRestart>().RestartAsync();
        await TestProgram.WaitFor(() => page.HasProperties);
    }

    [AvaloniaFact]
    public async Task DeviceInfoAndHardwareConfigAreCopiedToTheClipboard()
    {
        await SelectCableAsync();
        var page = TestProgram.Get<DevicePageViewModel>();
        await TestProgram.WaitFor(() => page.HasProperties);
        // Copied text is tab-separated name and value, one row per line ending in
        // Environment.NewLine; the hardware copy starts with the brand row.
        await page.CopyDeviceInfoCommand.ExecuteAsync(null);
        Assert.Contains("Model\tHH83" + Environment.NewLine, await ClipboardTextAsync());
        await page.CopyHardwareCommand.ExecuteAsync(null);
        Assert.StartsWith($"Brand\t{FastbootJobsTests.BootloaderVariable("hw.brand")}{Environment.NewLine}", await ClipboardTextAsync());
    }

    [AvaloniaFact]
    public async Task PropertiesPageListsAndFiltersEveryProperty()
    {
        var properties = await ShowPropertiesAsync();
        Assert.Contains(properties.Properties, row => row is { Name: "ro.product.model", Value: "HH83" });

        // Matching ignores case and looks at name and value, so "SECURITY_patch" finds
        // ro.build.version.security_patch.
        properties.Filter = "SECURITY_patch";
        Assert.Contains(new DeviceProperty("ro.build.version.security_patch", "2021-04-05"), properties.Properties);
        Assert.All(properties.Properties, row => Assert.Contains("security_patch", row.Name + row.Value, StringComparison.OrdinalIgnoreCase));
        // No match sets IsEmpty and a filter-specific message; clearing the filter restores the
        // full list for other tests.
        properties.Filter = "no-such-property";
        Assert.True(properties.IsEmpty);
        Assert.Equal("No properties match the filter.", properties.EmptyMessage);
        properties.Filter = "";
    }

    [AvaloniaFact]
    public async Task PropertiesPageCopiesAndSavesTheSelectedRows()
    {
        var properties = await ShowPropertiesAsync();
        // The filter leaves the two ro.hw.rfid rows, and the wait ensures the grid is bound to the
        // filtered list before Ctrl+A selects them all.
        properties.Filter = "ro.hw.rfid";
        var grid = ((PropertiesPage)TestProgram.Window.ContentFrame.Content!).FindControl<DataGrid>("PropertyGrid")!;
        await TestProgram.WaitFor(() => grid.ItemsSource == properties.Properties);
        grid.Focus();
        TestProgram.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        var expected = $"ro.hw.rfid\tM6E-Nano{Environment.NewLine}ro.hw.rfid.regionid\tEU{Environment.NewLine}";
        await properties.CopyCommand.ExecuteAsync(null);
        Assert.Equal(expected, await ClipboardTextAsync());

        var folder = Directory.CreateTempSubdirectory("ut2-properties-").FullName;
        // The suggested file name is built from model, serial, "properties" and today's date.
        var name = $"HH83_emulator-5554_properties_{DateTime.Now:yyyy-MM-dd}.txt";
        await Picker.WithChooserAsync(TestProgram.Window, async () =>
        {
            // Save As is started without awaiting because it waits on the file chooser; the test
            // navigates the chooser to the temp folder, confirms, then waits for the save to
            // finish.
            var saving = properties.SaveAsCommand.ExecuteAsync(null);
            var chooser = await Picker.ChooserAsync();
            Assert.Equal(name, chooser.FileName);
            chooser.Navigate(folder);
            chooser.Ok();
            await TestProgram.WaitFor(() => saving.IsCompleted);
        });
        Assert.Equal(expected, File.ReadAllText(Path.Combine(folder, name)));
        properties.Filter = "";
    }

    /// <summary>
    /// A listed device counts only when IsConnected is set.
    /// </summary>
    private static bool IsOnline(string serial) => Monitor.Devices.Any(d => d.Serial == serial && d.IsConnected);

    /// <summary>
    /// Returns only after the monitor reports the cable device as active, so callers see the
    /// selection in effect.
    /// </summary>
    private static async Task SelectCableAsync()
    {
        await TestProgram.WaitFor(() => IsOnline(Cable));
        Monitor.SelectDevice(Cable);
        await TestProgram.WaitFor(() => Monitor.ActiveDevice?.Serial == Cable);
    }

    /// <summary>
    /// Switches the cable device to TCP/IP, connects to the bare address and requires adb's reply
    /// to classify as attached, then waits for the wireless serial to come online.
    /// </summary>
    private static async Task ConnectWirelessAsync()
    {
        await SelectCableAsync();
        var adb = TestProgram.Get<IAdbService>();
        await adb.EnableTcpIpAsync(Cable);
        Assert.True(AdbConnectResult.Classify(await adb.ConnectAsync("127.0.0.2")).Attached());
        await TestProgram.WaitFor(() => IsOnline(Wireless));
    }

    /// <summary>
    /// Returns only when the monitor no longer lists the wireless serial.
    /// </summary>
    private static async Task DisconnectWirelessAsync()
    {
        await TestProgram.Get<IAdbService>().DisconnectAsync(Wireless);
        await TestProgram.WaitFor(() => Monitor.Devices.All(d => d.Serial != Wireless));
    }

    /// <summary>
    /// The null-forgiving operator means a window without a clipboard throws here.
    /// </summary>
    private static async Task<string?> ClipboardTextAsync() => await TestProgram.Window.Clipboard!.TryGetTextAsync();

    /// <summary>
    /// Waits for at least one property row, so callers can filter or select right away.
    /// </summary>
    private static async Task<PropertiesPageViewModel> ShowPropertiesAsync()
    {
        await SelectCableAsync();
        await TestProgram.ShowPage<PropertiesPage>();
        var properties = TestProgram.Get<PropertiesPageViewModel>();
        await TestProgram.WaitFor(() => properties.Properties.Count > 0);
        return properties;
    }

    /// <summary>Opens the WLAN dialog from the device bar's "Connect over WLAN" entry, as a user does.</summary>
    private static async Task<WlanConnectDialog> OpenWlanDialogAsync()
    {
        // Picking the bar's WLAN action entry opens the dialog, which shows up in the window's
        // visual tree only later, hence the wait.
        var bar = TestProgram.Get<DeviceBarViewModel>();
        bar.SelectedDevice = bar.Devices.Single(d => d.IsWlanAction);
        await TestProgram.WaitFor(() => TestProgram.Window.GetVisualDescendants().OfType<WlanConnectDialog>().Any());
        return TestProgram.Window.GetVisualDescendants().OfType<WlanConnectDialog>().Single();
    }
}
