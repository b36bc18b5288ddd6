using System.Text.RegularExpressions;

namespace UndergroundTool2.Core.Adb;

/// <summary>Parses the text the details query runs over a package.</summary>
///
/// <remarks>
///   <para>
///     The parser only turns text into values: what to run, and that the package
///     exists, stay with <see cref="Adb.AdbService"/>. Kept apart because formats drift
///     between Android releases.
///   </para>
/// </remarks>
internal static class DumpsysPackageParser
{
    /// <summary>Reads the whole details from <c>dumpsys package</c> output.</summary>
    ///
    /// <param name="dumpsys">The full <c>dumpsys package</c> output.</param>
    /// <param name="packageName">The package asked about.</param>
    /// <param name="apkSizeBytes">The size of the installed APKs, from <see cref="ParseSizeBytes"/>.</param>
    ///
    /// <returns>The package's details.</returns>
    public static AppDetails Parse(string dumpsys, string packageName, long apkSizeBytes)
    {
        // An unknown package gives an empty block, so every block-based field comes back null and
        // the lists come back empty.
        var block = PackageBlock(dumpsys, packageName);
        // The resolver tables and providers are read from the whole dump, since they sit outside
        // the package block.
        var (version, signature) = Signature(block);

        return new AppDetails(
            PackageName: packageName,
            Type: Type(block),
            VersionName: Value(block, "versionName"),
            VersionCode: Value(block, "versionCode"),
            MinSdk: Value(block, "minSdk"),
            TargetSdk: Value(block, "targetSdk"),
            PrimaryAbi: NullableValue(block, "primaryCpuAbi"),
            SecondaryAbi: NullableValue(block, "secondaryCpuAbi"),
            SigningScheme: version,
            SignatureDigest: signature,
            ApkSizeBytes: apkSizeBytes,
            FirstInstallTime: LineValue(block, "firstInstallTime"),
            LastUpdateTime: LineValue(block, "lastUpdateTime"),
            Installer: Installer(block),
            DataDir: LineValue(block, "dataDir"),
            CodePath: LineValue(block, "codePath"),
            Permissions: Permissions(block),
            Activities: ComponentsIn(dumpsys, "Activity Resolver Table:", packageName),
            Services: ComponentsIn(dumpsys, "Service Resolver Table:", packageName),
            Receivers: ComponentsIn(dumpsys, "Receiver Resolver Table:", packageName),
            Providers: Providers(dumpsys, packageName));
    }

    /// <summary>Sums the sizes <c>du</c> printed in kibibytes into bytes.</summary>
    ///
    /// <param name="duOutput">The <c>du -k</c> output, one <c>&lt;kbytes&gt;\t&lt;path&gt;</c> per line.</param>
    ///
    /// <returns>The total in bytes; 0 when nothing parses.</returns>
    public static long ParseSizeBytes(string duOutput)
    {
        long total = 0;
        foreach (var line in duOutput.Split('\n'))
        {
            var trimmed = line.TrimStart();
            var separator = trimmed.IndexOfAny([' ', '\t']);
            // A line whose first token is not a number, such as an error message, is skipped
            // instead of failing the sum.
            if (separator > 0 && long.TryParse(trimmed[..separator], out var size))
            {
                total += size;
            }
        }

        // du -k prints kibibytes, so a total of 12 becomes 12288 bytes.
        return total * 1024;
    }

