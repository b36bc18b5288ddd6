/*
 * Wraps the fastboot executable in async methods that build an argument string, run it through the
 * injected process runner, and read the combined output text. Commands take one of two paths:
 * ExecuteAsync and RunAsync return the output without judging it, while ExecuteCheckedAsync throws
 * on a failed process or a "FAILED" in the output. Flash, format and flashing lock/unlock use the
 * checked path. Device listing and getvar parsing read that text line by line. Firmware packages
 * are extracted into one static temp directory shared by every instance, and CleanupFirmwareTemp
 * deletes it.
 */
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Processes;

namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// Runs fastboot commands through an injected process runner.
/// This class has no dependency on any UI framework.
/// </summary>
public sealed class FastbootService : IFastbootService
{
    private readonly IProcessRunner _processRunner;
    private readonly ILogger<FastbootService> _logger;

    public FastbootService(IProcessRunner processRunner, ILogger<FastbootService> logger)
    {
        _processRunner = processRunner;
        _logger = logger;
    }

    /// <summary>
    /// Runs a process, throws if it fails or if its output says FAILED.
    /// </summary>
    private async Task<string> ExecuteCheckedAsync(
        string arguments, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        var proc = await _processRunner.RunAsync(
            AppPaths.FastbootExe, arguments, timeout: timeout, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var output = proc.CombinedOutput;

        // A successful exit is not enough: the case-sensitive text "FAILED" anywhere in the output
        // also counts as failure, and the trimmed output goes into the exception message.
        if (!proc.Success || output.Contains("FAILED", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"fastboot {arguments} failed: {output.Trim()}");
        }

        return output;
    }

    /// <summary>
    /// Runs 'fastboot devices' and returns serial numbers.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetDeviceSerialsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the unchecked path with a 10 second timeout and the quiet flag, so the output
            // is only parsed, never judged.
            var output = await RunAsync("devices", TimeSpan.FromSeconds(10), quiet: true, cancellationToken)
                .ConfigureAwait(false);
            var serials = new List<string>();
            foreach (var line in output.Split('\n'))
            {
                // "00041150\tfastboot" -> "00041150", split on tabs and spaces.
                var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
                // Only lines whose second field is exactly "fastboot" count. For example,
                // "00041150\tfastboot\r" splits into "00041150" and "fastboot\r", and Trim removes
                // the leftover carriage return so it still matches.
                if (parts.Length >= 2 && parts[1].Trim() == "fastboot")
                {
                    serials.Add(parts[0].Trim());
                }
            }
            return serials;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged at debug level and reported as an
            // empty list. Cancellation still propagates to the caller.
            _logger.LogDebug(ex, "fastboot devices failed");
            return Array.Empty<string>();
        }
    }

    public async Task<bool> IsDeviceConnectedAsync(CancellationToken cancellationToken = default)
    {
        var serials = await GetDeviceSerialsAsync(cancellationToken).ConfigureAwait(false);
        // True when at least one device is listed in fastboot mode. It inherits the
        // empty-list-on-error behaviour, so an error reads as not connected.
        return serials.Count > 0;
    }

    /// <summary>
    /// Unchecked: the output comes back even when the command failed, so callers must inspect it
    /// themselves.
    /// </summary>
    public Task<string> ExecuteAsync(string arguments, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunAsync(arguments, timeout, quiet: false, cancellationToken);

    private async Task<string> RunAsync(string arguments, TimeSpan? timeout, bool quiet,
        CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunAsync(
            AppPaths.FastbootExe, arguments, timeout: timeout, quiet: quiet,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.CombinedOutput;
    }

    /// <summary>
    /// 'fastboot getvar name' -> value.
    /// The combined output is searched for a line 'name: value'.
    /// </summary>
    public async Task<string?> GetVariableAsync(string name, CancellationToken cancellationToken = default)
    {
        var output = await ExecuteAsync($"getvar {name}", TimeSpan.FromSeconds(15), cancellationToken)
            .ConfigureAwait(false);
        // Pattern is always: name + ": " + value on a line
        foreach (var line in output.Split('\n'))
        {
            // Matches on prefix, then skips the name plus the two characters after it, taken to be
            // ": ". For "version: 0.5" with name "version" (length 7), Substring(9) gives "0.5".
            // An empty value or no matching line yields null.
            if (line.StartsWith(name, StringComparison.Ordinal) && line.Length >= name.Length + 2)
            {
                var val = line.Substring(name.Length + 2).Trim();
                return val.Length > 0 ? val : null;
            }
        }
        return null;
    }

    /// <summary>
    /// 'fastboot getvar all' -> dictionary.
    /// Parses lines of the form "(bootloader) name:value".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetAllVariablesAsync(
        CancellationToken cancellationToken = default)
    {
        var output = await ExecuteAsync("getvar all", TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false);
        var result = new Dictionary<string, string>();
        foreach (var line in output.Split('\n'))
        {
            // Everything after the first space is "name: value"
            if (line.StartsWith("(bootloader)", StringComparison.Ordinal))
            {
                // Takes the text after the first space. "(bootloader) serialno:ABC" gives
                // "serialno:ABC", where colon is 8, so the key is "serialno" and the value is
                // "ABC". Lines with no colon or a leading colon are skipped, and a repeated name
                // keeps its last value.
                var rest = line[(line.IndexOf(' ') + 1)..];
                var colon = rest.IndexOf(':');
                if (colon > 0)
                {
                    result[rest[..colon]] = rest[(colon + 1)..].Trim();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Sets an OEM variable and throws unless the output says 'OKAY',
    /// so a failed attempt is never silently swallowed.
    /// </summary>
    public async Task SetVariableAsync(string name, string value, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting fastboot variable {Name}", name);
        var output = await ExecuteAsync($"oem setvar:{name}:{value}", TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false);
        // The unchecked path returns output even on failure, so success is decided here by the
        // presence of "OKAY".
        if (!output.Contains("OKAY", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Error setting fastboot variable {name} = {value}");
        }
    }

    /// <summary>
    /// Command: fastboot flash partition [extraFlags] &quot;imagePath&quot;
    /// </summary>
    public Task<string> FlashAsync(string partition, string imagePath, string? extraFlags = null,
        CancellationToken cancellationToken = default)
    {
        // Extra flags get a trailing space, and the image path is quoted so a path with spaces
        // stays one argument. Partition "boot", flags "-x" and image C:\a b\i.img give: flash boot
        // -x "C:\a b\i.img". No timeout is passed.
        var extra = string.IsNullOrEmpty(extraFlags) ? "" : extraFlags + " ";
        _logger.LogInformation("Flashing {Partition} from {Image}", partition, imagePath);
        return ExecuteCheckedAsync($"flash {partition} {extra}\"{imagePath}\"", null, cancellationToken);
    }

    /// <summary>
    /// Command: fastboot format partition
    /// </summary>
    public Task<string> FormatAsync(string partition, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Formatting {Partition}", partition);
        return ExecuteCheckedAsync($"format {partition}", null, cancellationToken);
    }

    /// <summary>
    /// Unchecked, and the output is discarded, so a failed reboot does not throw.
    /// </summary>
    public Task RebootAsync(CancellationToken cancellationToken = default)
        => ExecuteAsync("reboot", TimeSpan.FromSeconds(30), cancellationToken);

    /// <summary>
    /// Checked, with a one minute timeout, as is unlock below.
    /// </summary>
    public Task FlashingLockAsync(CancellationToken cancellationToken = default)
        => ExecuteCheckedAsync("flashing lock", TimeSpan.FromMinutes(1), cancellationToken);

    public Task FlashingUnlockAsync(CancellationToken cancellationToken = default)
        => ExecuteCheckedAsync("flashing unlock", TimeSpan.FromMinutes(1), cancellationToken);

    /// <summary>
    /// Where firmware packages are extracted, under the user's temp directory.
    /// </summary>
    private static readonly string FirmwareTempDirectory = Path.Combine(
        Path.GetTempPath(), AppPaths.AppName, "FwFilesTemp");

    /// <summary>
    /// Extracts a firmware package to a temp directory.
    /// Supports .gz (tar.gz, through SharpZipLib) and .zip formats.
    /// </summary>
    public async Task<string> ExtractFirmwarePackageAsync(string packagePath,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Extracting firmware package {Package}", packagePath);
        Directory.CreateDirectory(FirmwareTempDirectory);
        // Only the last extension is compared, case-insensitively, so "fw.tar.gz" and "FW.ZIP" are
        // both recognised.
        var ext = Path.GetExtension(packagePath).ToLowerInvariant();
        // Runs on the thread pool. The token only prevents the start and is not observed during
        // extraction. The NotSupportedException for other extensions surfaces at this await.
        await Task.Run(() =>
        {
            switch (ext)
            {
                case ".gz":
                    // tar.gz
                    using (var gzip = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(File.OpenRead(packagePath)))
                    using (var tar = ICSharpCode.SharpZipLib.Tar.TarArchive.CreateInputTarArchive(gzip, System.Text.Encoding.UTF8))
                    {
                        tar.ExtractContents(FirmwareTempDirectory);
                    }
                    break;
                case ".zip":
                    System.IO.Compression.ZipFile.ExtractToDirectory(packagePath, FirmwareTempDirectory, overwriteFiles: true);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported firmware package format: {packagePath}");
            }
        }, cancellationToken).ConfigureAwait(false);
        return FirmwareTempDirectory;
    }

    /// <summary>
    /// Removes the firmware temp directory.
    /// </summary>
    public void CleanupFirmwareTemp()
    {
        // Deletion errors are logged as a warning and swallowed, so cleanup never throws.
        try
        {
            if (Directory.Exists(FirmwareTempDirectory))
            {
                Directory.Delete(FirmwareTempDirectory, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean firmware temp directory");
        }
    }
}
