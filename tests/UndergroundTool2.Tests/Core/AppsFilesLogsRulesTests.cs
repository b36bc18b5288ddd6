using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.Receivers;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Processes;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Tests.Core;

/// <summary>The rules under the Apps, Files and Logs pages: bundles, verified downloads, search hits, the text editor, the log view.</summary>
public class AppsFilesLogsRulesTests
{
    // ---- SplitApkBundle ----

    [Fact]
    public void SplitBundle_PutsTheBaseFirstAndFlattensFolders()
    {
        var bundle = Bundle("splits/split_config.en.apk=org.ut2.b:config.en", "base.apk=org.ut2.b");
        var folder = Directory.CreateTempSubdirectory("ut2-unpack-").FullName;

        var unpacked = SplitApkBundle.Unpack(bundle, folder);

        Assert.Equal(("org.ut2.b", null), (unpacked.Base.Package, unpacked.Base.Split));
        Assert.Equal([Path.Combine(folder, "base.apk"), Path.Combine(folder, "split_config.en.apk")], unpacked.Files);
    }

    [Theory]
    [InlineData("has no base APK", "split_a.apk=org.ut2.b:a")]
    [InlineData("base2.apk is a second base APK", "base.apk=org.ut2.b", "base2.apk=org.ut2.b")]
    [InlineData("split_a.apk belongs to org.ut2.other, not org.ut2.b", "base.apk=org.ut2.b", "split_a.apk=org.ut2.other:a")]
    [InlineData("notes.txt is not an APK. An .apks holds APK files only.", "base.apk=org.ut2.b", "notes.txt")]
    [InlineData("broken.apk is not an APK.", "base.apk=org.ut2.b", "broken.apk")]
    [InlineData("holds BASE.apk twice", "base.apk=org.ut2.b", "x/BASE.apk=org.ut2.b")]
    [InlineData("unpacks to more than any app needs", "base.apk=org.ut2.b", "split_a.apk=org.ut2.b:a", "split_b.apk=org.ut2.b:b")]
    public void SplitBundle_RefusesWhatIsNotOneAppsParts(string refusal, params string[] entries)
    {
        var bundle = Bundle(entries);
        // Three aapt-built parts come to some 800 bytes.
        var cap = refusal.StartsWith("unpacks") ? 600 : long.MaxValue;

        var error = Assert.Throws<InvalidDataException>(() =>
            SplitApkBundle.Unpack(bundle, Directory.CreateTempSubdirectory("ut2-unpack-").FullName, cap));

        Assert.Contains(refusal, error.Message);
    }

