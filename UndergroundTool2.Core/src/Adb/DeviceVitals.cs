namespace UndergroundTool2.Core.Adb;

/// <summary>A point-in-time reading of a device's battery, storage, and boot state.</summary>
///
/// <remarks>
///   <para>
///     Every value is optional because each one is read differently and any of the
///     reads can fail independently (battery can be hidden by an OEM, <c>df</c> can be
///     missing on a minimal image). Absent means unknown, never zero.
///   </para>
///   <para>
///     These are all global reads — nothing here has a per-user meaning, unlike the
///     settings.
///   </para>
/// </remarks>
public sealed record DeviceVitals
{
    /// <summary>Battery level, 0-100 (from <c>dumpsys battery</c>).</summary>
    public int? BatteryLevelPercent
    {
        // Absent when the battery read failed; 0 means a real empty reading.
        get; init;
    }

    /// <summary>Battery temperature in degrees Celsius (<c>dumpsys battery</c> reports tenths).</summary>
    public double? BatteryTemperatureCelsius
    {
        // Already converted from the tenths of a degree the dump reports, e.g. 312 becomes 31.2.
        get; init;
    }

    /// <summary>The platform's battery status enum.</summary>
    public BatteryStatus BatteryStatus
    {
        // Defaults to Unknown rather than null, so a failed read and an unrecognised status look
        // the same.
        get; init;
    } = BatteryStatus.Unknown;

    /// <summary>Total storage of the data partition in bytes (<c>df /data</c>).</summary>
    public long? StorageTotalBytes
    {
        get; init;
    }

    /// <summary>Free storage of the data partition in bytes (<c>df /data</c>).</summary>
    public long? StorageFreeBytes
    {
        // Absent when df failed; compare with StorageTotalBytes only when both are set.
        get; init;
    }

    /// <summary>Total RAM in bytes (<c>/proc/meminfo</c> MemTotal).</summary>
    public long? MemoryTotalBytes
    {
        get; init;
    }

    /// <summary>Available RAM in bytes (<c>/proc/meminfo</c> MemAvailable).</summary>
    public long? MemoryAvailableBytes
    {
        // Taken from MemAvailable, not MemFree, so it is only comparable with MemoryTotalBytes
        // when both came from the same read.
        get; init;
    }

    /// <summary>How long the device has been up (<c>/proc/uptime</c>).</summary>
    public TimeSpan? Uptime
    {
        get; init;
    }

    /// <summary>The kernel version string (<c>uname -r</c>).</summary>
    public string? KernelVersion
    {
        get; init;
    }

    /// <summary>
    ///   The raw <c>ro.boot.verifiedbootstate</c> value: one of <c>green</c>,
    ///   <c>yellow</c>, <c>orange</c>, or <c>red</c>.
    /// </summary>
    public string? VerifiedBootState
    {
        // Kept raw and unnormalised; the comparison below ignores case.
        get; init;
    }

    /// <summary>
    ///   Whether the bootloader is unlocked, when it can be told from
    ///   <see cref="VerifiedBootState"/> such as <c>orange</c>.
    /// </summary>
    public bool? IsBootloaderUnlocked =>
        this.VerifiedBootState is null
            ? null
            : string.Equals(this.VerifiedBootState, "orange", StringComparison.OrdinalIgnoreCase);
}
