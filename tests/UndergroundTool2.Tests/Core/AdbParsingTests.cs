using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Tests.Core;

public class AdbParsingTests
{
    private const string Dump = """
        Activity Resolver Table:
          Non-Data Actions:
              android.intent.action.MAIN:
                3f2a1b7 org.example.notes/.MainActivity filter 9c1e0d2
                3f2a1b8 org.other.app/.Main filter 9c1e0d3

        Registered ContentProviders:
          org.example.notes/.NotesProvider:
            Provider{1a2b3c org.example.notes/.NotesProvider}

        Packages:
          Package [org.other.app] (aa11bb):
            versionName=9.9
          Package [org.example.notes] (cc22dd):
            versionCode=42 minSdk=24 targetSdk=34
            versionName=1.2.3
            primaryCpuAbi=arm64-v8a
            secondaryCpuAbi=null
            flags=[ HAS_CODE ALLOW_CLEAR_USER_DATA ]
            signatures=PackageSignatures{5d6e7f version:3, signatures:[8a9b0c1d], past signatures:[]}
            firstInstallTime=2024-01-02 03:04:05
            installerPackageName=com.android.vending
            requested permissions:
              android.permission.INTERNET
              android.permission.CAMERA
              android.permission.ACCESS_BACKGROUND_LOCATION: restricted=true
              android.permission.READ_CONTACTS
            install permissions:
              android.permission.INTERNET: granted=true
            runtime permissions:
              android.permission.CAMERA: granted=false, flags=[ USER_SET ]
              android.permission.READ_CONTACTS: granted=true, flags=[ SYSTEM_FIXED ]
        """;

    [Fact]
    public void DumpsysPackage_ReadsTheAskedPackageOnly()
    {
        var details = DumpsysPackageParser.Parse(Dump.ReplaceLineEndings("\n"), "org.example.notes", 12288);

        Assert.Equal("1.2.3", details.VersionName);
        Assert.Equal("42", details.VersionCode);
        Assert.Equal(AppType.User, details.Type);
        Assert.Null(details.SecondaryAbi);
        Assert.Equal("v3", details.SigningScheme);
        Assert.Equal("com.android.vending", details.Installer);
        Assert.Equal([".MainActivity"], details.Activities);
        Assert.Equal([".NotesProvider"], details.Providers);
        Assert.Equal(
            ["android.permission.INTERNET", "android.permission.CAMERA", "android.permission.ACCESS_BACKGROUND_LOCATION", "android.permission.READ_CONTACTS"],
            details.Permissions.Select(p => p.Name));
        var camera = details.Permissions[1];
        Assert.True(camera.IsChangeable);
        Assert.False(camera.Granted);
        Assert.False(details.Permissions[0].IsChangeable);
        Assert.False(details.Permissions[3].IsChangeable);
    }

    [Theory]
    [InlineData("flags=[ SYSTEM HAS_CODE ]", AppType.System)]
    [InlineData("flags=[ SYSTEM UPDATED_SYSTEM_APP ]", AppType.UpdatedSystem)]
    [InlineData("versionName=1", null)]
    public void DumpsysPackage_TypeFromFlags(string line, AppType? expected)
    {
        var details = DumpsysPackageParser.Parse($"  Package [p] (1):\n    {line}\n", "p", 0);
        Assert.Equal(expected, details.Type);
    }

    [Fact]
    public void DumpsysPackage_UnknownPackageAndDuSizes()
    {
        var details = DumpsysPackageParser.Parse(Dump, "org.missing", 0);
        Assert.Null(details.VersionName);
        Assert.Empty(details.Permissions);
        Assert.Equal(3 * 1024 + 12 * 1024, DumpsysPackageParser.ParseSizeBytes("3\t/data/app/a.apk\ndu: denied\n  12 /data/app/b.apk\n"));
    }

    [Theory]
    [InlineData("already connected to 127.0.0.2:5555", AdbConnectOutcome.AlreadyConnected)]
    [InlineData("connected to 127.0.0.2:5555", AdbConnectOutcome.Connected)]
    [InlineData("failed to connect to '127.0.0.2:5555': Connection refused", AdbConnectOutcome.Unanswered)]
    [InlineData("cannot connect to 10.0.0.1:5555: No route to host", AdbConnectOutcome.Refused)]
    [InlineData("failed to connect: no such device", AdbConnectOutcome.Refused)]
    [InlineData("failed to authenticate to 10.0.0.1:5555", AdbConnectOutcome.Unauthorized)]
    [InlineData("", AdbConnectOutcome.Failed)]
    public void AdbConnectResult_Classifies(string reply, AdbConnectOutcome expected)
    {
        var outcome = AdbConnectResult.Classify(reply);
        Assert.Equal(expected, outcome);
        Assert.Equal(expected is AdbConnectOutcome.Connected or AdbConnectOutcome.AlreadyConnected, outcome.Attached());
    }

    [Fact]
    public void DeviceListingText_CountsAndRefusals()
    {
        Assert.Equal("1 file in /sdcard", DeviceListingText.Listed("/sdcard", 1));
        Assert.Equal("2 files in /sdcard", DeviceListingText.Listed("/sdcard", 2));
        Assert.Equal("1 match for “a” (the device stopped at 4)", DeviceListingText.Matched("a", 1, 4));
        Assert.StartsWith("Partly searched: 3 matches for “a”", DeviceListingText.SearchPartlyRefused("/", "a", 3, null));
        Assert.Contains("refusal", DeviceListingText.Refused("/data"));
    }
}
