using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.DeviceCommands;
using AdvancedSharpAdbClient.Models;
using AdvancedSharpAdbClient.Receivers;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Processes;

namespace UndergroundTool2.Core.Adb;

public sealed partial class AdbService : IAdbService
{
    private static readonly string[] SharedStorageAliases =
        ["/storage/emulated/0", "/storage/self/primary", "/mnt/sdcard"];
    private readonly IAdbClient adbClient;
    private readonly IAdbServer adbServer;
    private readonly IProcessRunner processRunner;
    private readonly ILogger<AdbService> logger;

    public AdbService(IAdbClient adbClient, IAdbServer adbServer, IProcessRunner processRunner,
        ILogger<AdbService> logger)
    {
        this.adbClient = adbClient;
        this.adbServer = adbServer;
        this.processRunner = processRunner;
        this.logger = logger;
    }

    public async Task<bool> StartServerAsync(CancellationToken cancellationToken = default)
    {
        var result = await adbServer.StartServerAsync(AppPaths.AdbExe, restartServerIfNewer: true, cancellationToken)
            .ConfigureAwait(false);
        logger.LogInformation("ADB server start: {Result}", result);
        // Only a server still starting reports false; one already running, started fresh or
        // restarted over an older version counts as ready.
        return result != StartServerResult.Starting;
    }

    public Task KillServerAsync(CancellationToken cancellationToken = default)
        => adbClient.KillAdbAsync(cancellationToken);

    /// <summary>
    /// Runs the command through the device's shell service and returns everything it printed.
    /// </summary>
    public async Task<string> ExecuteShellAsync(string serial, string command,
        CancellationToken cancellationToken = default)
    {
        // ParsesErrors is off so error text from the device comes back as ordinary output, where
        // the callers' own checks read it as a refusal.
        var receiver = new ConsoleOutputReceiver { ParsesErrors = false };
        await adbClient.ExecuteRemoteCommandAsync(command, Device(serial), receiver, Encoding.UTF8,
            cancellationToken).ConfigureAwait(false);
        return receiver.ToString();
    }

    /// <summary>
    /// Delivers each output line the moment it is read, so the shell pump runs with it rather than
    /// buffering the whole stream in a <see cref="ConsoleOutputReceiver"/> and draining it at the
    /// end. A monitor never ends, so the buffering form could not carry one at all.
    /// </summary>
    public Task StreamShellAsync(string serial, string command, Action<string> onOutputLine,
        CancellationToken cancellationToken = default)
        => adbClient.ExecuteRemoteCommandAsync(command, Device(serial),
            new StreamingOutputReceiver(onOutputLine), Encoding.UTF8, cancellationToken);

    /// <summary>
    /// Hands each line on as it arrives and always asks the pump to keep reading, so the stream
    /// only ends when the command or its token does.
    /// </summary>
    private sealed class StreamingOutputReceiver(Action<string> onLine) : IShellOutputReceiver
    {
        /// <summary>
        /// One completed task shared by every line, so a long stream allocates nothing per line.
        /// </summary>
        private static readonly Task<bool> Continue = Task.FromResult(true);

        public bool ParsesErrors { get; set; }

        public bool AddOutput(string line)
        {
            onLine(line);
            return true;
        }

        public Task<bool> AddOutputAsync(string line, CancellationToken cancellationToken)
        {
            onLine(line);
            return Continue;
        }

        public void Flush()
        {
        }

