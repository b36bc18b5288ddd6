using System.Diagnostics;

namespace UndergroundTool2.Tests;

/// <summary>APKs the tests install or bundle, built by Debian's aapt from a manifest, never checked in.</summary>
internal static class TestApk
{
    /// <summary>Builds in <paramref name="folder"/> an APK that names only its package (and split), as aapt can without android.jar.</summary>
    public static string Build(string folder, string package, string? split = null)
    {
        var source = Directory.CreateTempSubdirectory("ut2-apk-").FullName;
        File.WriteAllText(Path.Combine(source, "AndroidManifest.xml"),
            $"<manifest package=\"{package}\"{(split is null ? "" : $" split=\"{split}\"")} />");
        var apk = Path.Combine(folder, $"{package}{(split is null ? "" : "." + split)}.apk");
        using var aapt = Process.Start(new ProcessStartInfo("aapt", $"package -f -M \"{source}/AndroidManifest.xml\" -F \"{apk}\"")
            { RedirectStandardError = true })!;
        aapt.WaitForExit();
        Assert.Equal(0, aapt.ExitCode);
        return apk;
    }
}
