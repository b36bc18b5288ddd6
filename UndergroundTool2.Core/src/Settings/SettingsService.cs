/*
 * Reads the settings JSON once at construction and exposes a single mutable AppSettings that
 * callers change in place and then persist with Save. A missing file yields defaults in memory
 * that are only written on the first Save, while an empty or corrupt file is overwritten with
 * defaults straight away. Enums are written as their names, and Save writes a temp file and moves
 * it over the target under a lock.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Settings;

// Owns the on-disk settings file. Save is atomic (temp file + rename) so a crash
// mid-write can never leave settings.json half-written; a bad file is replaced with
// defaults rather than crashing startup.
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Only Save takes this lock, so concurrent saves don't race on the same temp file; changes to
    /// Settings themselves are not guarded.
    /// </summary>
    private readonly Lock _lock = new();

    public SettingsService(string filePath, ILogger<SettingsService> logger)
    {
        _filePath = filePath;
        _logger = logger;
        // Captured before Load runs, because Load uses it to skip reading and callers can use it
        // to detect a first run.
        FileExisted = File.Exists(filePath);
        var loaded = Load();
        Settings = loaded ?? new AppSettings();
        if (loaded is null)
        {
            // Reached only when a file existed but could not be used; a missing file makes Load
            // return defaults, not null, so nothing is written here for it.
            Save();
        }
    }

    public AppSettings Settings { get; }

    public bool FileExisted { get; }

    public void Save()
    {
        using (_lock.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(Settings, JsonOptions));
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so callers get no signal that the file on
                // disk is stale.
                _logger.LogError(ex, "Failed to save settings to {Path}", _filePath);
            }
        }
    }

    private AppSettings? Load()
    {
        try
        {
            if (!FileExisted)
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            if (loaded is not null)
            {
                return loaded;
            }

            // Reached when the JSON deserializes to null, such as a file holding just the literal
            // null.
            _logger.LogWarning("Settings file {Path} was empty; recreating defaults", _filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Settings file {Path} unreadable or corrupt; recreating defaults", _filePath);
        }

        return null;
    }
}
