/*
 * Drives the ADB page against the device reached as emulator-5554 and checks each job's effect on
 * the device, on disk or in the toasts, rather than only in the page's own state. Every test
 * starts from AdbPageAsync, which waits for that device to be the active online one, shows the
 * page and waits until it is no longer busy. Commands are awaited through Run, which fails the
 * test with the text of any content dialog that opens, since the page reports its errors that way.
 * Tests that move the device out of its normal mode, or add a second serial for it, restore it in
 * finally blocks through BackOnlineAsync or WithWirelessSerialAsync. That way the next test again
 * finds emulator-5554 active and online.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Scrcpy;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Core.Terminal;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>The ADB page's jobs (jobs.md D), each acted out on the device stand-in.</summary>
public class AdbPageJobsTests
{
    /// <summary>
    /// The one serial every test and helper here addresses; WithWirelessSerialAsync adds a second
    /// serial for the same device and always selects this one again at its end.
    /// </summary>
    private const string Serial = "emulator-5554";

    [AvaloniaFact]
    public async Task TheShellRunsWhatIsTypedOnTheDeviceAndFollowsTheViewsSize()
    {
        // The page's Terminal view is read from the window's content frame, so the test types into
        // the control the user would see.
        var adb = await AdbPageAsync();
        var view = ((AdbPage)TestProgram.Window.ContentFrame.Content!).Terminal;
        // Waits for a laid-out view and a prompt line ending in '$', so the typed keys reach a
        // shell that is ready to read them.
        await TestProgram.WaitFor(() => view.Bounds.Width > 0 && Lines(adb.Terminal).Any(line => line.EndsWith('$')));
        // Keyboard input sent to the window goes to the focused control, so the terminal must hold
        // focus before TypeUntilAsync types.
        view.Focus();

        // Arithmetic expansion shows the device's shell evaluated the line: the echoed command
        // holds 6*7, and only the output line is exactly 42.
        await TypeUntilAsync(adb, "echo $((6*7))", lines => lines.Contains("42"));
        var columns = adb.Terminal.Columns;
        // Halving the view's width must shrink the terminal's column count, which the page then
        // hands to the device's pty.
        view.Width = view.Bounds.Width / 2;
        try
        {
            await TestProgram.WaitFor(() => adb.Terminal.Columns < columns);
            // stty size prints rows then columns as the pty on the device sees them, so a line
            // equal to the terminal's own Rows and Columns shows the resize reached the device.
            await TypeUntilAsync(adb, "stty size", lines => lines.Contains($"{adb.Terminal.Rows} {adb.Terminal.Columns}"));
        }
        finally
        {
            // NaN puts the width back to automatic sizing even when an assertion failed, so the
            // shared window is laid out as the next test expects.
            view.Width = double.NaN;
        }
    }

    [AvaloniaFact]
    public async Task TakesAScreenshotIntoTheCaptureFolderAndOpensIt()
    {
        var adb = await AdbPageAsync();
        // Screenshots land in a Screenshots folder under the output directory; OutputFolder sets a
        // temporary one when none is configured.
        var screenshots = Path.Combine(OutputFolder(), "Screenshots");

        await Run(adb.TakeScreenshotCommand.ExecuteAsync(null));

        // Takes the name that sorts last among the Screenshot_ files as this run's capture.
        var shot = Directory.GetFiles(screenshots, "Screenshot_*.png").OrderDescending().First();
        // The saved file's first four bytes must equal the listed ones, so real image data was
        // pulled rather than an empty or text file.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(shot)[..4]);
        // Opening the capture folder must ask the desktop to open exactly one path, the
        // Screenshots folder itself.
        Assert.Equal(screenshots, Assert.Single(await TestProgram.OpenedByDesktop(() => adb.OpenCaptureFolderCommand.Execute(null))));
    }

    [AvaloniaFact]
    public async Task RecordsTheScreenSavesItAndAbandonsItWhenTheDeviceChanges()
    {
        var adb = await AdbPageAsync();
        var recordings = Path.Combine(OutputFolder(), "Recordings");

        // Execute rather than ExecuteAsync: the recording keeps running, so the test waits for its
        // file on the device instead of for the command.
        adb.StartRecordingCommand.Execute(null);
        await TestProgram.WaitFor(() => Shell("ls /sdcard/").Contains("Screenrecord_.mp4"));
        // Lets the recording run for a second, so stopping acts on a recording in progress rather
        // than one just started.
        await Task.Delay(1000);
        await Run(adb.StopRecordingCommand.ExecuteAsync(null));

        Assert.False(adb.IsRecording);
        var video = Directory.GetFiles(recordings, "Screenrecord_*.mp4").OrderDescending().First();
        // The four bytes after the first four must read ftyp, so the pulled file is a video.
        Assert.Equal("ftyp"u8.ToArray(), File.ReadAllBytes(video)[4..8]);
        // Stopping also removes the recording's file from the device.
        Assert.DoesNotContain("Screenrecord_.mp4", Shell("ls /sdcard/"));

        // A second recording, started only to be abandoned when the active device changes.
        adb.StartRecordingCommand.Execute(null);
        await TestProgram.WaitFor(() => Shell("ls /sdcard/").Contains("Screenrecord_.mp4"));
        await WithWirelessSerialAsync(async wireless =>
        {
            // Selecting another serial, even one for the same device, must end the recording
            // without saving it.
            TestProgram.Get<IDeviceMonitorService>().SelectDevice(wireless);
            await TestProgram.WaitFor(() => !adb.IsRecording);
            await TestProgram.WaitFor(() => !Shell("ls /sdcard/; pgrep screenrecord").Contains("Screenrecord_.mp4"));
            // pgrep prints nothing when no screenrecord process is left on the device.
            Assert.Equal("", Shell("pgrep screenrecord").Trim());
        });
    }

    [AvaloniaFact]
    public async Task RemoteControlStartsScrcpyForTheActiveDeviceAndReportsOneThatClosesAtOnce()
    {
        var adb = await AdbPageAsync();

        // Launch runs scrcpy as a process of its own; ScrcpyAsync finds it among this run's
        // processes by its path and the serial in its command.
        adb.LaunchScrcpyCommand.Execute(null);
        var scrcpy = await ScrcpyAsync(Serial);
        try
        {
            // The page passes only the -s option with the active serial.
            Assert.Equal($"-s {Serial}", scrcpy.Arguments);
            // A second launch for a device already shown must not start another window but post a
            // toast instead.
            adb.LaunchScrcpyCommand.Execute(null);
            await TestProgram.WaitFor(() => TestProgram.Toasts.Any(t => t.Message!.Contains("already showing this device")));
        }
        finally
        {
            // Killed in finally so the scrcpy process never outlives a failed assertion.
            scrcpy.Process.Kill();
        }

        // A serial with no device behind it: Launch still returns true, and the exit with code 1
        // right after start is reported later by a toast.
        Assert.True(TestProgram.Get<IScrcpyService>().Launch("emulator-5598"));
        await TestProgram.WaitFor(() => TestProgram.Toasts.Any(t => t.Message!.StartsWith("scrcpy closed straight away (exit 1)")));
    }

    [AvaloniaFact]
    public async Task ForwardsALocalPortToADevicePort()
    {
        var adb = await AdbPageAsync();
        // Other ports than the page's own defaults (4333 and 6734), so the ones typed are the ones forwarded.
        adb.LocalPort = 4334;
        adb.DevicePort = 6735;

        await Run(adb.ForwardPortCommand.ExecuteAsync(null));

        // adb forward --list prints the serial, the local spec and the remote spec on one line per
        // forward.
        Assert.Contains($"{Serial} tcp:4334 tcp:6735", TestProgram.RunAdb("forward --list"));
        // Removing the forward keeps it out of later tests and runs.
        TestProgram.RunAdb("forward --remove tcp:4334");
    }

    /// <summary>
    /// Each row gives the reboot target, the reason the device's log records for it, and the state
    /// the monitor must then report; a device in the bootloader is not listed by adb, so that row
    /// has no state.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(RebootTarget.System, "none", DeviceConnectionState.Online)]
    [InlineData(RebootTarget.Recovery, "recovery", DeviceConnectionState.Recovery)]
    [InlineData(RebootTarget.Bootloader, "bootloader", null)]
    public async Task RebootsIntoTheChosenMode(RebootTarget target, string reason, DeviceConnectionState? state)
    {
        var adb = await AdbPageAsync();
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        // Counted before the reboot, since the log keeps entries from earlier reboots.
        var before = Reboots(reason);
        var left = false;
        // Sets the flag once the active device is seen in any state but Online, or gone, so the
        // test knows the device really went down rather than only logging it.
        EventHandler onChange = (_, _) => left |= monitor.ActiveDevice?.State != DeviceConnectionState.Online;
        monitor.ActiveDeviceChanged += onChange;
        try
        {
            await Run(adb.RebootCommand.ExecuteAsync(target));
            // Needs both a new log entry for this reason and a moment when the device was not
            // online.
            await TestProgram.WaitFor(() => Reboots(reason) > before && left);
            if (state is { } expected)
            {
                await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial } device && device.State == expected);
            }
            else
            {
                // adb can't reach a device in the bootloader, so the device's mode file is read
                // directly.
                Assert.Equal("bootloader", File.ReadAllText(Path.Combine(TestProgram.DeviceFolder, "mode")).Trim());
            }
        }
        finally
        {
            // The handler is removed before BackOnlineAsync, whose state changes have nothing to
            // do with this test's flag.
            monitor.ActiveDeviceChanged -= onChange;
            await BackOnlineAsync();
        }
    }

    [AvaloniaFact]
    public async Task SideloadsAnOtaPackageInSideloadMode()
    {
        var adb = await AdbPageAsync();
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        var package = Path.Combine(Directory.CreateTempSubdirectory("ut2-ota-").FullName, "update.zip");
        // 300,000 bytes of a repeating pattern, each i*7 cut to a byte, so the device's copy can
        // be compared byte for byte.
        File.WriteAllBytes(package, [.. Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7))]);
        // Sideload is offered only while the device is in sideload mode, so it is disabled while
        // the device is online.
        Assert.False(adb.SideloadCommand.CanExecute(null));
        try
        {
            // The reboot is asked through adb directly, not through the page, so the page has to
            // notice the new mode by itself.
            TestProgram.RunAdb($"-s {Serial} reboot sideload");
            await TestProgram.WaitFor(() => monitor.ActiveDevice?.State == DeviceConnectionState.Sideload);
            // The command's availability follows the monitor's state and may lag it, so it is
            // waited for on its own.
            await TestProgram.WaitFor(() => adb.SideloadCommand.CanExecute(null));

            await Picker.WithChooserAsync(TestProgram.Window, async () =>
            {
                // Started but not awaited yet: the command blocks on the file chooser that the
                // next lines answer.
                var sideloading = adb.SideloadCommand.ExecuteAsync(null);
                var chooser = await Picker.ChooserAsync();
                chooser.Navigate(Path.GetDirectoryName(package));
                chooser.SelectSingleFile(chooser.Items.Single(item => item.Path == package));
                await Run(sideloading);
            });
            // Once the package is taken the device goes back to recovery, which BackOnlineAsync
            // then reboots out of.
            await TestProgram.WaitFor(() => monitor.ActiveDevice?.State == DeviceConnectionState.Recovery);

            // The device keeps what it received as sideload.zip in its folder, and it must equal
            // the package byte for byte.
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(TestProgram.DeviceFolder, "sideload.zip")));
            // Indented when the shell's last words (adb's own, with no pty) ended in a bare line feed.
            Assert.Contains(Lines(adb.Terminal), line => line.TrimStart().StartsWith("$ adb sideload"));
        }
        finally
        {
            await BackOnlineAsync();
        }
    }

    // ---- Helpers ----

    private static string Shell(string command) => TestProgram.RunAdb($"-s {Serial} shell \"{command}\"");

    /// <summary>
    /// Waits for emulator-5554 to be the active online device before showing the page, so the page
    /// binds to it, then waits out the page's first busy work.
    /// </summary>
    private static async Task<AdbPageViewModel> AdbPageAsync()
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial, State: DeviceConnectionState.Online });
        await TestProgram.ShowPage<AdbPage>();
        var adb = TestProgram.Get<AdbPageViewModel>();
        await TestProgram.WaitFor(() => !adb.IsBusy);
        return adb;
    }

    /// <summary>Every line of the terminal, history first, without trailing blanks.</summary>
    private static List<string> Lines(TerminalScreen screen) =>
        screen.Scrollback.Concat(Enumerable.Range(0, screen.Rows).Select(screen.GetRow))
            .Select(row => new string(row.Select(cell => cell.Character).ToArray()).TrimEnd()).ToList();

    /// <summary>Types a command line into the focused terminal until its output satisfies <paramref name="done"/>.</summary>
    private static async Task TypeUntilAsync(AdbPageViewModel adb, string command, Func<List<string>, bool> done)
    {
        // Each attempt types the whole line and Enter, then polls the screen every 50 ms for up to
        // two seconds; attempts 0 to 4 may fail, and a failed attempt 5 fails the test with the
        // screen's text.
        for (var attempt = 0; ; attempt++)
        {
            TestProgram.Window.KeyTextInput(command);
            TestProgram.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (!done(Lines(adb.Terminal)) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }
            // Checked once more after the loop, since the loop also ends when the deadline passes.
            if (done(Lines(adb.Terminal)))
            {
                return;
            }
            Assert.True(attempt < 5, "no answer to " + command + ":\n" + string.Join('\n', Lines(adb.Terminal)));
        }
    }

    private static string OutputFolder()
    {
        var settings = TestProgram.Get<ISettingsService>();
        // ??= sets a temporary directory only when none is configured, so later calls return the
        // same folder.
        settings.Settings.OutputDirectory ??= Directory.CreateTempSubdirectory("ut2-output-").FullName;
        return settings.Settings.OutputDirectory;
    }

    /// <summary>Lets the device listen on its Wi-Fi address too and connects adb there, as a second serial for it.</summary>
    private static async Task WithWirelessSerialAsync(Func<string, Task> action)
    {
        // The address and port of the second serial; adb connect names the device by it.
        const string wireless = "127.0.0.2:5556";
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        // adb tcpip makes adbd on the device listen on port 5556 too, which adb confirms with its
        // restarting message.
        Assert.Contains("restarting in TCP mode", TestProgram.RunAdb($"-s {Serial} tcpip 5556"));
        Assert.Contains("connected to", TestProgram.RunAdb($"connect {wireless}"));
        try
        {
            // The monitor must list the new serial online before the action switches to it.
            await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == wireless && d.State == DeviceConnectionState.Online));
            await action(wireless);
        }
        finally
        {
            // Disconnecting, sending adbd back to USB and selecting the first serial again leave
            // the device as other tests expect it, even when the action failed.
            TestProgram.RunAdb($"disconnect {wireless}");
            TestProgram.RunAdb($"-s {Serial} usb");
            monitor.SelectDevice(Serial);
            await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial, State: DeviceConnectionState.Online });
        }
    }

    /// <summary>
    /// A scrcpy process found for a serial, with its arguments after the program path joined by
    /// single spaces.
    /// </summary>
    private sealed record ScrcpyWindow(Process Process, string Arguments);

    /// <summary>This run's scrcpy stand-in showing <paramref name="serial"/>.</summary>
    private static async Task<ScrcpyWindow> ScrcpyAsync(string serial)
    {
        ScrcpyWindow? found = null;
        await TestProgram.WaitFor(() =>
        {
            // The scrcpy path is the second word of a process's command, so its arguments start at
            // the third; the serial may be any word.
            var (pid, command) = TestProgram.OwnProcesses()
                .FirstOrDefault(p => p.Command.Length > 1 && p.Command[1].EndsWith("platform-tools/linux/scrcpy") && p.Command.Contains(serial));
            // The default tuple has a null command, which means no matching process yet, so the
            // wait goes on.
            found = command is null ? null : new ScrcpyWindow(Process.GetProcessById(pid), string.Join(' ', command[2..]));
            return found is not null;
        });
        return found!;
    }

    /// <summary>How many times the device's log says it went down for <paramref name="reason"/>.</summary>
    private static int Reboots(string reason)
    {
        var log = Path.Combine(TestProgram.DeviceFolder, "fs", "data", "misc", "logd", "main");
        // Each reboot adds a line ending in the reason to the device's main log; a missing log
        // counts as no reboots.
        return File.Exists(log) ? File.ReadLines(log).Count(line => line.EndsWith("Rebooting, reason: " + reason)) : 0;
    }

    /// <summary>Brings the device back up as the program's active, online device, from whatever mode it was left in.</summary>
    private static async Task BackOnlineAsync()
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        var mode = Path.Combine(TestProgram.DeviceFolder, "mode");
        // A device in the bootloader is brought back by writing device to its mode file, since adb
        // can't reach it there.
        if (File.ReadAllText(mode).Trim() == "bootloader")
        {
            File.WriteAllText(mode, "device\n");
        }
        else if (File.ReadAllText(mode).Trim() != "device")
        {
            // Any mode other than bootloader or device is waited on until adb reports recovery,
            // which sideload also ends in, then left with a plain reboot.
            await TestProgram.WaitFor(() => TestProgram.RunAdb($"-s {Serial} get-state").Trim() == "recovery");
            TestProgram.RunAdb($"-s {Serial} reboot");
        }
        // Selecting only after the monitor lists the device online again, so the selection lands
        // on a live device.
        await TestProgram.WaitFor(() => monitor.Devices.Any(d => d.Serial == Serial && d.State == DeviceConnectionState.Online));
        monitor.SelectDevice(Serial);
        await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial, State: DeviceConnectionState.Online });
    }

    private static IEnumerable<FAContentDialog> OpenDialogs() =>
        TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>();

    /// <summary>Lets a command run to its end; any dialog is an error the command reported, and fails the test with its text.</summary>
    private static async Task Run(Task action)
    {
        // Stops waiting at whichever comes first, a dialog opening or the command finishing; the
        // 60 gives WaitFor a longer wait for slow commands.
        await TestProgram.WaitFor(() => OpenDialogs().Any() || action.IsCompleted, 60);
        if (OpenDialogs().FirstOrDefault() is { } dialog)
        {
            var text = dialog.Title + ": " + (dialog.Content as TextBlock)?.Text;
            // The dialog is hidden before failing so it doesn't stay over the shared window for
            // the next test.
            dialog.Hide(FAContentDialogResult.None);
            Assert.Fail(text);
        }
        // Awaiting rethrows any exception the command itself threw.
        await action;
    }
}
