using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Processes;

namespace UndergroundTool2.Core.Update;

/// <summary>
/// Checks and installs updates from the app's static update site, which
/// publishes a manifest naming the latest version, its notes and its Windows
/// installer.
///
/// MSI builds download and start the installer; deb builds leave the
/// installing to apt, run through pkexec.
/// </summary>
public sealed class ManifestUpdateService : IUpdateService
{
    /// <summary>
    /// Absolute: a GUI launched outside a shell may be handed a <c>PATH</c>
    /// without its directory.
    /// </summary>
    internal const string Pkexec = "/usr/bin/pkexec";

    /// <summary>
    /// Reads the installed version back after the upgrade.
    /// </summary>
    internal const string DpkgQuery = "/usr/bin/dpkg-query";

    /// <summary>
    /// pkexec's arguments: <c>--disable-internal-agent</c> keeps it from
    /// falling back to a text prompt; the script refreshes apt's lists, then
    /// upgrades only this package, waiting up to two minutes for dpkg's lock.
    /// </summary>
    internal const string PackageUpgradeArguments =
        "--disable-internal-agent " +
        "/bin/sh -c \"apt-get update; DEBIAN_FRONTEND=noninteractive " +
        "apt-get install -y -o DPkg::Lock::Timeout=120 --only-upgrade undergroundtool2\"";

    /// <summary>dpkg-query's arguments printing the installed package's version.</summary>
    internal const string InstalledVersionArguments = "-W -f=${Version} undergroundtool2";

    /// <summary>
    /// pkexec's own exit code when the password prompt is dismissed.
    /// </summary>
    internal const int PasswordDismissed = 126;

    // A site that answers nothing must fail the check rather than hang it.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly IProcessRunner _processRunner;
    private readonly InstallKind _installKind;
    private readonly Uri _site;
    private readonly string _currentVersion;
    private readonly string _stagingDirectory;
    private readonly ILogger<ManifestUpdateService> _logger;
    /// <summary>
    /// Set by CheckForUpdateAsync only when a newer release is found; DownloadAsync and the deb
    /// install refuse to proceed without it.
    /// </summary>
    private ReleaseManifest? _latest;
    /// <summary>
    /// Set only after a download whose hash matched; InstallAsync starts nothing for an MSI build
    /// until then.
    /// </summary>
    private string? _installerPath;

    public ManifestUpdateService(IProcessRunner processRunner, ILogger<ManifestUpdateService> logger)
        : this(new HttpClientHandler(), processRunner, AppInfo.InstallKind, AppInfo.UpdateFeedUrl, AppInfo.Version, AppPaths.UpdateStagingDirectory, logger)
    {
    }

    /// <summary>
    /// Takes the handler and settings as arguments so a test can supply its own responses and
    /// paths.
    /// </summary>
    internal ManifestUpdateService(
        HttpMessageHandler handler,
        IProcessRunner processRunner,
        InstallKind installKind,
        string siteUrl,
        string currentVersion,
        string stagingDirectory,
        ILogger<ManifestUpdateService> logger)
    {
        // The client owns the handler and disposes it with itself; the timeout covers each
        // request, including a download's headers.
        _http = new HttpClient(handler) { Timeout = RequestTimeout };
        _processRunner = processRunner;
        _installKind = installKind;
        // Resolving the manifest and installer against this base keeps a trailing slash
        // significant: without one, the last path segment is replaced rather than kept.
        _site = new Uri(siteUrl);
        _currentVersion = currentVersion;
        _stagingDirectory = stagingDirectory;
        _logger = logger;
    }

    /// <summary>
    /// Only a build that came in a package can update itself.
    /// </summary>
    public bool IsSupported => _installKind != InstallKind.None;

    public async Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // A build that came in no package never contacts the update site.
        if (!IsSupported)
        {
            return null;
        }

        var manifest = ReleaseManifest.Parse(
            await _http.GetStringAsync(new Uri(_site, ReleaseManifest.FileName), cancellationToken).ConfigureAwait(false));

        // Equal is nothing to install.
        if (!manifest.IsNewerThan(_currentVersion))
        {
            _logger.LogInformation("No update available");
            return null;
        }

        // Checked here so an MSI build reports the problem at check time rather than offering an
        // update it cannot download.
        if (_installKind == InstallKind.Msi && manifest.Windows is null)
        {
            // An MSI build has nothing to download without a Windows installer.
            throw new InvalidDataException("The update site names no Windows installer for " + manifest.Version + ".");
        }