    [Fact]
    public void SplitBundle_RefusesAFileThatIsNoArchive()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("ut2-apks-").FullName, "app.apks");
        File.WriteAllText(file, "not a zip");
        var error = Assert.Throws<InvalidDataException>(() => SplitApkBundle.Unpack(file, Path.GetDirectoryName(file)!));
        Assert.Equal("app.apks is not a valid .apks file.", error.Message);
    }

    // ---- AppDownloader ----

    [Theory]
    [InlineData(true, 0, null)]
    [InlineData(true, 1, "base.apk arrived damaged: its hash differs from the device's.")]
    [InlineData(false, 0, null)]
    [InlineData(false, 1, "base.apk arrived incomplete: its size differs from the device's.")]
    public async Task Downloader_ChecksEachPartByHashElseBySize(bool deviceHasHash, int bytesLost, string? refusal)
    {
        var onDevice = RandomNumberGenerator.GetBytes(4096);
        var arrives = onDevice[..^bytesLost];
        var adb = Fake<IAdbService>.With(("PullAsync", args =>
        {
            File.WriteAllBytes((string)args[2]!, arrives);
            return Task.FromResult("");
        }));
        var part = new AppPart("/data/app/org.ut2-1/base.apk", onDevice.Length,
            deviceHasHash ? Convert.ToHexStringLower(SHA256.HashData(onDevice)) : null!);
        var downloader = new AppDownloader(adb, NullLogger<AppDownloader>.Instance);
        var folder = Directory.CreateTempSubdirectory("ut2-parts-").FullName;

        var pull = downloader.PullVerifiedAsync("s", [part], folder, new Progress<AppDownloadProgress>(), CancellationToken.None);

        if (refusal is null)
        {
            Assert.Equal([Path.Combine(folder, "base.apk")], await pull);
        }
        else
        {
            Assert.Equal(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => pull)).Message);
        }
    }

    [Theory]
    [InlineData("org.example.app", null, "42", 1, "org.example.app_42.apk")]
    [InlineData("org.example.app", "1.0 beta/2", "7", 3, "org.example.app_1.0_beta_2_7.apks")]
    public void Downloader_NamesTheSaveFromWhatTheDeviceReports(string package, string? versionName, string versionCode, int parts, string name)
        => Assert.Equal(name, AppDownloader.FileName(package, versionName, versionCode, parts));

    // ---- Search ----

    [Fact]
    public async Task Search_ReadsHitsUnderOneNameSortedAndSaysWhatWasCutOrRefused()
    {
        const string output = """
            @@DIR
            /storage/emulated/0/Music
            find: '/data/misc': Permission denied
            /sdcard/Music
            @@FILE
            /storage/self/primary/Music/b.mp3
            /sdcard/Music/a.mp3
            /mnt/sdcard2/c.mp3
            head: standard output
            """;
        string? command = null;
        var client = Fake<IAdbClient>.With(("ExecuteRemoteCommandAsync", args =>
        {
            command = (string)args[0]!;
            var receiver = (IShellOutputReceiver)args[2]!;
            foreach (var line in output.Split('\n'))
            {
                receiver.AddOutput(line);
            }
            return Task.CompletedTask;
        }));
        var adb = new AdbService(client, Fake<IAdbServer>.With(), Fake<IProcessRunner>.With(), NullLogger<AdbService>.Instance);

        var result = await adb.SearchAsync("s", "/sdcard/", "it's", 3);

        Assert.Contains("-iname '*it'\\''s*'", command);
        Assert.Equal(
            [("/sdcard/Music", true), ("/mnt/sdcard2/c.mp3", false), ("/sdcard/Music/a.mp3", false), ("/sdcard/Music/b.mp3", false)],
            result.Hits.Select(hit => (hit.Path, hit.IsDirectory)));
        Assert.Equal(("/sdcard/Music/", "a.mp3"), (result.Hits[2].Folder, result.Hits[2].Name));
        Assert.True(result.Truncated);
        Assert.True(result.Refused);
        Assert.False((await adb.SearchAsync("s", "/sdcard/", "x", 4)).Truncated);
    }

    // ---- DeviceTextFileEditor ----

    [Theory]
    [InlineData("missing", null)]
    [InlineData("unreadable", null)]
    [InlineData("large", NotEditableReason.TooLarge)]
    [InlineData("large binary", NotEditableReason.Binary)]
    [InlineData("fifo", NotEditableReason.NotRegularFile)]
    [InlineData("latin-1", NotEditableReason.NotUtf8)]
    [InlineData("read-only", NotEditableReason.NotWritable)]
    [InlineData("text", null)]
    public async Task Editor_OpensForEditingOnlyAWritableSmallUtf8File(string kind, NotEditableReason? reason)
    {
        var device = new FakeDevice();
        var bytes = kind switch
        {
            "large" => Encoding.UTF8.GetBytes(new string('a', 300_000)),
            "large binary" => new byte[300_000],
            "latin-1" => [0x63, 0x61, 0x66, 0xE9],
            _ => "text"u8.ToArray(),
        };
        if (kind != "missing")
        {
            device.Put("/f", bytes, regular: kind != "fifo", readable: kind != "unreadable", writable: kind != "read-only");
        }
        var editor = new DeviceTextFileEditor(device.Adb);

        if (kind is "missing" or "unreadable")
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => editor.OpenAsync("s", "/f", CancellationToken.None));
            return;
        }
        var file = await editor.OpenAsync("s", "/f", CancellationToken.None);

        Assert.Equal(reason, file.NotEditable);
        Assert.Equal(kind == "large binary", file.Text.Length == 0);
    }

    [Fact]
    public async Task Editor_WritesOnlyOverTheVersionItReadUnlessToldTo()
    {
        var device = new FakeDevice();
        device.Put("/f", "one\r\ntwo\r\n"u8.ToArray());
        var editor = new DeviceTextFileEditor(device.Adb);
        var file = await editor.OpenAsync("s", "/f", CancellationToken.None);

        device.Put("/f", "changed\n"u8.ToArray());
        Assert.Equal(SaveOutcome.ChangedOnDevice, await editor.SaveAsync(file, "one\nthree", overwrite: false, CancellationToken.None));
        Assert.Equal("changed\n", device.Text("/f"));

        Assert.Equal(SaveOutcome.Saved, await editor.SaveAsync(file, "one\nthree", overwrite: true, CancellationToken.None));
        Assert.Equal("one\r\nthree\r\n", device.Text("/f"));
        // The save is the new baseline, so saving again is no change on the device.
        Assert.Equal(SaveOutcome.Saved, await editor.SaveAsync(file, "one", overwrite: false, CancellationToken.None));

        device.LosesBytesOnPush = true;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => editor.SaveAsync(file, "one two", false, CancellationToken.None));
        Assert.Equal(DeviceFileText.NotSaved("/f", 9, 8), error.Message);

        var created = DeviceTextFileEditor.CreateNew("s", "/new");
        device.Put("/new", "there first"u8.ToArray());
        Assert.Equal(SaveOutcome.ChangedOnDevice, await editor.SaveAsync(created, "mine", overwrite: false, CancellationToken.None));
        device.LosesBytesOnPush = false;
        var fresh = DeviceTextFileEditor.CreateNew("s", "/fresh");
        Assert.Equal(SaveOutcome.Saved, await editor.SaveAsync(fresh, "mine", overwrite: false, CancellationToken.None));
        Assert.False(fresh.IsNew);
    }

    // ---- Log view ----

    [Fact]
    public void LineBuffer_DropsARunFromTheFrontAsOneReset()
    {
        var lines = new LineBuffer();
        foreach (var line in new[] { "a", "b", "c", "d" })
        {
            lines.Add(line);
        }
        var changes = new List<NotifyCollectionChangedAction>();
        lines.CollectionChanged += (_, e) => changes.Add(e.Action);

        lines.RemoveFromFront(0);
        lines.RemoveFromFront(3);

        Assert.Equal(["d"], lines);
        Assert.Equal([NotifyCollectionChangedAction.Reset], changes);
    }

    // ---- Helpers ----

    /// <summary>An .apks of the given entries: "path=package[:split]" is an APK aapt builds, a bare path a text file.</summary>
    private static string Bundle(params string[] entries)
    {
        var folder = Directory.CreateTempSubdirectory("ut2-apks-").FullName;
        var bundle = Path.Combine(folder, "app.apks");
        using var zip = ZipFile.Open(bundle, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            var (name, manifest) = entry.Split('=') is [var n, var m] ? (n, m) : (entry, null);
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            if (manifest?.Split(':') is [var package, .. var split])
            {
                file = TestApk.Build(folder, package, split.FirstOrDefault());
            }
            else
            {
                File.WriteAllText(file, "text");
            }
            zip.CreateEntryFromFile(file, name);
        }
        return bundle;
    }

    /// <summary>Files on a pretend device, as the editor sees them through <see cref="IAdbService"/>.</summary>
    private sealed class FakeDevice
    {
        private readonly Dictionary<string, (byte[] Bytes, DeviceFileState State)> _files = [];
        private long _clock = 1_700_000_000;

        public bool LosesBytesOnPush { get; set; }

        public IAdbService Adb { get; }

        public FakeDevice()
        {
            Adb = Fake<IAdbService>.With(
                ("GetFileStateAsync", args => Task.FromResult(_files.TryGetValue((string)args[1]!, out var f) ? f.State : null)),
                ("ReadFileAsync", args => Task.FromResult(Encoding.UTF8.GetString(_files[(string)args[1]!].Bytes.Take((int)args[2]! + 1).ToArray()))),
                ("PullAsync", args =>
                {
                    File.WriteAllBytes((string)args[2]!, _files[(string)args[1]!].Bytes);
                    return Task.FromResult("");
                }),
                ("PushAsync", args =>
                {
                    var bytes = File.ReadAllBytes((string)args[1]!);
                    Put((string)args[2]!, LosesBytesOnPush ? bytes[..^1] : bytes);
                    return Task.FromResult("");
                }));
        }

        public void Put(string path, byte[] bytes, bool regular = true, bool readable = true, bool writable = true) =>
            _files[path] = (bytes, new DeviceFileState(bytes.Length, ++_clock, regular, readable, writable));

        public string Text(string path) => Encoding.UTF8.GetString(_files[path].Bytes);
    }

    /// <summary>An interface whose named members run the given handlers; any other member is not expected to be called.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Dictionary<string, Func<object?[], object?>> _handlers = [];

        public static T With(params (string Member, Func<object?[], object?> Handler)[] handlers)
        {
            var proxy = Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._handlers = handlers.ToDictionary(h => h.Member, h => h.Handler);
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            _handlers.TryGetValue(method!.Name, out var handler)
                ? handler(args!)
                : throw new NotSupportedException(typeof(T).Name + "." + method.Name);
    }
}