    // One package's [Package] block; the section holds many, the first need not be ours.
    private static string PackageBlock(string dumpsys, string packageName)
    {
        var start = dumpsys.IndexOf($"Package [{packageName}]", StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        // Searching from start + 1 skips this package's own header; the two-space indent matches
        // only sibling package headers.
        var next = dumpsys.IndexOf("\n  Package [", start + 1, StringComparison.Ordinal);
        return next < 0 ? dumpsys[start..] : dumpsys[start..next];
    }

    // Fields in the package block are written key=value, the value space-terminated.
    private static string? Value(string block, string key)
    {
        // Requiring start or whitespace before the key keeps "versionCode" from matching inside a
        // longer key such as "minVersionCode".
        var match = Regex.Match(block, @"(?:^|\s)" + Regex.Escape(key) + @"=(\S+)");
        return match.Success ? match.Groups[1].Value : null;
    }

    // The dump writes the literal word null where a package has no value.
    private static string? NullableValue(string block, string key)
    {
        var value = Value(block, key);
        return value == "null" ? null : value;
    }

    // Timestamps and paths sit on their own line, by themselves.
    private static string? LineValue(string block, string key)
    {
        // Unlike Value, the rest of the line is taken, so values with spaces, such as timestamps,
        // are kept whole.
        var match = Regex.Match(block, @"(?:^|\n)\s*" + Regex.Escape(key) + @"=(.+)");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static AppType? Type(string block)
    {
        var flags = Regex.Match(block, @"^\s*flags=\[([^\]]*)\]", RegexOptions.Multiline);
        if (!flags.Success)
        {
            return null;
        }

        var tokens = flags.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Checked before SYSTEM because an updated system app carries both flags.
        if (tokens.Contains("UPDATED_SYSTEM_APP"))
        {
            return AppType.UpdatedSystem;
        }

        return tokens.Contains("SYSTEM") ? AppType.System : AppType.User;
    }

    // The installer package is preferred; the initiating package fills in when it is missing.
    private static string? Installer(string block)
    {
        var initiating = NullableValue(block, "initiatingPackageName");
        return NullableValue(block, "installerPackageName") ?? initiating;
    }

    private static (string? Version, string? Digest) Signature(string block)
    {
        // Only "PackageSignatures" lines carry version:N:; similarly named entries do not.
        var certificate = Regex.Match(block, @"PackageSignatures\{[^}]*version:(\d+)");
        var digest = Regex.Match(block, @"signatures:\[([0-9a-fA-F]+)");
        var version = certificate.Success
            ? "v" + certificate.Groups[1].Value
            : Value(block, "apkSigningVersion") is { } scheme ? $"v{scheme}" : null;
        return (version, digest.Success ? digest.Groups[1].Value : null);
    }

    // What the package asked for, joined with what the user has been asked and decided.
    private static IReadOnlyList<AppPermission> Permissions(string block)
    {
        var listed = new Dictionary<string, AppPermission>(StringComparer.Ordinal);
        PermissionKind? section = null;

        foreach (var raw in block.Split('\n'))
        {
            var line = raw.Trim();
            if (line == "install permissions:")
            {
                section = PermissionKind.InstallTime;
                continue;
            }

            if (line == "runtime permissions:")
            {
                section = PermissionKind.Runtime;
                continue;
            }

            if (section is null)
            {
                continue;
            }

            // Lines look like "name: granted=true, flags=[ A|B ]"; the flags part is optional.
            var entry = Regex.Match(line, @"^([\w.]+):\s*granted=(true|false)(?:,\s*flags=\[([^\]]*)\])?");
            if (!entry.Success)
            {
                // The section is one indented list; any other line ends it.
                section = null;
                continue;
            }

            var flags = entry.Groups[3].Value.Split(['|', ' '], StringSplitOptions.RemoveEmptyEntries);
            // TryAdd keeps the first entry, so an install-time grant listed before a runtime one
            // for the same name wins.
            listed.TryAdd(
                entry.Groups[1].Value,
                new AppPermission(
                    entry.Groups[1].Value,
                    section.Value,
                    entry.Groups[2].Value == "true",
                    section == PermissionKind.Runtime && (flags.Contains("SYSTEM_FIXED") || flags.Contains("POLICY_FIXED"))));
        }

        var permissions = new List<AppPermission>();
        // Only requested permissions are returned, in requested order; one never granted or listed
        // shows as install-time and not granted.
        permissions.AddRange(
            RequestedPermissions(block).Select(
                (name) => listed.TryGetValue(name, out var granted)
                    ? granted
                    : new AppPermission(name, PermissionKind.InstallTime, false, false)));
        return permissions;
    }

    // The requested list, indented one level under its own header down to the next.
    private static IEnumerable<string> RequestedPermissions(string block)
    {
        var start = block.IndexOf("requested permissions:", StringComparison.Ordinal);
        if (start < 0)
        {
            yield break;
        }

        foreach (var raw in block[start..].Split('\n').Skip(1))
        {
            // Any line that is not a permission name, bare or with an annotation such as
            // ": restricted=true" after it, ends the list; a blank line or the next header does.
            var line = Regex.Match(raw.Trim(), @"^([\w.]+)(: .*)?$");
            if (!line.Success)
            {
                yield break;
            }

            yield return line.Groups[1].Value;
        }
    }

    // "<pkg>/<class>:" headers run down the section to the next header.
    private static IReadOnlyList<string> Providers(string dumpsys, string packageName)
    {
        var section = TopLevelSection(dumpsys, "Registered ContentProviders:");
        var names = new List<string>();
        foreach (Match entry in Regex.Matches(
            section,
            @"^\s*" + Regex.Escape(packageName) + @"/(\S+):",
            RegexOptions.Multiline))
        {
            names.Add(entry.Groups[1].Value);
        }

        return Distinct(names);
    }

    // Each resolver table lists components as "<pkg>/<class> filter <hash>", grouped by action.
    private static IReadOnlyList<string> ComponentsIn(string dumpsys, string sectionHeader, string packageName)
    {
        var section = TopLevelSection(dumpsys, sectionHeader);
        var names = new List<string>();
        foreach (Match entry in Regex.Matches(
            section,
            @"\b" + Regex.Escape(packageName) + @"/(\S+)\s+filter\b"))
        {
            names.Add(entry.Groups[1].Value);
        }

        return Distinct(names);
    }

    // A table's section holds indented lines; the first unindented one after is the next.
    private static string TopLevelSection(string dumpsys, string header)
    {
        var start = dumpsys.IndexOf(header, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        // Only the part after the header is searched, so the header line itself cannot end the
        // section.
        var next = Regex.Match(dumpsys[(start + header.Length)..], @"\n(?=\S)");
        return next.Success ? dumpsys[start..(start + header.Length + next.Index)] : dumpsys[start..];
    }

    // Names repeat across the actions a component handles; the list shows each once.
    private static IReadOnlyList<string> Distinct(List<string> values)
    {
        // Sorted ordinally so the output order does not depend on the dump's action grouping.
        return values.Distinct(StringComparer.Ordinal).OrderBy((value) => value, StringComparer.Ordinal).ToList();
    }
}
