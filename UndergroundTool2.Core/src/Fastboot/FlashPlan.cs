namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// A single fastboot operation in a firmware flash sequence: the file to write, the target
/// partition and optional extra flags.
/// </summary>
public sealed record FlashStep(string File, string Partition, string? Flags = null);

/// <summary>
/// Which partitions Settings → Firmware flashes. One scope is one fastboot run.
/// </summary>
public enum FlashScope
{
    /// <summary>
    /// Everything the package ships.
    /// </summary>
    All,

    /// <summary>
    /// Just the boot partitions.
    /// </summary>
    Boot,

    /// <summary>
    /// Just the system partitions.
    /// </summary>
    System,

    /// <summary>
    /// The HH86 super-package sequence, including the bootloader and the super image.
    /// </summary>
    Super,
}

/// <summary>
/// Returns the partition/file sequence for each model generation: legacy single-slot devices
/// (HH83, HH85) and A/B-slot HH86 devices.
/// </summary>
public static class FlashPlan
{
    public const string Hh83 = "HH83";
    public const string Hh85 = "HH85";
    public const string Hh86 = "HH86";

    // Brand whose legacy flashes skip the splash image.
    public const string BradyBrand = "Brady";

    public const string NordicIdBrand = "nid";

    // Turns off verified boot on the vbmeta write.
    private const string DisableVerity = "--disable-verity --disable-verification";

    /// <summary>
    /// This is a case-insensitive substring match, so any model string containing HH83 or HH85
    /// counts as legacy. An empty model matches neither.
    /// </summary>
    public static bool IsLegacyModel(string model) =>
        model.Contains(Hh83, StringComparison.OrdinalIgnoreCase) ||
        model.Contains(Hh85, StringComparison.OrdinalIgnoreCase);

