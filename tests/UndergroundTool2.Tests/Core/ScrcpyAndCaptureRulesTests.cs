/*
 * Checks how ScrcpyService turns its options into the scrcpy command line and environment, and how
 * OutputFolderService names and places capture files. WindowRunner records each Start call and
 * backs it with a real sleep process, so Launch gets a live process back; the finally block kills
 * them all so none outlives the test. The capture test runs against a real SettingsService whose
 * output directory is a temp folder, and checks that a kind's folder appears only once a file path
 * is asked for.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Processes;
using UndergroundTool2.Core.Scrcpy;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Tests.Core;

/// <summary>The rules under the ADB page's remote control and captures.</summary>
public class ScrcpyAndCaptureRulesTests
{
    [Fact]
    public void Scrcpy_OptionsBecomeItsFlagsAndLeaveTheListedShortcutsToItsDefaults()
    {
        var runner = new WindowRunner();
        var scrcpy = new ScrcpyService(runner, NullLogger<ScrcpyService>.Instance);
        try
        {
            // Launch must report success for both a USB serial and a network serial.
            Assert.True(scrcpy.Launch("emulator-5554", ScrcpyOptions.Usb));
            Assert.True(scrcpy.Launch("192.168.1.20:5555", ScrcpyOptions.Remote));
        }
        finally
        {
            runner.Windows.ForEach(window => window.Kill());
        }

        // USB options add nothing beyond -s and the serial, while remote options cap bit rate,
        // size and frame rate and turn audio off.
        Assert.Equal(
            ["-s emulator-5554", "-s 192.168.1.20:5555 --video-bit-rate=2000000 --max-size=1024 --max-fps=30 --no-audio"],
            runner.Arguments);
        // Every launch hands scrcpy the app's own adb through the ADB environment variable.
        Assert.All(runner.Environments, environment => Assert.Equal(AppPaths.AdbExe, environment["ADB"]));
        // The shortcuts shown are scrcpy's own defaults (MOD is left Alt), true only while no option rebinds them.
        Assert.DoesNotContain(runner.Arguments, arguments => arguments.Contains("--shortcut-mod") || arguments.Contains("--mouse-bind"));
        // Each listed shortcut must be Left Alt, with an optional Shift, plus one capital letter,
        // or one of the three mouse buttons.
        Assert.All(ScrcpyShortcuts.All, shortcut => Assert.Matches("^(Left Alt\\+(Shift\\+)?[A-Z]|Right-click|Middle-click|Mouse back button)$", shortcut.Keys));
    }

    [Fact]
    public async Task CaptureFiles_AreNamedByKindAndTimeWithoutColonsInTheirKindsFolder()
    {
        var root = Directory.CreateTempSubdirectory("ut2-captures-").FullName;
        var settings = new SettingsService(Path.Combine(root, "settings.json"), NullLogger<SettingsService>.Instance);
        settings.Settings.OutputDirectory = root;
        // No file has been asked for yet, so no Recordings folder exists and TryGetExistingFolder
        // returns null.
        var folders = new OutputFolderService(settings, null!, NullLogger<OutputFolderService>.Instance);
        Assert.Null(folders.TryGetExistingFolder(OutputCategory.Recordings));

        // File names keep only whole milliseconds, so a stamp taken at .1235 reads back as .123;
        // moving the lower bound back 1 ms keeps such a truncated stamp inside the range.
        var before = DateTime.Now.AddMilliseconds(-1);
        var recording = (await folders.GetNewFilePathAsync(OutputCategory.Recordings, "Screenrecord", ".mp4"))!;
        var screenshot = (await folders.GetNewFilePathAsync(OutputCategory.Screenshots, "Screenshot", ".png"))!;

        Assert.Equal(Path.Combine(root, "Recordings"), folders.TryGetExistingFolder(OutputCategory.Recordings));
        Assert.Equal(Path.Combine(root, "Recordings"), Path.GetDirectoryName(recording));
        Assert.Equal(Path.Combine(root, "Screenshots"), Path.GetDirectoryName(screenshot));
        Assert.Matches(@"^Screenrecord_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-\d{3}\.mp4$", Path.GetFileName(recording));
        Assert.Matches(@"^Screenshot_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-\d{3}\.png$", Path.GetFileName(screenshot));
        // Parsing with the exact format and the invariant culture proves that dashes replace the
        // colons in the time and that milliseconds follow the seconds.
        var stamp = DateTime.ParseExact(Path.GetFileNameWithoutExtension(recording)["Screenrecord_".Length..],
            "yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        Assert.InRange(stamp, before, DateTime.Now);
    }

    /// <summary>Starts a stand-in window (a sleeping process) for each launch and keeps what it was asked.</summary>
    private sealed class WindowRunner : IProcessRunner
    {
        public List<Process> Windows { get; } = [];

        public List<string> Arguments { get; } = [];

        public List<IReadOnlyDictionary<string, string>> Environments { get; } = [];

        public Process Start(string fileName, string arguments = "", string? workingDirectory = null,
            IReadOnlyDictionary<string, string>? environment = null, Action<string>? onOutputLine = null)
        {
            Assert.Equal(AppPaths.ScrcpyExe, fileName);
            Arguments.Add(arguments);
            Environments.Add(environment!);
            // A sleep of 30 seconds keeps each process alive through the test, and
            // EnableRaisingEvents lets its Exited event fire.
            var window = new Process { StartInfo = new ProcessStartInfo("sleep", "30"), EnableRaisingEvents = true };
            window.Start();
            Windows.Add(window);
            return window;
        }

        /// <summary>
        /// Only Start is used by ScrcpyService here, so the other entry points throw.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, string arguments, Action<string>? onOutputLine = null,
            bool captureOutput = true, TimeSpan? timeout = null, bool quiet = false, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<ProcessResult> RunToFileAsync(string fileName, string arguments, string outputFilePath,
            TimeSpan? timeout = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
