using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Adb;

/// <summary>An installable app, taken from a device and passed through intact.</summary>
/// <param name="FilePath">
/// One <c>.apk</c> file, or an <c>.apks</c> archive with every part inside.
/// </param>
/// <param name="PartCount">How many parts the app arrived as, for an app on device.</param>
public sealed record AppDownload(string FilePath, int PartCount);

/// <summary>Progress pulling an app's parts to the computer.</summary>
/// <param name="Part">Which part is in hand, starting at 1.</param>
/// <param name="Count">How many parts the app has.</param>
/// <param name="FileName">The part being pulled.</param>
/// <param name="SizeBytes">Its size on the device.</param>
public sealed record AppDownloadProgress(
    int Part,
    int Count,
    string FileName,
    long SizeBytes);

/// <summary>
/// Takes an app off a device as its exact bytes, so the save can be installed again.
/// <para>
/// Each part is verified against the hash or size the device reports for it; an app made of
/// several parts is saved as an <c>.apks</c> archive that holds them together.
/// </para>
/// </summary>
public sealed class AppDownloader
{
    private readonly IAdbService _adbService;
    private readonly ILogger<AppDownloader> _logger;

    /// <summary>Initializes a new instance of the <see cref="AppDownloader"/> class.</summary>
    public AppDownloader(IAdbService adbService, ILogger<AppDownloader> logger)
    {
        _adbService = adbService;
        _logger = logger;
    }

    /// <summary>
    /// Pulls every part of an app to <paramref name="destinationFolder"/>.
    /// <para>
    /// The archive is staged in a temp folder and moved into place only once it is complete, so a
    /// cancelled transfer can never leave a half-written file under the name of the save.
    /// </para>
    /// </summary>
    /// <param name="serial">Identifies the device.</param>
    /// <param name="userId">Which Android user, from <see cref="PackageList.UserId"/>.</param>
    /// <param name="packageName">The app, e.g. <c>org.example.app</c>.</param>
    /// <param name="destinationFolder">Folder for the finished save. Must exist.</param>
    /// <param name="progress">Receives the download state as it advances.</param>
    /// <param name="cancellationToken">Cancels the transfer.</param>
    public async Task<AppDownload> DownloadAsync(
        string serial,
        int userId,
        string packageName,
        string destinationFolder,
        IProgress<AppDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var parts = await _adbService
            .GetAppPartsAsync(serial, userId, packageName, cancellationToken)
            .ConfigureAwait(false);

        var details = await _adbService
            .GetAppDetailsAsync(serial, packageName, cancellationToken)
            .ConfigureAwait(false);

        // A fresh GUID folder per call keeps concurrent downloads from sharing or deleting each
        // other's files.
        var staging = Path.Combine(Path.GetTempPath(), $"UT2-app-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);

        try
        {
            var files = await PullVerifiedAsync(
                    serial,
                    parts,
                    staging,
                    progress,
                    cancellationToken)
                .ConfigureAwait(false);

            // Uses parts.Count so the extension agrees with the number of files pulled: one part
            // gives .apk, anything else .apks.
            var name = FileName(packageName, details.VersionName, details.VersionCode, parts.Count);
            // A single part is moved as it is, keeping its .apk bytes untouched; only several
            // parts get an archive, which is written inside staging so cleanup covers it.
            var archive = files.Count == 1
                ? files[0]
                : Pack(files, Path.Combine(staging, name));

            var destination = Path.Combine(destinationFolder, name);
            // Moving out of staging only after every part verified keeps a partial file from ever
            // taking the final name; overwrite replaces an earlier save of the same version.
            File.Move(archive, destination, overwrite: true);

            return new AppDownload(destination, parts.Count);
        }
        finally
        {
            // Runs even when a pull, verification or move throws, so no staged part outlives the
            // call; a successful save has already been moved out by then.
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>Names the save from what the device reports, never from typed text.</summary>
    internal static string FileName(
        string packageName,
        string? versionName,
        string? versionCode,
        int partCount)
    {
        // Null or empty version fields are dropped rather than leaving doubled underscores, e.g.
        // "org.example.app", null, "42" gives "org.example.app_42".
        var identity = string.Join(
            '_',
            new[] { packageName, versionName, versionCode }
                .Where(part => !string.IsNullOrEmpty(part)));

        var safe = new StringBuilder(identity.Length);
        foreach (var ch in identity)
        {
            // Anything outside ASCII letters, digits, '-', '.' and '_' becomes '_', so a reported
            // value cannot add path separators or characters invalid in a file name; "1.0 beta/2"
            // becomes "1.0_beta_2".
            safe.Append(
                char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'
                    ? ch
                    : '_');
        }

        return $"{safe}{(partCount == 1 ? ".apk" : ".apks")}";
    }

    /// <summary>
    /// Stores the parts uncompressed: <c>.apk</c> is already a compressed archive, so a second
    /// pass would cost time and save nothing.
    /// </summary>
    private static string Pack(IReadOnlyList<string> files, string archive)
    {
        // Entries are named by file name alone, giving a flat archive with every part at its root.
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            zip.CreateEntryFromFile(
                file,
                Path.GetFileName(file),
                CompressionLevel.NoCompression);
        }

        return archive;
    }

    /// <summary>
    /// Pulls every part into <paramref name="folder"/> and checks each against what the device
    /// reported for it. A part that does not verify stops the download with an error.
    /// </summary>
    public async Task<IReadOnlyList<string>> PullVerifiedAsync(
        string serial,
        IReadOnlyList<AppPart> parts,
        string folder,
        IProgress<AppDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var files = new List<string>();

        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Reported before the pull begins, so Part counts the part now being fetched, starting
            // at 1.
            progress.Report(new AppDownloadProgress(
                i + 1,
                parts.Count,
                part.FileName,
                part.SizeBytes));

            // Each part keeps its device file name, which is also its entry name in the archive,
            // so two parts with the same name would collide here.
            var local = Path.Combine(folder, part.FileName);

            // A plain pull: the bytes must stay exactly as on the device so they can be verified.
            await _adbService
                .PullAsync(serial, part.DevicePath, local, onOutputLine: null, cancellationToken)
                .ConfigureAwait(false);
            // Checked again after the pull so a cancellation is not followed by hashing a file
            // that may be incomplete.
            cancellationToken.ThrowIfCancellationRequested();

            await VerifyAsync(part, local, cancellationToken).ConfigureAwait(false);
            files.Add(local);
        }

        _logger.LogInformation(
            "Pulled {Count} verified part(s) from {Serial}",
            parts.Count,
            serial);

        return files;
    }

    /// <summary>
    /// Checks a pulled part against the device's own record of it.
    /// <para>
    /// When the device reports a SHA-256 digest, that is checked; otherwise the byte count is
    /// checked instead, which still catches a cut-short pull.
    /// </para>
    /// </summary>
    private static async Task VerifyAsync(
        AppPart part,
        string local,
        CancellationToken cancellationToken)
    {
        if (part.Sha256 is null)
        {
            // Size only: this catches truncation but not same-length corruption.
            var actual = new FileInfo(local).Length;
            if (actual != part.SizeBytes)
            {
                throw new InvalidOperationException(
                    $"{part.FileName} arrived incomplete: its size differs from the device's.");
            }

            return;
        }

        await using var stream = File.OpenRead(local);
        var digest = await SHA256
            .HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);

        // The device's digest is compared as lowercase hex with ordinal comparison, so a digest
        // reported in uppercase would not match.
        if (!Convert.ToHexStringLower(digest).Equals(part.Sha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{part.FileName} arrived damaged: its hash differs from the device's.");
        }
    }
}