    public static bool IsHh86(string model) => model.Contains(Hh86, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the model has a flash sequence the in-app flasher supports: legacy HH83/HH85 or HH86.
    /// </summary>
    public static bool IsFlashSupported(string model) => IsLegacyModel(model) || IsHh86(model);

    /// <summary>Every <see cref="FlashScope"/> that has a sequence for the model.</summary>
    public static IEnumerable<FlashScope> ScopesFor(string model) =>
        Enum.GetValues<FlashScope>().Where(scope => For(scope, model, null).Count > 0);

    /// <summary>
    /// An empty list means "not supported". FlashAsync and ScopesFor both rely on that rather than
    /// on an exception.
    /// </summary>
    public static IReadOnlyList<FlashStep> For(FlashScope scope, string model, string? brandType)
    {
        // Every sequence first needs IsFlashSupported to be true. Only after that do the legacy
        // and HH86 checks choose a branch.
        if (!IsFlashSupported(model))
        {
            return [];
        }

        var legacy = IsLegacyModel(model);
        var hh86 = IsHh86(model);

        // A scope with no arm for the model's generation falls to the empty list. For example,
        // Super on a legacy model returns nothing.
        return scope switch
        {
            FlashScope.All when legacy => AllLegacy(brandType),
            FlashScope.All when hh86 => AllHh86,
            FlashScope.Boot when legacy => BootLegacy(brandType),
            FlashScope.Boot when hh86 => BootHh86,
            FlashScope.System when legacy => SystemLegacy,
            FlashScope.System when hh86 => SystemHh86,
            FlashScope.Super when hh86 => SuperHh86,
            _ => [],
        };
    }

    /// <summary>
    /// Legacy full flash: bootloader, boot, system and data partitions, then the splash
    /// (unless the brand is Brady) and the modem.
    /// </summary>
    private static IReadOnlyList<FlashStep> AllLegacy(string? brandType) =>
        LegacyBrandTail(brandType,
        [
            new FlashStep("emmc_appsboot.mbn", "aboot"),
            new FlashStep("boot.img", "boot"),
            new FlashStep("recovery.img", "recovery"),
            new FlashStep("dtbo.img", "dtbo"),
            new FlashStep("system.img", "system"),
            new FlashStep("vendor.img", "vendor"),
            new FlashStep("persist.img", "persist"),
            new FlashStep("userdata.img", "userdata"),
            new FlashStep("cache.img", "cache"),
            new FlashStep("mdtp.img", "mdtp"),
            new FlashStep("vbmeta.img", "vbmeta"),
            new FlashStep("sbl1.mbn", "sbl1"),
        ],
        [
            new FlashStep("NON-HLOS.bin", "modem"),
        ]);

    /// <summary>Legacy boot-only set: aboot + boot + recovery + dtbo (+ splash off-Brady).</summary>
    private static IReadOnlyList<FlashStep> BootLegacy(string? brandType) =>
        LegacyBrandTail(brandType,
        [
            new FlashStep("emmc_appsboot.mbn", "aboot"),
            new FlashStep("boot.img", "boot"),
            new FlashStep("recovery.img", "recovery"),
            new FlashStep("dtbo.img", "dtbo"),
        ]);

    /// <summary>
    /// Appends the splash image unless the brand is Brady, then the given modem steps.
    /// </summary>
    private static IReadOnlyList<FlashStep> LegacyBrandTail(string? brandType, FlashStep[] head, params FlashStep[] modem)
    {
        // Only the exact, case-sensitive brand "Brady" drops the splash. A null brand, or "brady",
        // keeps it. The splash always sits after the head steps and before the modem steps.
        IEnumerable<FlashStep> tail = string.Equals(brandType, BradyBrand, StringComparison.Ordinal)
            ? head
            : [.. head, new FlashStep("splash.img", "splash")];
        // A new list is built on every call, so callers never share or change the step arrays.
        return tail.Concat(modem).ToList();
    }

    /// <summary>
    /// HH86 full flash: both A/B slots of boot, dtbo and vbmeta, plus the system, data and splash
    /// partitions.
    /// </summary>
    private static readonly FlashStep[] AllHh86 =
    [
        new("boot.img", "boot_a"),
        new("boot.img", "boot_b"),
        new("dtbo.img", "dtbo_a"),
        new("dtbo.img", "dtbo_b"),
        new("vbmeta.img", "vbmeta_a"),
        new("vbmeta.img", "vbmeta_b"),
        new("vbmeta_system.img", "vbmeta_system"),
        new("product.img", "product"),
        new("recovery.img", "recovery"),
        new("splash.img", "splash"),
        new("system.img", "system"),
        new("system_ext.img", "system_ext"),
        new("userdata.img", "userdata"),
        new("vendor.img", "vendor"),
    ];

    /// <summary>
    /// HH86 boot-only set: both A/B boot and dtbo slots + splash.
    /// </summary>
    private static readonly FlashStep[] BootHh86 =
    [
        new("boot.img", "boot_a"),
        new("boot.img", "boot_b"),
        new("dtbo.img", "dtbo_a"),
        new("dtbo.img", "dtbo_b"),
        new("splash.img", "splash"),
    ];

    /// <summary>Legacy system-only set.</summary>
    private static readonly FlashStep[] SystemLegacy =
    [
        new("system.img", "system"),
        new("vendor.img", "vendor"),
        new("persist.img", "persist"),
        new("userdata.img", "userdata"),
        new("cache.img", "cache"),
        new("mdtp.img", "mdtp"),
        new("vbmeta.img", "vbmeta"),
    ];

    /// <summary>HH86 system-only set.</summary>
    private static readonly FlashStep[] SystemHh86 =
    [
        new("system.img", "system"),
        new("system_ext.img", "system_ext"),
        new("vendor.img", "vendor"),
        new("product.img", "product"),
        new("vbmeta.img", "vbmeta_a"),
        new("vbmeta.img", "vbmeta_b"),
        new("vbmeta_system.img", "vbmeta_system"),
        new("userdata.img", "userdata"),
    ];

    /// <summary>
    /// HH86 super-package set: bootloader and boot slots, vbmeta with verity disabled, the super
    /// image, recovery, userdata and splash.
    /// </summary>
    private static readonly FlashStep[] SuperHh86 =
    [
        new("abl.elf", "abl_a"),
        new("abl.elf", "abl_b"),
        new("boot.img", "boot_a"),
        new("boot.img", "boot_b"),
        new("dtbo.img", "dtbo_a"),
        new("dtbo.img", "dtbo_b"),
        new("vbmeta.img", "vbmeta_a", DisableVerity),
        new("vbmeta.img", "vbmeta_b", DisableVerity),
        new("vbmeta_system.img", "vbmeta_system"),
        new("super.img", "super"),
        new("recovery.img", "recovery"),
        new("userdata.img", "userdata"),
        new("splash.img", "splash"),
    ];
}
