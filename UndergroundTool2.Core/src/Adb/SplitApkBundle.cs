using System.IO.Compression;
using UndergroundTool2.Core.Apk;

namespace UndergroundTool2.Core.Adb;

/// <summary>
/// An .apks bundle: an archive of the split APKs of one app, unpacked to a folder so that its
/// parts can be installed together.
/// </summary>
public sealed record SplitApkBundle(ApkManifest Base, IReadOnlyList<string> Files)
{
    /// <summary>
    /// What an .apks bundle may add up to once unpacked. Measured out of the decompressor rather
    /// than the archive, because the archive's own size field is what a hostile bundle declares.
    /// </summary>
    internal const long MaxUnpackedBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Expand the archive and read what it contains.
    ///
    /// Entries are written only as plain file names directly inside the folder, whatever path the
    /// archive spells for them, and every part must belong to the same package and version code.
    /// </summary>
    public static SplitApkBundle Unpack(string apksPath, string folder, long maxUnpackedBytes = MaxUnpackedBytes)
    {
        // Extract writes every file before any manifest is read, so a bundle refused here still
        // leaves its files in the folder.
        var files = Extract(apksPath, folder, maxUnpackedBytes);

        var parts = new List<(string Path, ApkManifest Manifest)>();
        foreach (var f in files)
        {
            // A part that is not an APK is reported by its file name, with the reason it was refused.
            try { parts.Add((f, ApkManifest.Read(f))); }
            catch (InvalidDataException e) { throw new InvalidDataException(Path.GetFileName(f) + " is not an APK. " + e.Message); }
        }

        // A part with no split name is a base, and exactly one base is required.
        var bases = parts.Where(p => p.Manifest.Split is null).ToList();
        if (bases.Count == 0) throw new InvalidDataException("The bundle has no base APK.");
        if (bases.Count > 1) throw new InvalidDataException(Path.GetFileName(bases[1].Path) + " is a second base APK.");
        var @base = bases[0].Manifest;

        foreach (var (f, manifest) in parts)
        {
            if (manifest.Package != @base.Package)
                throw new InvalidDataException($"{Path.GetFileName(f)} belongs to {manifest.Package}, not {@base.Package}.");
            if (manifest.VersionCode != @base.VersionCode)
                throw new InvalidDataException($"{Path.GetFileName(f)} is version code {manifest.VersionCode}, not {@base.VersionCode}.");
        }

        // The base goes first: readers of this bundle's parts take element 0 as the base.
        var reordered = new List<string> { bases[0].Path };
        // The original order of the other parts is kept after the base.
        reordered.AddRange(files.Where(f => f != bases[0].Path));
        return new SplitApkBundle(@base, reordered);
    }

    private static List<string> Extract(string apksPath, string folder, long maxUnpackedBytes)
    {
        ZipArchive zip;
        // Only an unreadable archive is reworded here; any other exception passes through
        // unchanged.
        try { zip = ZipFile.OpenRead(apksPath); }
        catch (InvalidDataException) { throw new InvalidDataException(Path.GetFileName(apksPath) + " is not a valid .apks file."); }

        using (zip)
        {
            var extracted = new List<string>();
            long total = 0;
            // One buffer shared by every entry.
            var buffer = new byte[81920];
            foreach (var entry in zip.Entries)
            {
                // Entries named like directories are skipped rather than refused.
                if (entry.FullName.EndsWith('/')) continue; // A directory has no bytes, and an empty file name is no use to anyone.
                string[] segments = entry.FullName.Replace('\\', '/').Split('/');
                // Only the last path segment is used, so "a/b/x.apk" and "x.apk" land on the same
                // file and the duplicate check refuses the second one.
                string name = segments[^1];
                if (!name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(entry.FullName + " is not an APK. An .apks holds APK files only.");

                string outPath = Path.GetFullPath(Path.Combine(folder, name));
                // Refuses names such as ".." that would resolve outside the folder. The comparison
                // ignores case, to match the duplicate check below.
                if (!string.Equals(Path.GetDirectoryName(outPath), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(entry.FullName + " is not a plain file name.");
                // Names differing only in case count as duplicates, since they would clash on a
                // file system that ignores case.
                if (extracted.Contains(outPath, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("The bundle holds " + name + " twice.");

                using var input = entry.Open();
                using var output = File.Create(outPath);
                int n;
                while ((n = input.Read(buffer)) > 0)
                {
                    // The limit counts the whole bundle, not each entry, and the throw comes
                    // before the write, so the output never passes the limit.
                    total += n;
                    if (total > maxUnpackedBytes)
                        throw new InvalidDataException("The bundle unpacks to more than any app needs.");
                    output.Write(buffer, 0, n);
                }
                // A file is listed only once it has been fully written.
                extracted.Add(outPath);
            }
            return extracted;
        }
    }
}