        _latest = manifest;
        _logger.LogInformation("Update available: {Version}", manifest.Version);
        return new AvailableUpdate(manifest.Version, manifest.Notes);
    }

    public async Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Guards against downloading an update from a different check than the last one.
        if (_latest is null || _latest.Version != update.Version)
        {
            throw new InvalidOperationException("No update has been found to download.");
        }

        // apt downloads a deb's update itself.
        if (_installKind == InstallKind.Deb)
        {
            return;
        }

        var installer = _latest.Windows;
        if (installer is null)
        {
            throw new InvalidOperationException("The update site names no Windows installer for " + update.Version + ".");
        }

        // Refused anywhere but the site's root: the name is about to become a
        // path this process writes and then opens, and the manifest is remote.
        if (installer.File.Length == 0 || Path.GetFileName(installer.File) != installer.File)
        {
            throw new InvalidDataException("The update site names an invalid installer, '" + installer.File + "'.");
        }

        // The staging directory is emptied first so only this download is left in it.
        if (Directory.Exists(_stagingDirectory))
        {
            Directory.Delete(_stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(_stagingDirectory);
        var path = Path.Combine(_stagingDirectory, installer.File);
        try
        {
            // The manifest names the installer's SHA-256; a file that does not
            // match it is not kept.
            var sha256 = await DownloadToFileAsync(new Uri(_site, installer.File), path, progress, cancellationToken).ConfigureAwait(false);
            // Compared case-insensitively because ToHexString returns upper-case hex and the
            // manifest may use either case.
            if (!string.Equals(sha256, installer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded " + installer.File + " does not match the update site's checksum.");
            }
        }
        catch
        {
            // Runs on cancellation, a failed request or a mismatch alike; File.Delete does nothing
            // if the file was never created.
            File.Delete(path); // a half-written or mismatched file is not kept
            throw;
        }

        _installerPath = path;
        _logger.LogInformation("Update {Version} downloaded to {Path}", update.Version, path);
    }

    public async Task<InstallOutcome> InstallAsync()
    {
        if (_installKind == InstallKind.Deb)
        {
            return await UpgradePackageAsync().ConfigureAwait(false);
        }

        if (_installerPath is null)
        {
            throw new InvalidOperationException("No installer has been downloaded.");
        }

        _logger.LogInformation("Starting the installer {Path}", _installerPath);

        // Shell execution lets Windows open an .msi through its associated installer, which a
        // direct process start would not.
        Process.Start(new ProcessStartInfo
        {
            FileName = _installerPath,
            UseShellExecute = true,
        })?.Dispose();

        // The installer takes over from here.
        return InstallOutcome.InstallerStarted;
    }

    private async Task<InstallOutcome> UpgradePackageAsync()
    {
        // CheckForUpdateAsync left this by finding a newer manifest.
        if (_latest is null)
        {
            throw new InvalidOperationException("No update has been found to install.");
        }

        _logger.LogInformation("Upgrading the package to {Version} through pkexec", _latest.Version);

        // pkexec exits 126 on a dismissed prompt, so an exit code of 126 from apt itself would be
        // read as a dismissal too.
        var upgrade = await _processRunner.RunAsync(Pkexec, PackageUpgradeArguments).ConfigureAwait(false);

        // Dismissing the password prompt: apt never ran, so nothing is half done.
        if (upgrade.ExitCode == PasswordDismissed)
        {
            _logger.LogInformation("The password prompt was dismissed; nothing was installed");
            return InstallOutcome.Cancelled;
        }

        // The exception carries apt's stderr so the failure is readable without the logs.
        if (upgrade.ExitCode != 0)
        {
            throw new InvalidOperationException($"apt could not upgrade to {_latest.Version} (exit {upgrade.ExitCode}): {upgrade.StandardError.Trim()}");
        }

        // The installed version, read back, is the check that the upgrade
        // took, not apt's exit code alone.
        var installed = await _processRunner.RunAsync(DpkgQuery, InstalledVersionArguments).ConfigureAwait(false);
        var installedVersion = installed.StandardOutput.Trim();
        // A zero exit is not trusted alone: apt may exit 0 having upgraded nothing, for instance
        // when its lists hold no newer version.
        if (!AgentVersion.IsBehind(_currentVersion, installedVersion))
        {
            throw new InvalidOperationException($"apt left version '{installedVersion}' installed, not newer than {_currentVersion}: {upgrade.StandardOutput.Trim()}");
        }

        _logger.LogInformation("Package upgraded to {Version}", installedVersion);
        return InstallOutcome.Installed;
    }

    /// <summary>
    /// Streams the response to a file, hashing it on the way, and returns its
    /// SHA-256 as hex.
    /// </summary>
    private async Task<string> DownloadToFileAsync(Uri url, string path, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Null when the server sends no length; progress is then never reported, and a zero length
        // reports none either.
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // 81920 bytes matches the default buffer size Stream.CopyTo uses.
        var buffer = new byte[81920];
        long received = 0;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = File.Create(path);

        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Hashing the bytes as they are written avoids reading the file back; the hash covers
            // exactly what landed on disk.
            hash.AppendData(buffer, 0, read);
            received += read;
            if (total is > 0)
            {
                // Percent of bytes received: 40,000 of 80,000 reports 50.
                progress?.Report((int)(received * 100 / total.Value));
            }
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
