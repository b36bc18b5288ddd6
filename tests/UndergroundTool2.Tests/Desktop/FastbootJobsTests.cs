/*
 * Drives the Fastboot page's view model against a device kept as files under
 * TestProgram.DeviceFolder, where the "mode" file says whether it is in the bootloader and
 * "bootloader.vars" holds its variables. Every test except the last one starts with
 * InBootloaderAsync and ends, in a finally block, with BackToSystemAsync, so a failing test still
 * leaves the device online for the next one. Commands run through Run, which answers each
 * confirmation dialog in turn and fails on any dialog beyond the answers given. Tests that unlock
 * the service options store record whether it was unlocked and restore that state afterwards.
 */
using System.ComponentModel;
using System.Formats.Tar;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Fastboot;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// The Fastboot page's jobs (jobs.md J) through the view model the program composes (the page is not offered in the
/// sidebar), on the bootloader stand-in: each test takes the device into the bootloader and reboots it to the system.
/// </summary>
public class FastbootJobsTests
{
    /// <summary>
    /// Serial that InBootloaderAsync selects and that BackToSystemAsync waits for until it is the
    /// active, online device again.
    /// </summary>
    private const string Serial = "emulator-5554";

    /// <summary>
    /// Each view model value is checked against the variables file read directly, so the test holds
    /// for whatever values that file starts with.
    /// </summary>
    [AvaloniaFact]
    public async Task ReadsTheBootloaderVariablesAndRebootsToTheSystem()
    {
        var fastboot = await InBootloaderAsync();
        try
        {
            Assert.Equal(BootloaderVariable("hw.modelname"), fastboot.DeviceModel);
            Assert.Equal(BootloaderVariable("hw.brand"), fastboot.CurrentBrand);
            Assert.Equal(BootloaderVariable("unlocked") == "yes", fastboot.IsBootloaderUnlocked);
            Assert.Equal(BootloaderVariable("bl.production") == "1", fastboot.IsProductionMode);
            Assert.True(fastboot.IsFlashSupported);
            // The scopes are compared in order: All, then Boot, then System.
            Assert.Equal([FlashScope.All, FlashScope.Boot, FlashScope.System], fastboot.FlashScopes);
            Assert.Contains(fastboot.Variables, v => v.Name == "serialno" && v.Value == BootloaderVariable("serialno"));
        }
        finally
        {
            await BackToSystemAsync(fastboot);
        }
    }

    /// <summary>
    /// The test assumes the device starts locked; each toggle asks one confirmation, and the
    /// boolean passed to Run is the answer to it.
    /// </summary>
    [AvaloniaFact]
    public async Task UnlocksTheBootloaderOnlyWhenTheWipeIsConfirmedAndLocksItAgain()
    {
        var fastboot = await InBootloaderAsync();
        try
        {
            Assert.False(fastboot.IsBootloaderUnlocked);
            // Declining the wipe confirmation leaves the variables file at "no".
            await Run(fastboot.ToggleBootloaderLockCommand.ExecuteAsync(null), false);
            Assert.Equal("no", BootloaderVariable("unlocked"));

            await Run(fastboot.ToggleBootloaderLockCommand.ExecuteAsync(null), true);
            Assert.Equal("yes", BootloaderVariable("unlocked"));
            // After the unlock, the page is read again before its flag is checked; the lock below
            // is checked without a refresh.
            await Run(fastboot.RefreshCommand.ExecuteAsync(null));
            Assert.True(fastboot.IsBootloaderUnlocked);

            await Run(fastboot.ToggleBootloaderLockCommand.ExecuteAsync(null), true);
            Assert.Equal("no", BootloaderVariable("unlocked"));
            Assert.False(fastboot.IsBootloaderUnlocked);
        }
        finally
        {
            await BackToSystemAsync(fastboot);
        }
    }