        public Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetPropertiesAsync(string serial,
        CancellationToken cancellationToken = default)
        => await adbClient.GetPropertiesAsync(Device(serial), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The verification tier of the monitor: several values come back from one shell session over
    /// one adb connection, so a slow poll costs one round-trip and each tile's own interval does
    /// not multiply into a shell command of its own.
    /// </summary>
    public async Task<DeviceVitals> GetVitalsAsync(string serial, CancellationToken cancellationToken = default)
        => ParseVitals(await ExecuteShellAsync(serial, VitalsCommand, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Each command is preceded by an echoed "@@" marker, so SplitSections can tell one command's
    /// lines from the next even when a command prints nothing.
    /// </summary>
    private const string VitalsCommand =
        "echo '@@BAT'; dumpsys battery; echo '@@DF'; df /data; echo '@@MEM'; grep -E 'MemTotal|MemAvailable' /proc/meminfo; " +
        "echo '@@UP'; cat /proc/uptime; echo '@@KERN'; uname -r; echo '@@VB'; getprop ro.boot.verifiedbootstate";

    private const string SectionMarker = "@@";

    /// <summary>
    /// A command's output cut into the sections its echoed markers opened. A section this device never
    /// produced reads as an empty list, so its values come back empty rather than misread from
    /// another command's lines.
    /// </summary>
    internal static DeviceVitals ParseVitals(string output)
    {
        var sections = SplitSections(output);
        var (memoryTotal, memoryAvailable) = ParseMemInfo(Section(sections, "MEM"));
        var (storageTotal, storageFree) = ParseDf(Section(sections, "DF"));
        var battery = Section(sections, "BAT");
        var temperature = ParseInt(FieldValue(battery, "temperature"));
        var status = ParseInt(FieldValue(battery, "status"));
        return new DeviceVitals
        {
            BatteryLevelPercent = ParseInt(FieldValue(battery, "level")),
            BatteryTemperatureCelsius = temperature is int tenths ? tenths / 10.0 : null,
            BatteryStatus = status is int value && Enum.IsDefined(typeof(BatteryStatus), value)
                ? (BatteryStatus)value : BatteryStatus.Unknown,
            StorageTotalBytes = storageTotal,
            StorageFreeBytes = storageFree,
            MemoryTotalBytes = memoryTotal,
            MemoryAvailableBytes = memoryAvailable,
            Uptime = ParseUptime(Section(sections, "UP")),
            KernelVersion = FirstNonEmpty(Section(sections, "KERN")),
            VerifiedBootState = FirstNonEmpty(Section(sections, "VB")),
        };
    }

    private static Dictionary<string, List<string>> SplitSections(string output)
    {
        Dictionary<string, List<string>> sections = new(StringComparer.Ordinal);
        // Lines before the first marker have no section and are dropped.
        string current = "";
        foreach (string rawLine in output.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            // Any line starting with "@@" opens a section, so a command whose own output starts
            // with "@@" would open a stray one.
            if (line.TrimStart().StartsWith(SectionMarker, StringComparison.Ordinal))
            {
                current = line.Trim()[SectionMarker.Length..];
                // A repeated marker starts its section afresh, discarding the lines gathered under
                // the earlier one.
                sections[current] = [];
            }
            else if (current.Length > 0 && sections.TryGetValue(current, out var lines))
            {
                lines.Add(line);
            }
        }
        return sections;
    }

    private static List<string> Section(Dictionary<string, List<string>> sections, string name)
        => sections.TryGetValue(name, out var lines) ? lines : [];

    private static string? FieldValue(List<string> lines, string name)
    {
        foreach (string line in lines)
        {
            int separator = line.IndexOf(':');
            // Only the first colon separates the name, so a value that holds colons stays whole; a
            // line starting with a colon is skipped.
            if (separator > 0 && line[..separator].Trim().Equals(name, StringComparison.Ordinal))
            {
                return line[(separator + 1)..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Both values are taken from meminfo's first number in kB and returned in bytes: "MemTotal:
    /// 3906872 kB" gives 4000636928.
    /// </summary>
    private static (long? Total, long? Available) ParseMemInfo(List<string> lines)
    {
        long? total = null;
        long? available = null;
        foreach (string line in lines)
        {
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string[] fields = line[(separator + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0 || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long kiloBytes))
            {
                continue;
            }

            string name = line[..separator].Trim();
            if (name.Equals("MemTotal", StringComparison.Ordinal))
            {
                // A later duplicate line overwrites an earlier one.
                total = kiloBytes * 1024;
            }
            else if (name.Equals("MemAvailable", StringComparison.Ordinal))
            {
                available = kiloBytes * 1024;
            }
        }

        return (total, available);
    }

    /// <summary>
    /// The header line fails to parse and is passed over; the first data row is taken, with the
    /// size in field 1 and the free space in field 3, both in 1K blocks.
    /// </summary>
    private static (long? Total, long? Free) ParseDf(List<string> lines)
    {
        foreach (string line in lines)
        {
            string[] fields = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 4 && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size)
                && long.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long free))
            {
                // 1K blocks to bytes: 52428800 blocks gives 53687091200 bytes.
                return (size * 1024, free * 1024);
            }
        }

        return (null, null);
    }

    private static TimeSpan? ParseUptime(List<string> lines)
    {
        // /proc/uptime reads "seconds-up seconds-idle"; only the first figure is used, so
        // "12345.67 40000.12" gives about 3 h 25 min.
        string? first = FirstNonEmpty(lines)?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            ? TimeSpan.FromSeconds(seconds) : null;
    }

    private static int? ParseInt(string? text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value : null;

    /// <summary>The single-line sections: the marker is echoed on its own line, the answer on the next.</summary>
    private static string? FirstNonEmpty(List<string> lines)
    {
        foreach (string line in lines)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                return line.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Derives the exact reboot command from the target rather than taking one from the caller, so
    /// the command a user confirms is the one adb runs.
    /// </summary>
    public async Task<Task> RebootAsync(string serial, RebootTarget target, CancellationToken cancellationToken = default)
    {
        // Each target maps to a fixed command, and anything else throws before the device is
        // touched.
        string command = target switch
        {
            RebootTarget.System => "reboot",
            RebootTarget.Recovery => "reboot recovery",
            RebootTarget.Bootloader => "reboot bootloader",
            RebootTarget.Sideload => "reboot sideload",
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, null),
        };

        logger.LogInformation("Rebooting {Serial}: {Command}", serial, command);
        // The raw shell stream is opened directly rather than through ExecuteShellAsync, so the
        // caller gets control back once the command is sent and can await the drain separately.
        var shell = await AdbServiceStream.OpenAsync(adbClient.EndPoint, serial, $"shell:{command}",
            cancellationToken).ConfigureAwait(false);
        // Returned unawaited as the inner task: the outer task completes once the command is sent,
        // and the inner one completes when the device has dropped the connection or answered with
        // a refusal.
        return ReadRebootRefusalAsync(shell, serial);
    }

    /// <summary>
    /// Waits for what the shell has to say before the reboot counts as done, for the same reason
    /// <see cref="SetAppOpAsync"/> does: the command can exit zero and answer with a refusal instead,
    /// and a reboot is the one command that cannot be confirmed afterwards, because the device it
    /// addressed is gone.
    ///
    /// The drain runs on <see cref="CancellationToken.None"/> because it must not be cut short by the
    /// token the command was sent with.
    /// </summary>
    private static async Task ReadRebootRefusalAsync(AdbServiceStream shell, string serial)
    {
        StringBuilder output = new();
        using (shell)
        using (StreamReader reader = new(shell.Stream, Encoding.UTF8))
        {
            var buffer = new char[256];
            try
            {
                int read;
                while ((read = await reader.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false)) > 0)
                {
                    output.Append(buffer, 0, read);
                }
            }
            catch (IOException)
            {
                // The device went down with the command still reading, which is what a reboot is.
            }
        }

        // Runs only after the stream has closed, so output the device printed before going down is
        // still checked.
        ThrowOnCommandOutput(output.ToString(), "reboot", serial);
    }

    private const string ListPackagesCommand =
        // The current user comes from `am get-current-user`, falling back to the shell's own uid when that
        // does not answer with a number; the full, system and disabled listings are then taken for that user.
        """u=$(am get-current-user 2>/dev/null); case "$u" in ''|*[!0-9]*) u=$(($(id -u) / 100000));; esac; echo '@@USER'; echo "$u"; """ +
        "echo '@@ALL'; pm list packages -f --user \"$u\"; echo '@@SYSTEM'; pm list packages -s --user \"$u\"; echo '@@DISABLED'; pm list packages -d --user \"$u\"";

    /// <summary>
    /// Lists the current user's packages, each marked as system or disabled by the two filtered
    /// listings taken beside the full one.
    /// </summary>
    public async Task<PackageList> ListPackagesAsync(string serial, CancellationToken cancellationToken = default)
    {
        string output = await ExecuteShellAsync(serial, ListPackagesCommand, cancellationToken).ConfigureAwait(false);
        var sections = SplitSections(output);
        var user = ParseInt(FirstNonEmpty(Section(sections, "USER")));
        // Without a user number the per-user commands below ran with an empty --user, so the whole
        // listing is untrustworthy and the call throws.
        if (user is not int userId)
        {
            throw new InvalidOperationException($"Could not read the current user on {serial}: {output.Trim()}");
        }

        // Sets give constant-time lookups while the full listing is marked.
        var system = PackageNames(Section(sections, "SYSTEM")).Select(entry => entry.PackageName).ToHashSet();
        var disabled = PackageNames(Section(sections, "DISABLED")).Select(entry => entry.PackageName).ToHashSet();
        List<InstalledPackage> packages = [];
        packages.AddRange(PackageNames(Section(sections, "ALL")).Select(entry => new InstalledPackage(
            entry.PackageName, entry.ApkPath, system.Contains(entry.PackageName), disabled.Contains(entry.PackageName))));
        return new PackageList(userId, packages);
    }

    private static IEnumerable<(string PackageName, string? ApkPath)> PackageNames(List<string> lines)
    {
        foreach (string rawLine in lines)
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("package:", StringComparison.Ordinal))
            {
                continue;
            }

            line = line["package:".Length..];
            // The last '=' splits path from name, because an APK path can hold '=' itself while a
            // package name cannot. A line with no '=' yields the whole text as the name and an
            // empty path.
            var separator = line.LastIndexOf('=');
            yield return separator < 0 ? (line, "") : (line[(separator + 1)..], line[..separator]);
        }
    }

    /// <summary>
    /// Reads the package's dumpsys entry and a disk-usage sample of its installed files.
    /// </summary>
    public async Task<AppDetails> GetAppDetailsAsync(string serial, string packageName, CancellationToken cancellationToken = default)
    {
        // The package name goes into the shell quoted, so a name containing spaces or shell
        // metacharacters stays one argument.
        string escaped = EscapeShellArgument(packageName);
        // `du` measures the installed .apk files.
        string command = $"dumpsys package {escaped}; echo '{SizeMarker}'; " +
            $"for f in $(pm path {escaped} | sed 's/package://'); do du -k \"$f\"; done";
        string raw = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        var markerIndex = raw.IndexOf(SizeMarker, StringComparison.Ordinal);
        // With no marker the whole output is treated as dumpsys text and the size sample as empty.
        string details = markerIndex < 0 ? raw : raw[..markerIndex];
        string size = markerIndex < 0 ? "" : raw[markerIndex..];
        return DumpsysPackageParser.Parse(details, packageName, DumpsysPackageParser.ParseSizeBytes(size));
    }

    /// <summary>
    /// Separates the dumpsys output from the trailing `du` readings on one shell channel, so the
    /// sample costs no round-trip of its own.
    /// </summary>
    private const string SizeMarker = "@@SIZE";
    private const string ReadRefusedMarker = "@@REFUSED";
    private const string MissingMarker = "@@MISSING";
    private const string FlagsMarker = "@@FLAGS";

    /// <summary>
    /// The on-device paths an application's installed APKs come to, each sized and checksummed on
    /// the way past so that copying them off is never a hostage to the size pm reported.
    /// `sha256sum` is used only when the device has one, and a part brought from a device without it
    /// then simply carries no checksum.
    /// </summary>
    public async Task<IReadOnlyList<AppPart>> GetAppPartsAsync(string serial, int userId, string packageName,
        CancellationToken cancellationToken = default)
    {
        // h is set only when sha256sum exists, and "-" stands in for the digest otherwise; ${d%%
        // *} keeps just the hex digest before the file name sha256sum repeats.
        string command = "command -v sha256sum >/dev/null && h=1; " +
            $"for f in $(pm path --user {userId} {EscapeShellArgument(packageName)} | sed 's/^package://'); do " +
            "if [ -n \"$h\" ]; then d=$(sha256sum \"$f\"); d=${d%% *}; else d=-; fi; " +
            "echo \"$(stat -c %s \"$f\") $d $f\"; done";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        List<AppPart> parts = [];
        foreach (string line in output.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // The path is everything after the digest, so a file name full of spaces is still one field.
            string[] parsed = trimmed.Split(' ', 3);
            // Any line that is not "size digest /path" fails the whole call, since it means pm or
            // stat printed an error instead of a part.
            if (parsed.Length < 3 || !long.TryParse(parsed[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long size) || !parsed[2].StartsWith('/'))
            {
                throw new InvalidOperationException($"Could not read the APKs of {packageName}: {output.Trim()}");
            }

            // The digest is lower-cased so it compares equal to a locally computed one whatever
            // case the device printed it in.
            parts.Add(new AppPart(parsed[2], size, parsed[1] == "-" ? null : parsed[1].ToLowerInvariant()));
        }

        // pm path prints nothing for a package the user does not have, so an empty result means
        // not installed.
        if (parts.Count == 0)
        {
            throw new InvalidOperationException($"{packageName} is not installed for user {userId}.");
        }

        return parts;
    }

    // -r reinstalls over the existing package, keeping its data.
    public async Task<string> InstallApkAsync(string serial, string apkPath, Action<string>? onOutputLine = null,
        bool replaceExisting = false, CancellationToken cancellationToken = default)
    {
        // The path is wrapped in double quotes for the adb command line, so a path with spaces
        // stays one argument.
        string arguments = replaceExisting ? $"install -r \"{apkPath}\"" : $"install \"{apkPath}\"";
        logger.LogInformation("Installing APK on {Serial}: {Apk}", serial, apkPath);
        return EnsureInstalled(await RunAdbCliAsync(serial, arguments, onOutputLine, cancellationToken)
            .ConfigureAwait(false), "install");
    }

    /// <summary>
    /// Installs an application's parts as one session.
    /// </summary>
    public async Task<string> InstallSplitAsync(string serial, IReadOnlyList<string> apkPaths,
        Action<string>? onOutputLine = null, bool replaceExisting = false, CancellationToken cancellationToken = default)
    {
        // Each part is quoted separately, so paths with spaces stay separate arguments.
        string parts = string.Join(' ', apkPaths.Select(path => $"\"{path}\""));
        string arguments = replaceExisting ? $"install-multiple -r {parts}" : $"install-multiple {parts}";
        // Once adb has a package in hand, losing the report changes nothing on the device: the
        // install completes, and aborting here would only strand the temporary files that the
        // caller's checkpoint fell back on. Only declining before adb has one may still abort.
        cancellationToken.ThrowIfCancellationRequested();
        logger.LogInformation("Installing {Count} APK parts on {Serial}", apkPaths.Count, serial);
        // CancellationToken.None: the token is honoured only by the check above, never while adb
        // is installing.
        return EnsureInstalled(await RunAdbCliAsync(serial, arguments, onOutputLine, CancellationToken.None)
            .ConfigureAwait(false), "install-multiple");
    }

    private static string EnsureInstalled(ProcessResult result, string command)
    {
        string output = result.CombinedOutput;
        // Both a zero exit and the word "Success" are required, because adb install can exit zero
        // and still report a failure in its output.
        if (!result.Success || !output.Contains("Success", StringComparison.OrdinalIgnoreCase))
        {
            // Non-empty output is turned into a readable reason; only silent output falls back to
            // the exit code.
            throw new InvalidOperationException(output.Trim().Length > 0
                ? InstallFailureText.Explain(output.Trim())
                : $"adb {command} exited with code {result.ExitCode}");
        }

        return output;
    }

    public async Task UninstallPackageAsync(string serial, string packageName, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Uninstalling {Package} from {Serial}", packageName, serial);
        // pm answers an unknown package, or one the framework will not take off, without failing
        // the command, so acting on its first word alone would call every refusal a success.
        ThrowUnlessSaid(
            await ExecuteShellAsync(serial, $"pm uninstall {EscapeShellArgument(packageName)}", cancellationToken)
                .ConfigureAwait(false),
            "Success", $"pm uninstall {packageName}");
    }

    /// <summary>
    /// Throws unless one line of the output, stack trace aside, is exactly the confirmation the
    /// command prints on success.
    /// </summary>
    private static void ThrowUnlessSaid(string output, string confirmation, string command)
    {
        string said = WithoutStackTrace(output);
        // An exact whole-line match, so "Failure [DELETE_FAILED_INTERNAL_ERROR]" or a line merely
        // containing the word does not pass.
        if (!said.Split('\n').Any(line => line.Trim() == confirmation))
        {
            throw new InvalidOperationException(said.Length > 0 ? said : $"{command} printed nothing");
        }
    }

    private static string WithoutStackTrace(string output)
    {
        // A service that has left answers with a stack trace; its frame lines are dropped.
        return string.Join('\n', output.Trim().Split('\n')
            .Where(line => !line.TrimStart().StartsWith("at ", StringComparison.Ordinal))
            .Select(line => line.TrimEnd('\r')));
    }

    public async Task ForceStopAsync(string serial, int userId, string packageName,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Force stopping {Package} on {Serial}", packageName, serial);
        // am force-stop prints nothing on success, so any output is the refusal.
        ThrowOnCommandOutput(
            await ExecuteShellAsync(serial, $"am force-stop --user {userId} {EscapeShellArgument(packageName)}", cancellationToken)
                .ConfigureAwait(false),
            "stop", packageName);
    }

    public async Task ClearDataAsync(string serial, int userId, string packageName,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Clearing the data of {Package} on {Serial}", packageName, serial);
        ThrowUnlessSaid(
            await ExecuteShellAsync(serial, $"pm clear --user {userId} {EscapeShellArgument(packageName)}", cancellationToken)
                .ConfigureAwait(false),
            "Success", $"pm clear {packageName}");
    }

    public async Task SetEnabledAsync(string serial, int userId, string packageName, bool enabled,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("{Action} {Package} on {Serial}", enabled ? "Enabling" : "Disabling", packageName, serial);
        // disable-user is used rather than disable, and pm echoes the matching state word, which
        // ThrowUnlessSaid below expects verbatim.
        string verb = enabled ? "enable" : "disable-user";
        string state = enabled ? "enabled" : "disabled-user";
        ThrowUnlessSaid(
            await ExecuteShellAsync(serial, $"pm {verb} --user {userId} {EscapeShellArgument(packageName)}", cancellationToken)
                .ConfigureAwait(false),
            $"Package {packageName} new state: {state}", $"pm {verb} {packageName}");
    }

    public Task GrantPermissionAsync(string serial, string packageName, string permission,
        CancellationToken cancellationToken = default)
        => ChangePermissionAsync(serial, "grant", userOption: "", packageName, permission, cancellationToken);

    /// <summary>
    /// Acts on the given user only.
    /// </summary>
    public Task GrantPermissionAsync(string serial, int userId, string packageName, string permission,
        CancellationToken cancellationToken = default)
        => ChangePermissionAsync(serial, "grant", $"--user {userId} ", packageName, permission, cancellationToken);

    public Task RevokePermissionAsync(string serial, int userId, string packageName, string permission,
        CancellationToken cancellationToken = default)
        => ChangePermissionAsync(serial, "revoke", $"--user {userId} ", packageName, permission, cancellationToken);

    private async Task ChangePermissionAsync(string serial, string verb, string userOption,
        string packageName, string permission, CancellationToken cancellationToken)
    {
        logger.LogInformation("pm {Verb} {Permission} for {Package} on {Serial}", verb, permission, packageName, serial);
        string command = $"pm {verb} {userOption}{EscapeShellArgument(packageName)} {EscapeShellArgument(permission)}";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        // pm grant and revoke print nothing on success, so any output is taken as the refusal. The
        // wording reads "grant X to pkg" or "revoke X from pkg".
        ThrowOnCommandOutput(output, $"{verb} {permission} {(verb == "grant" ? "to" : "from")}", packageName);
    }

    /// <summary>
    /// `cmd appops set` exits zero whatever it is handed: a name, package or mode it does not
    /// recognize, or a device that has already moved past the service entirely, all still going
    /// out as a zero exit with a usage screen or a JVM stack trace.
    /// </summary>
    public async Task SetAppOpAsync(string serial, string packageName, string appOp, string mode,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Setting appop {AppOp} to {Mode} for {Package} on {Serial}", appOp, mode, packageName, serial);
        string command =
            $"cmd appops set {EscapeShellArgument(packageName)} {EscapeShellArgument(appOp)} {EscapeShellArgument(mode)}";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        ThrowOnCommandOutput(output, $"set {appOp} to {mode} for", packageName);
    }

    /// <summary>
    /// Listing the service and turning accessibility on are two calls, and either one falling over
    /// leaves the setting half done, so each refusal throws rather than vanishing.
    /// </summary>
    public async Task EnableAccessibilityServiceAsync(string serial, string component,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Enabling accessibility service {Component} on {Serial}", component, serial);
        string current = await ExecuteShellAsync(serial, "settings get secure enabled_accessibility_services", cancellationToken)
            .ConfigureAwait(false);
        // An answer that is not a component list, such as an error, must not be merged with the
        // new component and written back over the setting.
        if (!AccessibilityServices.ReadsAsComponents(current))
        {
            throw new InvalidOperationException($"Could not read the accessibility services on {serial}: {current.Trim()}");
        }

        // A component already listed is left alone, so the setting does not gain a duplicate
        // entry.
        if (!AccessibilityServices.Lists(current, component))
        {
            string updated = AccessibilityServices.With(current, component);
            string put = $"settings put secure enabled_accessibility_services {EscapeShellArgument(updated)}";
            ThrowOnCommandOutput(
                await ExecuteShellAsync(serial, put, cancellationToken).ConfigureAwait(false),
                "enable", component);
        }

        // accessibility_enabled is set even when the service was already listed, because being
        // listed does not switch accessibility on.
        ThrowOnCommandOutput(
            await ExecuteShellAsync(serial, "settings put secure accessibility_enabled 1", cancellationToken)
                .ConfigureAwait(false),
            "turn accessibility on for", component);
    }

    /// <summary>
    /// Only an error line ls itself prints counts as a refusal.
    /// </summary>
    private static bool IsListingRefusal(string line)
        => line.StartsWith("ls:", StringComparison.Ordinal);

    /// <summary>
    /// A folder's subfolders, without its files: the shape of the tree at the left of the pane.
    /// The second ls runs only for its error line, so a folder that cannot be listed reads as refused.
    /// </summary>
    public async Task<DeviceListing> ListDirectoriesAsync(string serial, string devicePath,
        CancellationToken cancellationToken = default)
    {
        string path = EscapeShellArgument(devicePath.EndsWith('/') ? devicePath : devicePath + "/");
        // The first ls hides its errors, so an empty folder does not read as refused; the second
        // ls hides its listing, so only its "ls:" error reaches the output.
        string command = $"ls -dL -1 {path}*/ 2>/dev/null{PlainListing}; ls -1 {path} >/dev/null";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        List<string> folders = [];
        bool refused = false;
        foreach (string rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (IsListingRefusal(line))
            {
                refused = true;
                continue;
            }

            folders.Add(line);
        }

        // The folder names are the listing itself here, so the separate folder count is zero.
        return new DeviceListing(folders, refused, 0);
    }

    /// <summary>Every named entry one level down; folders are only counted.</summary>
    public async Task<DeviceListing> ListFilesAsync(string serial, string devicePath,
        CancellationToken cancellationToken = default)
    {
        // Backslashes from Windows-style input are turned into the device's forward slashes; an
        // empty path lists the root.
        string path = devicePath.Replace('\\', '/');
        string command = $"ls -FL -1 {EscapeShellArgument(path.Length == 0 ? "/" : path)}{PlainListing}";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        List<string> entries = [];
        bool refused = false;
        int folders = 0;
        foreach (string rawLine in output.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (IsListingRefusal(line))
            {
                refused = true;
                continue;
            }

            // -F marks a folder with a trailing slash.
            if (line.EndsWith('/'))
            {
                folders++;
                continue;
            }

            // Other -F type marks (executable, link, fifo, socket) are stripped so only the name
            // remains; a name that really ends in one of those characters loses it too.
            entries.Add(line.TrimEnd('*', '@', '|', '='));
        }

        return new DeviceListing(entries, refused, folders);
    }

    /// <summary>
    /// A case-insensitive name search below the folder, with folders and files each capped at the limit.
    /// </summary>
    public async Task<DeviceSearchResult> SearchAsync(string serial, string devicePath, string term, int limit,
        CancellationToken cancellationToken = default)
    {
        // An empty or all-slash folder searches from the root.
        string folder = devicePath.TrimEnd('/');
        string path = EscapeShellArgument(folder.Length == 0 ? "/" : folder);
        // Quoted so the device shell hands the pattern to find unexpanded.
        string glob = EscapeShellArgument("*" + term + "*");
        string search = $"find -L {path} {PrunePseudoFilesystems} -iname {glob}";
        // stderr is duplicated past the pipe so the caps below cannot drown it, and the two kinds
        // arrive in sections of their own.
        string command =
            $"exec 3>&1; echo '{SectionMarker}DIR'; {search} -type d -print 2>&3 | head -{limit}; " +
            $"echo '{SectionMarker}FILE'; {search} '!' -type d -print 2>&3 | head -{limit}";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        // Refusals are scanned across the whole output, since find's errors on fd 3 may land
        // inside either section.
        bool refused = output.Split('\n').Any(line => IsSearchRefusal(line.Trim()));
        var sections = SplitSections(output);
        var directories = Section(sections, "DIR");
        var files = Section(sections, "FILE");
        // A full cap is what may have cut matches off, so the answer says so rather than letting
        // the caller assume the walk was exhaustive.
        bool hitLimit = directories.Count(IsHit) >= limit || files.Count(IsHit) >= limit;
        List<DeviceSearchHit> hits = [];
        hits.AddRange(Hits(directories, isDirectory: true));
        hits.AddRange(Hits(files, isDirectory: false));
        return new DeviceSearchResult(hits, hitLimit, refused);
    }

    /// <summary>
    /// Only absolute paths are hits; error lines and blanks mixed into a section are skipped.
    /// </summary>
    private static bool IsHit(string line) => line.TrimStart().StartsWith('/');

    private static IEnumerable<DeviceSearchHit> Hits(List<string> lines, bool isDirectory) =>
        // find follows links and walks what they point at too, so one file arrives once per route
        // down to it.
        lines.Where(IsHit).Select(line => Canonical(line.Trim())).Distinct(StringComparer.Ordinal)
            .OrderBy(line => line, StringComparer.Ordinal)
            .Select(line => new DeviceSearchHit(line, isDirectory));

    /// <summary>
    /// A hit found under one of the shared storage aliases is handed on under /sdcard, so a file
    /// reached by several routes is reported once.
    /// </summary>
    private static string Canonical(string path)
    {
        foreach (string alias in SharedStorageAliases)
        {
            // The alias must be followed by "/", so a sibling like "/mnt/sdcard2" is not
            // rewritten; the bare alias itself is left as it is.
            if (path.StartsWith(alias + "/", StringComparison.Ordinal))
            {
                // "/storage/emulated/0/DCIM/a.jpg" becomes "/sdcard/DCIM/a.jpg".
                return "/sdcard" + path[alias.Length..];
            }
        }

        return path;
    }

    /// <summary>
    /// A line find itself prints about a path it could not walk.
    /// </summary>
    private static bool IsSearchRefusal(string line)
        => line.StartsWith("find:", StringComparison.Ordinal);

    /// <summary>
    /// Piped through cat so ls does not write to a terminal and prints one plain name per line.
    /// </summary>
    private const string PlainListing = " | cat";

    /// <summary>
    /// The virtual filesystems are pruned from a search: they hold nothing to look for, and walking
    /// them with links followed is slow and full of refusals.
    /// </summary>
    private const string PrunePseudoFilesystems = "'(' -path /proc -o -path /sys -o -path /dev -o -path /d ')' -prune -o";

    public async Task<string> PushAsync(string serial, string localFile, string deviceDirectory,
        Action<string>? onOutputLine = null, CancellationToken cancellationToken = default)
        => EnsureSucceeded(
            await RunAdbCliAsync(serial, $"push \"{localFile}\" \"{deviceDirectory}\"", onOutputLine, cancellationToken)
                .ConfigureAwait(false),
            $"push {localFile}");

    public async Task<string> PullAsync(string serial, string devicePath, string localPath,
        Action<string>? onOutputLine = null, CancellationToken cancellationToken = default)
        => EnsureSucceeded(
            await RunAdbCliAsync(serial, $"pull \"{devicePath}\" \"{localPath}\"", onOutputLine, cancellationToken)
                .ConfigureAwait(false),
            $"pull {devicePath}");

    public async Task DeleteFileAsync(string serial, string devicePath, CancellationToken cancellationToken = default)
        => ThrowOnCommandOutput(
            await ExecuteShellAsync(serial, $"rm -f {EscapeShellArgument(devicePath)}", cancellationToken)
                .ConfigureAwait(false),
            "delete", devicePath);

    /// <summary>
    /// Reads one byte past the cap, so the caller can tell a file that was cut short.
    /// </summary>
    /// <remarks>
    /// The marker is what head's non-zero exit for a file it could not open is converted into, so a
    /// refusal cannot arrive as file content a caller would otherwise read as the file's.
    /// </remarks>
    public async Task<string> ReadFileAsync(string serial, string devicePath, int maxBytes,
        CancellationToken cancellationToken = default)
    {
        string command =
            $"head -c {maxBytes + 1} {EscapeShellArgument(devicePath)} 2>/dev/null || echo '{ReadRefusedMarker}'";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        // The marker is recognised only when it is the whole output, so a file that merely
        // contains the text still reads as content.
        if (output.Trim() == ReadRefusedMarker)
        {
            throw new InvalidOperationException(DeviceListingText.NotRead(devicePath));
        }

        return output;
    }

    /// <summary>
    /// One round-trip for a single entry's identity and permissions, which is what verifying a bulk
    /// transfer is afterwards: the size is the device's own report rather than what this tool thinks
    /// it handed over, and the flags are the device's own account of whether a retry can land.
    /// </summary>
    public async Task<DeviceFileState?> GetFileStateAsync(string serial, string devicePath,
        CancellationToken cancellationToken = default)
    {
        string path = EscapeShellArgument(devicePath);
        // A test that fails reads back as the empty string rather than as an answer, so each one is
        // collapsed to a character first and the output then parses the same every time.
        string command =
            $"if [ -e {path} ]; then stat -c '%s %Y' {path} && " +
            $"echo \"{FlagsMarker}$([ -f {path} ] && echo f)$([ -r {path} ] && echo r)$([ -w {path} ] && echo w)\"; " +
            $"else echo '{MissingMarker}'; fi";
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Exactly one line, the marker, means the path does not exist; this is the only case that
        // returns null rather than a state or an exception.
        if (lines is [MissingMarker])
        {
            return null;
        }

        // Anything but a stat line followed by a flags line, such as a stat error, falls through
        // to the throw below.
        if (lines is [string stat, string flags] && flags.StartsWith(FlagsMarker, StringComparison.Ordinal)
            && stat.Split(' ') is [string size, string modified]
            && long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out long sizeBytes)
            && long.TryParse(modified, NumberStyles.None, CultureInfo.InvariantCulture, out long modifiedEpoch))
        {
            string access = flags[FlagsMarker.Length..];
            return new DeviceFileState(sizeBytes, modifiedEpoch, access.Contains('f'),
                access.Contains('r'), access.Contains('w'));
        }

        throw new InvalidOperationException(
            $"Could not check {devicePath}: {WithoutStackTrace(output)}");
    }

    /// <summary>rm prints nothing on success, so any output is the refusal.</summary>
    public async Task DeleteDirectoryAsync(string serial, string devicePath,
        CancellationToken cancellationToken = default)
        => ThrowOnCommandOutput(
            await ExecuteShellAsync(serial, $"rm -rf {EscapeShellArgument(devicePath)}", cancellationToken)
                .ConfigureAwait(false),
            "delete", devicePath);

    /// <summary>False on a folder that is already there, so that offering to make one is not
    /// offering to destroy one.</summary>
    public async Task<bool> CreateDirectoryAsync(string serial, string devicePath,
        CancellationToken cancellationToken = default)
    {
        string path = EscapeShellArgument(devicePath);
        // The test comes first, so an existing folder answers "exists" and mkdir never runs
        // against it.
        string output = await ExecuteShellAsync(serial, $"[ -d {path} ] && echo exists || mkdir -p {path}",
            cancellationToken).ConfigureAwait(false);
        if (output.Trim() == "exists")
        {
            return false;
        }

        // mkdir prints nothing on success, so any other output is the refusal.
        ThrowOnCommandOutput(output, "create", devicePath);
        return true;
    }

    public async Task TakeScreenshotAsync(string serial, string localFilePath, CancellationToken cancellationToken = default)
    {
        ProcessResult result;
        bool discarded;
        try
        {
            // exec-out streams the PNG bytes as they are, without the terminal handling that plain
            // shell output would get.
            result = await processRunner.RunToFileAsync(AppPaths.AdbExe, $"-s {serial} exec-out screencap -p",
                localFilePath, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so an empty or missing file is removed even when the capture throws
            // or is cancelled.
            discarded = DiscardEmptyCapture(localFilePath);
        }

        // A failed process is reported before an empty file, so its stderr is not hidden behind
        // the empty-image message.
        if (!result.Success)
        {
            throw new InvalidOperationException($"Screenshot failed: {result.StandardError.Trim()}");
        }

        if (discarded)
        {
            throw new InvalidOperationException("Screenshot failed: the device answered but sent no image.");
        }
    }

    /// <summary>
    /// A capture that came back with no bytes, or not at all, is deleted rather than left for the
    /// viewer to open.
    /// </summary>
    /// <returns>True if the capture was empty or missing.</returns>
    private bool DiscardEmptyCapture(string localFilePath)
    {
        var capture = new FileInfo(localFilePath);
        if (capture is { Exists: true, Length: > 0 })
        {
            return false;
        }

        try
        {
            File.Delete(localFilePath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not delete the empty capture {File}", localFilePath);
        }

        return true;
    }

    /// <summary>
    /// Where the recorder writes on the device until the recording is pulled off and removed.
    /// </summary>
    private const string ScreenRecordDevicePath = "/sdcard/Screenrecord_.mp4";

    public void StartScreenRecording(string serial)
    {
        logger.LogInformation("Starting screen recording on {Serial}", serial);
        // The recorder runs detached; nothing here waits on it, and only the Exited handler
        // disposes the process.
        var process = processRunner.Start(AppPaths.AdbExe, $"-s {serial} shell screenrecord {ScreenRecordDevicePath}");
        process.Exited += (_, _) => process.Dispose();
    }

    /// <summary>
    /// Stops the recorder, pulls the recording off the device and then removes it there.
    /// </summary>
    public async Task StopScreenRecordingAsync(string serial, string localFilePath, CancellationToken cancellationToken = default)
    {
        // pkill, not killall: busybox's killall exits nonzero when there is nothing to kill,
        // which would throw before the file could be pulled.
        await ExecuteShellAsync(serial, "pkill -2 screenrecord; sleep 1", cancellationToken).ConfigureAwait(false);
        // Signalling the recorder is what asks it to finish, not what makes it finish, so its exit
        // (the file is complete only then) is waited on before the file is pulled.
        await processRunner.RunAsync(AppPaths.AdbExe, $"-s {serial} shell \"while pgrep screenrecord >/dev/null; do sleep 1; done\"",
            timeout: TimeSpan.FromSeconds(30), cancellationToken: cancellationToken).ConfigureAwait(false);
        // PullAsync throws when the pull fails, so the device copy is removed only after it has
        // been pulled.
        await PullAsync(serial, ScreenRecordDevicePath, localFilePath, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Plain rm without -f, so a file already gone makes the shell print an error;
        // ExecuteShellAsync returns that output without checking it.
        await ExecuteShellAsync(serial, $"rm {ScreenRecordDevicePath}", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the recorder and removes its file without pulling it.
    /// </summary>
    public async Task AbandonScreenRecordingAsync(string serial, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Abandoning the screen recording on {Serial}", serial);
        // SIGINT lets the recorder close its file before the rm; rm -f stays quiet when no
        // recording was there.
        await ExecuteShellAsync(serial, $"pkill -2 screenrecord; sleep 1; rm -f {ScreenRecordDevicePath}", cancellationToken).ConfigureAwait(false);
    }

    public async Task CaptureBugreportAsync(string serial, string localFilePath, Action<string>? onOutputLine = null,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Capturing bugreport from {Serial} to {File}", serial, localFilePath);
        var result = await RunAdbCliAsync(serial, $"bugreport \"{localFilePath}\"", onOutputLine, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException($"Bugreport failed: {result.StandardError.Trim()}");
        }
    }

    public async Task StreamLogcatAsync(string serial, string bufferArgs, Action<string> onLine, CancellationToken cancellationToken)
    {
        try
        {
            // captureOutput is false for the live stream, with lines handed to onLine as they
            // arrive.
            await processRunner.RunAsync(AppPaths.AdbExe, BuildLogcatArgs(serial, bufferArgs, dump: false), onLine,
                captureOutput: false, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the only stop a live logcat has, so letting it reach the caller would
            // read as a failure the user did not want.
        }
    }

    public async Task SaveLogcatAsync(string serial, string bufferArgs, string filter, string localFilePath,
        CancellationToken cancellationToken = default)
    {
        var result = await processRunner.RunAsync(AppPaths.AdbExe, BuildLogcatArgs(serial, bufferArgs, dump: true),
            null, captureOutput: true, TimeSpan.FromMinutes(2), cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            string error = result.StandardError.Trim();
            throw new InvalidOperationException(error.Length > 0 ? error : $"adb logcat -d exited with code {result.ExitCode}");
        }

        IEnumerable<string> lines = result.StandardOutput.Split('\n').Select(line => line.TrimEnd('\r'));
        if (!string.IsNullOrEmpty(filter))
        {
            // Ordinal, so the filter is case-sensitive.
            lines = lines.Where(line => line.Contains(filter, StringComparison.Ordinal));
        }

        await File.WriteAllLinesAsync(localFilePath, lines, cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearLogcatAsync(string serial, CancellationToken cancellationToken = default)
        => ThrowOnCommandOutput(
            await ExecuteShellAsync(serial, "logcat -c", cancellationToken).ConfigureAwait(false),
            "clear the log on", serial);

    public Task ForwardPortAsync(string serial, int localPort, int devicePort, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Forwarding tcp:{Local} -> tcp:{Device} on {Serial}", localPort, devicePort, serial);
        // allowRebind replaces an existing forward on the same local port instead of failing.
        return adbClient.CreateForwardAsync(Device(serial), $"tcp:{localPort}", $"tcp:{devicePort}",
            allowRebind: true, cancellationToken);
    }

    public async Task StartActivityAsync(string serial, string component, string action, string? data = null,
        CancellationToken cancellationToken = default)
    {
        string command = $"am start -a {EscapeShellArgument(action)} -n {EscapeShellArgument(component)}"
                         + (data is null ? string.Empty : $" -d {EscapeShellArgument(data)}");
        string output = await ExecuteShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
        // A heuristic on the output text: any line mentioning "Error" in any case, or "not
        // started", is treated as a failure.
        if (output.Contains("Error", StringComparison.OrdinalIgnoreCase)
            || output.Contains("not started", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Could not start {component}: {output.Trim()}");
        }
    }

    /// <summary>
    /// Switches the device's adbd to listen on <paramref name="port"/> over TCP.
    /// </summary>
    public async Task EnableTcpIpAsync(string serial, int port = 5555, CancellationToken cancellationToken = default)
    {
        var result = await processRunner.RunAsync(
            AppPaths.AdbExe, $"-s {serial} tcpip {port}",
            timeout: TimeSpan.FromSeconds(10), cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSucceeded(result, $"tcpip {port}");
    }

    public async Task<IReadOnlyList<AdbTransport>> GetTransportsAsync(CancellationToken cancellationToken = default)
    {
        var devices = await adbClient.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        List<AdbTransport> transports = [];
        // Entries without a serial are skipped; a device in any state other than Online is listed
        // as not online.
        transports.AddRange(devices
            .Where(device => !string.IsNullOrEmpty(device.Serial))
            .Select(device => new AdbTransport(device.Serial!, device.State == DeviceState.Online)));
        return transports;
    }

    public Task<string> ConnectAsync(string host, int port = 5555, CancellationToken cancellationToken = default)
        => adbClient.ConnectAsync(host, port, cancellationToken);

    /// <summary>
    /// With no target it drops every TCP connection at once.
    /// </summary>
    public async Task DisconnectAsync(string? target = null, CancellationToken cancellationToken = default)
    {
        var result = await processRunner.RunAsync(
            AppPaths.AdbExe, string.IsNullOrEmpty(target) ? "disconnect" : $"disconnect {target}",
            timeout: TimeSpan.FromSeconds(10), cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSucceeded(result, string.IsNullOrEmpty(target) ? "disconnect" : $"disconnect {target}");
    }

    /// <summary>
    /// Pairs with the code the device's developer settings showed, for a device the host is about to
    /// connect to over the network.
    /// </summary>
    public async Task PairAsync(string host, int port, string code, CancellationToken cancellationToken = default)
    {
        string endpoint = $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";
        var result = await processRunner.RunAsync(AppPaths.AdbExe, $"pair {endpoint} {code}",
            timeout: TimeSpan.FromSeconds(30), cancellationToken: cancellationToken).ConfigureAwait(false);
        logger.LogInformation("adb pair {Endpoint} exited {ExitCode}", endpoint, result.ExitCode);
        // EnsureSucceeded throws on a nonzero exit first, so only a zero exit reaches the output
        // check below.
        string output = EnsureSucceeded(result, $"pair {endpoint}");
        // `adb pair` can exit zero without pairing, so success has to be read from the output rather
        // than trusted from the exit code alone.
        if (!output.Contains("Successfully paired", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(output.Trim().Length > 0
                ? output.Trim() : "adb did not confirm the pairing.");
        }

        logger.LogInformation("Paired with {Endpoint}", endpoint);
    }

    /// <summary>
    /// The last word of the device's <c>ip route</c> output, which names the source address of its
    /// route; anything that is not an IPv4 address reads as no address.
    /// </summary>
    public async Task<string?> GetDeviceIpAsync(string serial, CancellationToken cancellationToken = default)
    {
        try
        {
            string output = await ExecuteShellAsync(serial, "ip route", cancellationToken).ConfigureAwait(false);
            // The last word of the last route line is taken, so a device with several routes
            // reports the source of the last one.
            string address = output.Trim().Split(' ').Last();
            return IpAddressRegex().IsMatch(address) ? address : null;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to resolve device IP for {Serial}", serial);
            return null;
        }
    }

    public async Task<string> SideloadAsync(string serial, string packagePath, Action<string>? onOutputLine = null,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Sideloading on {Serial}: {Package}", serial, packagePath);
        return EnsureSucceeded(
            await RunAdbCliAsync(serial, $"sideload \"{packagePath}\"", onOutputLine, cancellationToken).ConfigureAwait(false),
            $"sideload {packagePath}");
    }

    private static string EnsureSucceeded(ProcessResult result, string operation)
    {
        string output = result.CombinedOutput;
        if (!result.Success)
        {
            // adb's own output is preferred over the exit code as the reason, since it carries the
            // message the user can act on.
            throw new InvalidOperationException(output.Trim().Length > 0
                ? output.Trim()
                : $"adb {operation} exited with code {result.ExitCode}");
        }

        return output;
    }

    private Task<ProcessResult> RunAdbCliAsync(string serial, string arguments, Action<string>? onOutputLine,
        CancellationToken cancellationToken)
        => processRunner.RunAsync(AppPaths.AdbExe, $"-s {serial} {arguments}",
            onOutputLine: onOutputLine, captureOutput: true, cancellationToken: cancellationToken);

    private static string BuildLogcatArgs(string serial, string bufferArgs, bool dump)
    {
        // Blank buffer arguments leave logcat on its default buffers.
        string arguments = string.IsNullOrWhiteSpace(bufferArgs)
            ? $"-s {serial} logcat"
            : $"-s {serial} logcat {bufferArgs}";
        // -d dumps the current log and exits, which is what lets the save finish; without it
        // logcat keeps streaming.
        return dump ? arguments + " -d" : arguments;
    }

    private static DeviceData Device(string serial) => new() { Serial = serial };
    /// <summary>
    /// Wraps the value in single quotes and rewrites each embedded quote as '\'' (close, escaped
    /// quote, reopen), so "it's" becomes 'it'\''s' and reaches the shell as one literal word.
    /// </summary>
    private static string EscapeShellArgument(string value) => $"'{value.Replace("'", @"'\''")}'";

    /// <summary>
    /// `adb shell` exits zero for pm's refusals and for am's whether or not a component resolved,
    /// because the shell process is not what carries the failure: it arrives in the output, under
    /// an `Error:` line or one of adb's own.
    /// </summary>
    private static void ThrowOnCommandOutput(string output, string action, string subject)
    {
        string cause = WithoutStackTrace(output);
        // Empty output, stack frames aside, counts as success; anything else is the cause and is
        // thrown.
        if (cause.Length > 0)
        {
            throw new InvalidOperationException($"Could not {action} {subject}: {cause}");
        }
    }

    /// <summary>
    /// Accepts only dotted quads whose octets run 0 to 255 without leading zeros, and whose first
    /// octet is not 0.
    /// </summary>
    [GeneratedRegex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$")]
    private static partial Regex IpAddressRegex();
}
