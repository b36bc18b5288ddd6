/*
 * Pins the fastboot rules through their public results: FlashPlan's partition order for each
 * scope, model and brand, the post-flash lock policy, the parsing of getvar all and devices
 * output, and FirmwareFlashService's extract-then-flash path. The FastbootRunner test class sits
 * under FastbootService in place of the process layer, so every flash command the services issue
 * lands in its Commands list. Package builds a real zip or tar.gz on disk, so the flasher's
 * extraction runs unchanged. The flash tests then compare the recorded commands with the plan's
 * steps in order, or check that the list stayed empty when a package is refused.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core.Fastboot;
using UndergroundTool2.Core.Processes;

namespace UndergroundTool2.Tests.Core;

public class FastbootRulesTests
{
    /// <summary>
    /// Each row joins the expected partitions with single spaces, so comparing the joined string
    /// checks both which partitions are flashed and their order. Lower-case and suffixed models
    /// (hh85-eu, hh86) are expected to match like their upper-case forms. Splash appears in the
    /// HH83 rows and the HH86 row but not in the hh85-eu row with the Brady brand. The last row,
    /// with an empty model, expects no steps at all.
    /// </summary>
    [Theory]
    [InlineData(FlashScope.All, "HH83", "nid", "aboot boot recovery dtbo system vendor persist userdata cache mdtp vbmeta sbl1 splash modem")]
    [InlineData(FlashScope.All, "hh85-eu", "Brady", "aboot boot recovery dtbo system vendor persist userdata cache mdtp vbmeta sbl1 modem")]
    [InlineData(FlashScope.Boot, "HH83", "brady", "aboot boot recovery dtbo splash")]
    [InlineData(FlashScope.System, "HH85", null, "system vendor persist userdata cache mdtp vbmeta")]
    [InlineData(FlashScope.Super, "HH83", null, "")]
    [InlineData(FlashScope.All, "HH86", "Brady", "boot_a boot_b dtbo_a dtbo_b vbmeta_a vbmeta_b vbmeta_system product recovery splash system system_ext userdata vendor")]
    [InlineData(FlashScope.Super, "hh86", null, "abl_a abl_b boot_a boot_b dtbo_a dtbo_b vbmeta_a vbmeta_b vbmeta_system super recovery userdata splash")]
    [InlineData(FlashScope.All, "", null, "")]
    public void FlashPlan_LegacyAndHh86Models_SplashDroppedForBradyLegacyAlone(FlashScope scope, string model, string? brand, string partitions)
    {
        Assert.Equal(partitions, string.Join(' ', FlashPlan.For(scope, model, brand).Select(step => step.Partition)));
        // A scope is offered by ScopesFor exactly when its plan has steps; the HH83 Super row,
        // whose plan is empty, checks the negative side.
        Assert.Equal(partitions.Length > 0, FlashPlan.ScopesFor(model).Contains(scope));
    }

    /// <summary>
    /// Rows read: production mode wanted, the value read from the device, then the expected write,
    /// ask and force. When the device already holds the wanted value nothing is written and the
    /// user is asked. A write of "1" still asks, while a write of "0" turns asking off and forces
    /// the lock; (false, null) also writes "0".
    /// </summary>
    [Theory]
    [InlineData(true, "1", null, true, false)]
    [InlineData(true, null, "1", true, false)]
    [InlineData(false, "0", null, true, false)]
    [InlineData(false, "1", "0", false, true)]
    [InlineData(false, null, "0", false, true)]
    public void PostFlashPolicy_LeavingProductionModeForcesTheLock(
        bool wanted, string? onDevice, string? write, bool ask, bool force)
    {
        // Assert.Equal compares the whole policy, so the write value and both flags must match
        // together.
        Assert.Equal(new PostFlashPolicy(write, ask, force), PostFlashPolicy.Decide(wanted, onDevice));
    }

    [Fact]
    public async Task FastbootService_ReadsGetvarAllAndTheDevicesList()
    {
        // The getvar answer mixes CRLF and LF endings and adds a line with an empty key, a value
        // full of colons, two partition-type lines and the trailing all: and Finished lines. The
        // expected dictionary shows that a key ends at its first colon, values are trimmed, the
        // empty-key and trailing lines are dropped, and a repeated key keeps its last value
        // (cache:ext4).
        var runner = new FastbootRunner
        {
            Answers =
            {
                ["getvar all"] = "(bootloader) hw.modelname:HH85\r\n(bootloader) unlocked: yes\r\n(bootloader) hw.wlan:02:00:00:83:a0:01\n" +
                    "(bootloader) :nameless\n(bootloader) partition-type:boot:raw\n(bootloader) partition-type:cache:ext4\nall: \nFinished. Total time: 0.045s\n",
                ["devices"] = "tcp:127.0.0.1:5700\tfastboot\r\nHH83A01 device\n\n0042   fastboot\n",
            },
        };
        var fastboot = new FastbootService(runner, NullLogger<FastbootService>.Instance);

        var variables = await fastboot.GetAllVariablesAsync();

        Assert.Equal(
            new Dictionary<string, string>
            {
                ["hw.modelname"] = "HH85",
                ["unlocked"] = "yes",
                ["hw.wlan"] = "02:00:00:83:a0:01",
                ["partition-type"] = "cache:ext4",
            },
            variables);
        // Only entries whose second column is fastboot count, whether separated by a tab or by
        // spaces; the HH83A01 device line and the blank line are skipped.
        Assert.Equal(["tcp:127.0.0.1:5700", "0042"], await fastboot.GetDeviceSerialsAsync());
    }

    [Theory]
    [InlineData("fw.zip")]
    [InlineData("fw.tar.gz")]
    public async Task FirmwareFlash_ExtractsEitherPackageKindAndFlashesEveryStepInOrder(string name)
    {
        // One plan both names the package's files and gives the expected command order.
        var steps = FlashPlan.For(FlashScope.All, FlashPlan.Hh83, "nid");
        var (runner, flasher) = Flasher();

        // A Progress with no handler is enough here, since only the recorded commands are checked.
        await flasher.FlashAsync(new FlashRequest(Package(name, steps.Select(s => s.File)), FlashScope.All, "HH83", "nid", "nid"), new Progress<FlashProgress>());

        // The flasher is expected to extract into this fixed temp folder, quote each image's full
        // path under it in the flash command, and delete the folder before FlashAsync returns.
        var folder = Path.Combine(Path.GetTempPath(), "UndergroundTool2", "FwFilesTemp");
        Assert.Equal(steps.Select(step => $"flash {step.Partition} \"{Path.Combine(folder, step.File)}\""), runner.Commands);
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// Each row breaks one thing: vbmeta.img left out of either package kind, an unknown extension,
    /// or a model with no plan. The refusal must come before the first flash command, so Commands
    /// stays empty.
    /// </summary>
    [Theory]
    [InlineData("fw.zip", "HH83", typeof(FileNotFoundException), "The firmware package is missing: vbmeta.img")]
    [InlineData("fw.tar.gz", "HH83", typeof(FileNotFoundException), "The firmware package is missing: vbmeta.img")]
    [InlineData("fw.rar", "HH83", typeof(NotSupportedException), "Unsupported firmware package format")]
    [InlineData("fw.zip", "HH99", typeof(NotSupportedException), "No flash sequence for All on HH99.")]
    public async Task FirmwareFlash_RefusesBeforeAnythingIsFlashed(string name, string model, Type refusal, string message)
    {
        var files = FlashPlan.For(FlashScope.All, FlashPlan.Hh83, "nid").Select(s => s.File).Where(file => file != "vbmeta.img");
        var (runner, flasher) = Flasher();

        // ThrowsAnyAsync catches every row's exception, and the exact type is checked afterwards
        // because it differs per row.
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            flasher.FlashAsync(new FlashRequest(Package(name, files), FlashScope.All, model, "nid", "nid"), new Progress<FlashProgress>()));

        Assert.IsType(refusal, error);
        Assert.StartsWith(message, error.Message);
        Assert.Empty(runner.Commands);
    }

    /// <summary>
    /// Wires a new test runner under a real FastbootService and FirmwareFlashService, and returns
    /// the runner so a test can read the commands it received.
    /// </summary>
    private static (FastbootRunner Runner, FirmwareFlashService Flasher) Flasher()
    {
        var runner = new FastbootRunner();
        var fastboot = new FastbootService(runner, NullLogger<FastbootService>.Instance);
        return (runner, new FirmwareFlashService(fastboot, NullLogger<FirmwareFlashService>.Instance));
    }

    /// <summary>A package of the given kind (by its name) holding a small image under each file name.</summary>
    private static string Package(string name, IEnumerable<string> files)
    {
        // Each call gets its own temp folder, so package paths never collide. The images sit in a
        // subfolder so the archive holds bare file names at its root, and the archive is written
        // beside that subfolder so it is never packed into itself.
        var folder = Directory.CreateTempSubdirectory("ut2-fw-").FullName;
        var images = Directory.CreateDirectory(Path.Combine(folder, "images")).FullName;
        foreach (var file in files)
        {
            // Each image's content is its own file name, which is enough for a non-empty file.
            File.WriteAllText(Path.Combine(images, file), file);
        }
        var path = Path.Combine(folder, name);
        // Any other name, fw.rar included, gets a zip body, so the rar row expects a refusal even
        // though the bytes form a valid zip.
        if (name.EndsWith(".tar.gz"))
        {
            // The using declaration disposes the gzip stream, and with it the file, at the end of
            // this block, so the archive is complete before the path is returned.
            using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
            TarFile.CreateFromDirectory(images, gzip, includeBaseDirectory: false);
        }
        else
        {
            ZipFile.CreateFromDirectory(images, path);
        }
        return path;
    }

    /// <summary>Stands in for the fastboot binary: answers what it is given to, says OKAY to anything else, and keeps the rest of what it ran.</summary>
    private sealed class FastbootRunner : IProcessRunner
    {
        /// <summary>
        /// Keyed by the exact argument string; a matched command is answered on standard output and
        /// is not recorded in Commands.
        /// </summary>
        public Dictionary<string, string> Answers { get; } = [];

        public List<string> Commands { get; } = [];

        public Task<ProcessResult> RunAsync(string fileName, string arguments, Action<string>? onOutputLine = null,
            bool captureOutput = true, TimeSpan? timeout = null, bool quiet = false, CancellationToken cancellationToken = default)
        {
            if (Answers.TryGetValue(arguments, out var answer))
            {
                return Task.FromResult(new ProcessResult(0, answer, ""));
            }
            // Anything unanswered, such as a flash command, is recorded and gets exit code 0 with
            // an OKAY line on standard error.
            Commands.Add(arguments);
            return Task.FromResult(new ProcessResult(0, "", "OKAY [  0.001s]\nFinished. Total time: 0.001s\n"));
        }

        /// <summary>
        /// The other runner entry points throw, so a test fails at once if the services reach for
        /// them.
        /// </summary>
        public Task<ProcessResult> RunToFileAsync(string fileName, string arguments, string outputFilePath,
            TimeSpan? timeout = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Process Start(string fileName, string arguments = "", string? workingDirectory = null,
            IReadOnlyDictionary<string, string>? environment = null, Action<string>? onOutputLine = null) =>
            throw new NotSupportedException();
    }
}
