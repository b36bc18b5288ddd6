using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// Drives a firmware update on top of <see cref="IFastbootService"/> using the command sequence
/// from <see cref="FlashPlan"/>. When the package's brand differs from the device's, it then runs
/// the brand-change steps: set the <c>hw.brand</c> variable, <c>fastboot flash splash</c> with
/// <c>images\&lt;brand&gt;-splash.img</c>, and a <c>fastboot format</c> of userdata and cache.
/// </summary>
public sealed class FirmwareFlashService : IFirmwareFlashService
{
    private readonly IFastbootService _fastboot;
    private readonly ILogger<FirmwareFlashService> _logger;

    public FirmwareFlashService(IFastbootService fastbootService, ILogger<FirmwareFlashService> logger)
    {
        _fastboot = fastbootService;
        _logger = logger;
    }

    private static readonly FlashStep UserdataStep = new("userdata.img", "userdata");

    // Brand splashes live in the platform-tools images folder as <brand>-splash.img.
    private static string SplashImage(string brand) =>
        Path.Combine(AppPaths.PlatformToolsDirectory, "images", brand + "-splash.img");

    /// <inheritdoc />
    public async Task FlashAsync(FlashRequest request, IProgress<FlashProgress> progress)
    {
        // An unsupported model or a scope without a sequence yields an empty list, which is
        // refused here before anything is extracted.
        var steps = FlashPlan.For(request.Scope, request.Model, request.TargetBrand);
        if (steps.Count == 0)
        {
            throw new NotSupportedException(
                $"No flash sequence for {request.Scope} on " +
                $"{(request.Model.Length == 0 ? "an unknown model" : request.Model)}.");
        }

        // Brand change applies when flashing a full HH83/HH85 package whose brand differs from the
        // device's.
        var brandChange = ShouldApplyBrandChange(request);
        // Extraction counts as one step, and a brand change adds two. A legacy All flash off-Brady
        // has 14 steps, so with a brand change the total is 14 + 2 + 1 = 17.
        var total = steps.Count + (brandChange ? 2 : 0) + 1; // +brand settings · +userdata · +extract
        var completed = 0;

        // Reported before extraction so the UI shows 0 of total while the package unpacks.
        progress.Report(new FlashProgress(completed, total, "Extracting firmware files. Please wait…"));
        // Wipe any leftovers of an earlier run first.
        _fastboot.CleanupFirmwareTemp();
        var directory = await _fastboot.ExtractFirmwarePackageAsync(request.PackagePath);
        completed++;

        try
        {
            // Refuse early rather than failing mid-sequence with the device half-flashed.
            var sequenceFiles = brandChange
                ? steps.Append(UserdataStep).ToList()
                : steps;
            // Names are de-duplicated case-insensitively, so a file written to both slots, such as
            // boot.img, is listed only once.
            var absentFiles = sequenceFiles
                .Select(step => step.File)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(file => !File.Exists(Path.Combine(directory, file)))
                .ToList();
            // Nothing has been written to the device yet. The finally block still removes the
            // extraction folder.
            if (absentFiles.Count > 0)
            {
                throw new FileNotFoundException(
                    "The firmware package is missing: " + string.Join(", ", absentFiles));
            }

            foreach (var step in steps)
            {
                progress.Report(new FlashProgress(completed, total, "Flashing " + step.File + "…"));
                await FlashStepAsync(directory, step);
                completed++;
            }

            if (brandChange)
            {
                progress.Report(new FlashProgress(completed, total,
                    "Applying " + request.TargetBrand + " settings…"));
                await ApplyBrandChangeAsync(request.TargetBrand);
                completed++;

                // ApplyBrandChangeAsync formats userdata and cache, so userdata.img is written
                // again afterwards and the device gets the package's data image back.
                progress.Report(new FlashProgress(completed, total, "Flashing userdata.img…"));
                await FlashStepAsync(directory, UserdataStep);
                completed++;
            }

            progress.Report(new FlashProgress(total, total, "Flashing complete."));
        }
        finally
        {
            // Wipe the extraction folder.
            _fastboot.CleanupFirmwareTemp();
        }
    }

    /// <summary>
    /// Needs the All scope, a legacy model and a non-empty target brand. The comparison is ordinal,
    /// so a brand differing only in case counts as a change.
    /// </summary>
    private static bool ShouldApplyBrandChange(FlashRequest request) =>
        request.Scope == FlashScope.All
        && FlashPlan.IsLegacyModel(request.Model)
        && !string.IsNullOrEmpty(request.TargetBrand)
        && !string.Equals(request.TargetBrand, request.CurrentBrand, StringComparison.Ordinal);

    private async Task FlashStepAsync(string directory, FlashStep step)
    {
        var path = Path.Combine(directory, step.File);
        var output = await _fastboot.FlashAsync(step.Partition, path, step.Flags);
        // The fastboot output is trimmed so trailing newlines don't end up in the log line.
        _logger.LogInformation("flash {Partition} <- {File}: {Output}", step.Partition, step.File, output.Trim());
    }

    private async Task ApplyBrandChangeAsync(string brand)
    {
        // The brand variable is set first. The splash write and the formats follow in that order.
        await _fastboot.SetVariableAsync("hw.brand", brand);
        var splash = SplashImage(brand);
        if (File.Exists(splash))
        {
            await _fastboot.FlashAsync("splash", splash);
        }
        else
        {
            // Missing asset degrades the feature, not the flash — the package's own splash stays.
            _logger.LogWarning("No splash image for brand {Brand} at {Path} — boot logo left unchanged",
                brand, splash);
        }
        // The formats run whether or not a splash image was found.
        await _fastboot.FormatAsync("userdata");
        await _fastboot.FormatAsync("cache");
    }
}