    [AvaloniaFact]
    public async Task FlashesAPackageUnderTheChosenBrandWithProgressThenLocksWhenAsked()
    {
        // The package holds one distinct image per step of the All plan for the chosen brand, plus
        // userdata.
        var package = FirmwarePackage("fw.tar.gz", FlashPlan.For(FlashScope.All, FlashPlan.Hh83, "Brady"));
        var fastboot = await InBootloaderAsync();
        var options = TestProgram.Get<IServiceOptionsStore>();
        var wasUnlocked = options.IsUnlocked;
        // Each entry pairs FlashProgress with FlashProgressMaximum as they stood when
        // FlashProgress changed.
        var progress = new List<(int Step, int Of)>();
        PropertyChangedEventHandler onProgress = (_, e) =>
        {
            if (e.PropertyName == nameof(fastboot.FlashProgress))
            {
                progress.Add((fastboot.FlashProgress, fastboot.FlashProgressMaximum));
            }
        };
        fastboot.PropertyChanged += onProgress;
        try
        {
            // The bootloader is unlocked through the service itself, so no wipe dialog comes up
            // from the page.
            await TestProgram.Get<IFastbootService>().FlashingUnlockAsync();
            options.Unlock(remember: false);
            // The view model reads the options store only when told to, so it is refreshed after
            // every change to the store.
            fastboot.RefreshServiceOptions();
            await Run(fastboot.RefreshCommand.ExecuteAsync(null));
            fastboot.FirmwarePackage = package.Path;
            fastboot.SelectedScope = FlashScope.All;
            fastboot.SelectedBrand = "Brady";

            // Both confirmations the flash asks are accepted; afterwards the variables show the
            // new brand and a locked bootloader.
            await Run(fastboot.FlashFirmwareCommand.ExecuteAsync(null), true, true);

            // cache is formatted after its image is written; userdata is written again after its format.
            foreach (var (file, image) in package.Images.Where(i => i.Key != "cache.img"))
            {
                // Keys are partition names plus ".img", so each image is looked up under the name
                // the device wrote it as.
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(TestProgram.DeviceFolder, "flashed", file)));
            }
            Assert.Equal("Brady", BootloaderVariable("hw.brand"));
            Assert.Equal("no", BootloaderVariable("unlocked"));
            // 13 steps (no splash for Brady), the extraction, the brand change and userdata again.
            Assert.Equal(Enumerable.Range(1, 16).Select(step => (step, 16)), progress.Where(p => p.Step > 0));
        }
        finally
        {
            // The handler is removed before cleanup, so the reboot's property changes are not
            // recorded.
            fastboot.PropertyChanged -= onProgress;
            // Only a store that was locked before the test is locked again; one that was already
            // unlocked is left as it was.
            if (!wasUnlocked)
            {
                options.Lock();
            }
            fastboot.RefreshServiceOptions();
            await BackToSystemAsync(fastboot);
        }
    }

    [AvaloniaFact]
    public async Task SavesProductionModeToTheBootloaderBehindTheServiceOptionsGate()
    {
        var fastboot = await InBootloaderAsync();
        var options = TestProgram.Get<IServiceOptionsStore>();
        var wasUnlocked = options.IsUnlocked;
        try
        {
            // With the store locked, the save command is disabled.
            options.Lock();
            fastboot.RefreshServiceOptions();
            Assert.False(fastboot.SaveVariablesCommand.CanExecute(null));

            options.Unlock(remember: false);
            fastboot.RefreshServiceOptions();
            var production = fastboot.IsProductionMode;
            // The flag is flipped from its current value: for example, true becomes false and must
            // be saved as "0"; the second save puts the original value back.
            fastboot.IsProductionMode = !production;
            await Run(fastboot.SaveVariablesCommand.ExecuteAsync(null));
            Assert.Equal(production ? "0" : "1", BootloaderVariable("bl.production"));

            fastboot.IsProductionMode = production;
            await Run(fastboot.SaveVariablesCommand.ExecuteAsync(null));
            Assert.Equal(production ? "1" : "0", BootloaderVariable("bl.production"));
        }
        finally
        {
            if (!wasUnlocked)
            {
                options.Lock();
            }
            fastboot.RefreshServiceOptions();
            await BackToSystemAsync(fastboot);
        }
    }

    [AvaloniaFact]
    public async Task TheUsbDriversLinkOpensInTheBrowser()
    {
        // This test needs no bootloader; it only checks what the command hands to the desktop to
        // open.
        var fastboot = TestProgram.Get<FastbootPageViewModel>();
        Assert.Equal(
            ["https://dl.google.com/android/repository/usb_driver_r13-windows.zip"],
            await TestProgram.OpenedByDesktop(() => fastboot.DownloadUsbDriversCommand.Execute(null)));
    }

    // ---- Helpers ----

    /// <summary>Reboots the online device into its bootloader with the program's own reboot, and reads it there.</summary>
    private static async Task<FastbootPageViewModel> InBootloaderAsync()
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        monitor.SelectDevice(Serial);
        // The reboot is only issued once the monitor sees the device online under this serial.
        await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial, State: DeviceConnectionState.Online });
        // RebootAsync yields a task whose result is itself a task; both are awaited, so the reboot
        // has been handed over before the wait for the bootloader begins.
        await await TestProgram.Get<IAdbService>().RebootAsync(Serial, RebootTarget.Bootloader);
        var fastboot = TestProgram.Get<FastbootPageViewModel>();
        try
        {
            await TestProgram.WaitFor(() => monitor.ActiveDevice?.State == DeviceConnectionState.BootLoader);
            // The refresh command is disabled until the page can reach the device in the
            // bootloader, so waiting on CanExecute avoids running it too early.
            await TestProgram.WaitFor(() => fastboot.RefreshCommand.CanExecute(null));
            await Run(fastboot.RefreshCommand.ExecuteAsync(null));
        }
        catch
        {
            // The tests after this one want the device back in the system.
            File.WriteAllText(Path.Combine(TestProgram.DeviceFolder, "mode"), "device\n");
            // The fault is rethrown unchanged after the mode file has been reset.
            throw;
        }
        return fastboot;
    }

    /// <summary>Reboots the device to the system from the page (unless it is on its way already), back as the active device.</summary>
    private static async Task BackToSystemAsync(FastbootPageViewModel fastboot)
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        // The mode file decides the route: if it still says "bootloader", the page's reboot is
        // used; otherwise the device is already leaving the bootloader, and only the wait below
        // remains.
        if (File.ReadAllText(Path.Combine(TestProgram.DeviceFolder, "mode")).Trim() == "bootloader")
        {
            await TestProgram.WaitFor(() => fastboot.RebootCommand.CanExecute(null));
            await Run(fastboot.RebootCommand.ExecuteAsync(null));
        }
        await TestProgram.WaitFor(() => monitor.ActiveDevice is { Serial: Serial, State: DeviceConnectionState.Online });
    }

    /// <summary>
    /// Each line is split at its first colon only, so "unlocked: yes" gives "yes" and a value may
    /// contain colons itself; a later line overrides an earlier one, and a missing name gives null.
    /// </summary>
    internal static string? BootloaderVariable(string name) =>
        File.ReadLines(Path.Combine(TestProgram.DeviceFolder, "bootloader.vars"))
            .Select(line => line.Split(':', 2))
            .Where(pair => pair.Length == 2 && pair[0].Trim() == name)
            .Select(pair => pair[1].Trim())
            .LastOrDefault();

    /// <summary>
    /// Images maps each partition's name plus ".img" to the bytes written for it.
    /// </summary>
    private sealed record Package(string Path, Dictionary<string, byte[]> Images);

    /// <summary>A firmware package (.zip or .tar.gz) holding a small, distinct image for every step.</summary>
    private static Package FirmwarePackage(string name, IEnumerable<FlashStep> steps)
    {
        var folder = Directory.CreateTempSubdirectory("ut2-fw-").FullName;
        var images = Directory.CreateDirectory(Path.Combine(folder, "images")).FullName;
        var written = new Dictionary<string, byte[]>();
        // userdata.img is added after the plan's steps, so every package also carries a userdata
        // image.
        foreach (var step in steps.Append(new FlashStep("userdata.img", "userdata")))
        {
            // The image is the step's file name and a newline repeated 100 times: "boot.img\n" is
            // 9 bytes, giving 900 bytes that no other step's image can match.
            var image = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(step.File + "\n", 100)));
            File.WriteAllBytes(Path.Combine(images, step.File), image);
            // Keys use the partition rather than the file name, because that is the name the
            // device writes the flashed image under.
            written[step.Partition + ".img"] = image;
        }
        var path = Path.Combine(folder, name);
        // The extension picks the format; any name not ending in ".zip" becomes a gzip-compressed
        // tar archive.
        if (name.EndsWith(".zip"))
        {
            ZipFile.CreateFromDirectory(images, path);
        }
        else
        {
            // The using declaration ends with the else block, so the gzip stream, and the file
            // under it, are closed and complete before the package is returned.
            using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
            // includeBaseDirectory: false puts the images at the archive's root rather than under
            // an "images" folder.
            TarFile.CreateFromDirectory(images, gzip, includeBaseDirectory: false);
        }
        return new Package(path, written);
    }

    /// <summary>Dialogs already answered; one leaves the window's tree a moment after it is hidden.</summary>
    private static readonly HashSet<FAContentDialog> Answered = [];

    /// <summary>
    /// Only dialogs in the main window's visual tree are seen, and answered ones are skipped while
    /// they are leaving it.
    /// </summary>
    private static IEnumerable<FAContentDialog> OpenDialogs() =>
        TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>().Where(d => !Answered.Contains(d));

    /// <summary>
    /// Lets a command run to its end, answering its confirmations in turn with <paramref name="answers"/>; any further
    /// dialog is an error the command reported, and fails the test with its text.
    /// </summary>
    private static async Task Run(Task action, params bool[] answers)
    {
        // next indexes answers; it is incremented once per dialog, including dialogs beyond the
        // answers given.
        var next = 0;
        while (true)
        {
            // The wait ends when a dialog appears or the command finishes; its second argument is
            // 60.
            await TestProgram.WaitFor(() => OpenDialogs().Any() || action.IsCompleted, 60);
            // The command counts as done only with no dialog open, so a dialog raised just before
            // it finished is still answered.
            if (action.IsCompleted && !OpenDialogs().Any())
            {
                // Awaiting the finished task rethrows any exception the command raised.
                await action;
                return;
            }
            var dialog = OpenDialogs().First();
            var text = dialog.Title + ": " + (dialog.Content as TextBlock)?.Text;
            // The dialog is recorded before it is hidden, so the next pass does not take it again
            // while it lingers in the tree.
            Answered.Add(dialog);
            // A true answer picks the primary button; false, or a dialog beyond the answers,
            // closes it with None.
            dialog.Hide(next < answers.Length && answers[next] ? FAContentDialogResult.Primary : FAContentDialogResult.None);
            // The dialog is closed before the assertion fails, so an unexpected dialog is not left
            // open for later tests; the failure message is the dialog's title and text.
            Assert.True(next++ < answers.Length, text);
        }
    }
}
