using System.Text.Json;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Core.Update;

/// <summary>
/// The Windows installer a release names: its file name on the update site
/// and its SHA-256.
/// </summary>
public sealed record ManifestInstaller(string File, string Sha256);

/// <summary>
/// The manifest the update site publishes, naming the latest version, its
/// notes and its Windows installer.
/// </summary>
public sealed record ReleaseManifest(
    string Version,
    string Notes = "",
    ManifestInstaller? Windows = null)
{
    /// <summary>
    /// Resolved against the update site's URL to fetch the manifest.
    /// </summary>
    public const string FileName = "latest.json";

    // Web defaults: camelCase names, read case-insensitively.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Throws when the body holds no manifest or its version does not parse.
    /// </summary>
    public static ReleaseManifest Parse(string json)
    {
        // With these options, a missing version or a null where the record disallows one throws
        // JsonException rather than yielding a half-filled manifest.
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, Options)
            ?? throw new JsonException("The update manifest is empty.");

        // The version must parse as a numeric version.
        if (!System.Version.TryParse(manifest.Version, out _))
        {
            // Rejects a manifest whose version Version.TryParse cannot read, such as "1.2.0-beta";
            // the raw string is kept, not the parsed value.
            throw new FormatException("The update manifest's version '" + manifest.Version + "' is not a version.");
        }

        return manifest;
    }

    /// <summary>
    /// Strictly newer only: the current version being behind the manifest's; an equal version is
    /// not an update.
    /// </summary>
    public bool IsNewerThan(string currentVersion) => AgentVersion.IsBehind(currentVersion, Version);
}
