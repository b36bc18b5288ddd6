namespace UndergroundTool2.Core.Settings;

/// <summary>
/// The app's settings and their file; see <see cref="SettingsService"/>.
/// </summary>
public interface ISettingsService
{
    AppSettings Settings { get; }

    /// <summary>Whether the settings file was there at startup, so a first run can be told apart.</summary>
    bool FileExisted { get; }

    void Save();
}
