// Stand-in for the cloud gateway (hosts.md §5.1): the files it serves. The agent APK is built by Debian's
// aapt from a one-line manifest of the agent's package (with a three-attribute stand-in for android.jar,
// which Debian does not ship); the team key is an adb key made once. Both
// live in a work folder outside the tree, nothing of them is checked in.
using System.Diagnostics;
using System.Security.Cryptography;

namespace UndergroundTool2.Stubs.CloudGateway;

sealed class Artifacts(string workDirectory, ILogger logger)
{
    public const string AgentPackage = "com.soltalin.adbcloud.agent";

    public string AgentApk => Path.Combine(workDirectory, "agent", "agent.apk");

    /// <summary>adb's own private key file: a 2048-bit RSA key as PKCS#8 PEM, what <c>adb keygen</c> writes.</summary>
    public string TeamKey => Path.Combine(workDirectory, "team-key", "adbkey");

    /// <summary>
    /// The agent's APK: its package, the version <c>/agent.json</c> names and the one permission the program grants it
    /// (WRITE_SECURE_SETTINGS), so the device stand-in reports what it installed as a real device would.
    /// </summary>
    public void BuildAgentApk(string version)
    {
        var folder = Path.GetDirectoryName(AgentApk)!;
        // Debian ships no android.jar: this stands in for it with the three android: attributes the manifest
        // uses, under their real resource ids.
        var values = Directory.CreateDirectory(Path.Combine(folder, "framework", "res", "values")).FullName;
        File.WriteAllText(Path.Combine(values, "public.xml"), """
            <resources>
              <public type="attr" name="name" id="0x01010003"/><attr name="name" format="string"/>
              <public type="attr" name="versionCode" id="0x0101021b"/><attr name="versionCode" format="integer"/>
              <public type="attr" name="versionName" id="0x0101021c"/><attr name="versionName" format="string"/>
            </resources>
            """);
        var framework = Path.Combine(folder, "framework", "AndroidManifest.xml");
        File.WriteAllText(framework, "<manifest package=\"android\"/>\n");
        Aapt("package", "-f", "-x", "-M", framework, "-S", Path.Combine(folder, "framework", "res"), "-F", Path.Combine(folder, "framework.apk"));

        var code = version.TrimStart('v').Split('-')[0].Split('.').Take(3).Aggregate(0, (sum, part) => sum * 100 + (int.TryParse(part, out var n) ? n : 0));
        var manifest = Path.Combine(folder, "AndroidManifest.xml");
        File.WriteAllText(manifest, $"<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"{AgentPackage}\" " +
            $"android:versionCode=\"{code}\" android:versionName=\"{version}\"><uses-permission android:name=\"android.permission.WRITE_SECURE_SETTINGS\"/></manifest>\n");
        Aapt("package", "-f", "-M", manifest, "-I", Path.Combine(folder, "framework.apk"), "-F", AgentApk);
        logger.LogInformation("Agent APK {Package} {Version} built at {Path}", AgentPackage, version, AgentApk);
    }

    private static void Aapt(params string[] arguments)
    {
        var aapt = Process.Start(new ProcessStartInfo("aapt", arguments) { RedirectStandardError = true })
            ?? throw new InvalidOperationException("aapt did not start.");
        var errors = aapt.StandardError.ReadToEnd();
        aapt.WaitForExit();
        if (aapt.ExitCode != 0)
        {
            throw new InvalidOperationException($"aapt failed ({aapt.ExitCode}): {errors.Trim()}");
        }
    }

    public void MakeTeamKeyOnce()
    {
        if (File.Exists(TeamKey))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(TeamKey)!);
        using var rsa = RSA.Create(2048);
        File.WriteAllText(TeamKey, rsa.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(TeamKey, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        logger.LogInformation("Team adb key made at {Path}", TeamKey);
    }
}
