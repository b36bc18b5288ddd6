/*
 * Tests the device-side rules: AdbService.ParseVitals turning sectioned shell output into
 * DeviceVitals, the warning chips DevicePageViewModel derives from properties and vitals, and
 * DeviceStateText's wording. The view model is built from Fake proxies that answer interface
 * members by method name and otherwise fall back to completed tasks or defaults, so only the
 * members a test names carry data.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Tests.Core;

public class DeviceRulesTests
{
    [Fact]
    public void Vitals_EachSectionIsReadAndAMissingOrGarbledOneStaysUnknown()
    {
        // Sections start at @@ markers and lines end in CRLF. Worked values: temperature 312 reads
        // as 31.2 °C, status 2 as Charging, df's 1K-blocks and Available and meminfo's kB are
        // multiplied by 1024, uptime takes the first number, and boot state orange reads as
        // unlocked.
        var vitals = AdbService.ParseVitals("""
            @@BAT
            Current Battery Service state:
              status: 2
              level: 87
              temperature: 312
            @@DF
            Filesystem     1K-blocks     Used Available Use% Mounted on
            /dev/block/dm-5 52428800 30432276 5242880  32% /data
            @@MEM
            MemTotal:        3906872 kB
            MemAvailable:    3510529 kB
            @@UP
            12345.67 40000.12
            @@KERN
            4.19.157-perf
            @@VB
            orange
            """.ReplaceLineEndings("\r\n"));
        Assert.Equal((87, 31.2, BatteryStatus.Charging), (vitals.BatteryLevelPercent, vitals.BatteryTemperatureCelsius, vitals.BatteryStatus));
        Assert.Equal((52428800L * 1024, 5242880L * 1024), (vitals.StorageTotalBytes, vitals.StorageFreeBytes));
        Assert.Equal((3906872L * 1024, 3510529L * 1024), (vitals.MemoryTotalBytes, vitals.MemoryAvailableBytes));
        Assert.Equal(TimeSpan.FromSeconds(12345.67), vitals.Uptime);
        Assert.Equal("4.19.157-perf", vitals.KernelVersion);
        Assert.True(vitals.IsBootloaderUnlocked);

        // Nothing here is usable: a line before any section, n/a, status 9, a df error and an
        // empty boot state, so the result equals a default DeviceVitals.
        var broken = AdbService.ParseVitals("level: 50\n@@BAT\n  level: n/a\n  status: 9\n@@DF\ndf: /data: Permission denied\n@@VB\n\n");
        Assert.Equal(new DeviceVitals(), broken);
        Assert.False(AdbService.ParseVitals("@@VB\ngreen\n").IsBootloaderUnlocked);
    }

    /// <summary>
    /// Columns: patch age in days, percent storage free, battery °C, ro.boot.flash.locked, verified
    /// boot state, expected chips in order. Traced thresholds: 300 days gives no chip, 400 one
    /// year, 800 two years; 9% free warns, 10% not; 45.0 °C warns, 44.9 not; flash.locked 0 or boot
    /// state ORANGE marks the bootloader unlocked.
    /// </summary>
    [Theory]
    [InlineData(300, 10, 44.9, "1", "green", new string[0])]
    [InlineData(400, 50, 30.0, "", null, new[] { "Security patch 1 year old" })]
    [InlineData(800, 9, 45.0, "0", "green", new[] { "Security patch 2 years old", "Storage 9% free", "Battery 45.0 °C", "Bootloader unlocked" })]
    [InlineData(0, 50, 30.0, "1", "ORANGE", new[] { "Bootloader unlocked" })]
    public void DevicePage_WarningChipsStartAtTheirThresholds(
        int patchDaysAgo, int storageFreePercent, double batteryCelsius, string flashLocked, string? bootState, string[] expected)
    {
        var props = new Dictionary<string, string>
        {
            ["ro.build.version.security_patch"] = DateTime.UtcNow.AddDays(-patchDaysAgo).ToString("yyyy-MM-dd"),
            ["ro.boot.flash.locked"] = flashLocked,
        };
        // A total of 1000 bytes makes free equal percent × 10 exactly.
        var vitals = new DeviceVitals
        {
            StorageTotalBytes = 1000,
            StorageFreeBytes = storageFreePercent * 10,
            BatteryTemperatureCelsius = batteryCelsius,
            VerifiedBootState = bootState,
        };
        var device = new DeviceInfo("unit", DeviceConnectionState.Online);
        // The adb answers are already-completed tasks, and the asserts follow the constructor
        // directly.
        var page = new DevicePageViewModel(
            Fake.Of<IDeviceMonitorService>(name => name == "get_ActiveDevice" ? device : null),
            Fake.Of<IAdbService>(name => name switch
            {
                "GetPropertiesAsync" => Task.FromResult<IReadOnlyDictionary<string, string>>(props),
                "GetVitalsAsync" => Task.FromResult(vitals),
                _ => null,
            }),
            Fake.Of<IUiDispatcher>(), Fake.Of<IToastService>(), Fake.Of<IClipboardService>(), Fake.Of<ICloudBridgeService>(),
            NullLogger<DevicePageViewModel>.Instance);

        Assert.True(page.HasProperties);
        Assert.Equal(expected, page.Flags.Select(flag => flag.Text));
    }

    [Fact]
    public void DeviceStateText_StatusAndWhetherTheEnableAdbHelpApplies()
    {
        // The enable-ADB help is offered with no device and when unauthorized, but not once
        // online.
        Assert.Equal(("No device connected", true), (DeviceStateText.Status(null), DeviceStateText.Notice(null).OffersEnableAdbHelp));
        Assert.Equal(("Unauthorized", true),
            (DeviceStateText.Status(DeviceConnectionState.Unauthorized), DeviceStateText.Notice(DeviceConnectionState.Unauthorized).OffersEnableAdbHelp));
        Assert.Equal(("Connected", false),
            (DeviceStateText.Status(DeviceConnectionState.Online), DeviceStateText.Notice(DeviceConnectionState.Online).OffersEnableAdbHelp));
        // Every state adb can report has its own words; only Unknown falls through to the catch-all.
        Assert.All(Enum.GetValues<DeviceConnectionState>().Where(s => s != DeviceConnectionState.Unknown),
            s => Assert.NotEqual(DeviceStateText.Status(DeviceConnectionState.Unknown), DeviceStateText.Status(s)));
    }

    /// <summary>An interface whose members answer from a function by name, or with their type's default.</summary>
    public class Fake : DispatchProxy
    {
        private Func<string, object?> _answer = _ => null;

        public static T Of<T>(Func<string, object?>? answer = null) where T : class
        {
            var fake = DispatchProxy.Create<T, Fake>();
            ((Fake)(object)fake)._answer = answer ?? (_ => null);
            return fake;
        }

        /// <summary>
        /// Same fallback as the cloud fake: a completed Task, a value type's default, otherwise
        /// null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            _answer(method!.Name) ?? (method.ReturnType == typeof(Task) ? Task.CompletedTask
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
