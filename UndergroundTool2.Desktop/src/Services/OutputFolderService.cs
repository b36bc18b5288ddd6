/*
 * Finds the folders where captured files are saved: a root folder kept in settings, with one
 * subfolder named after each OutputCategory value. If no root is stored, GetOutputFolderAsync and
 * GetNewFilePathAsync ask the user through the main window's folder picker and save the choice, so
 * later calls skip the dialog. GetNewFilePathAsync builds on GetOutputFolderAsync.
 * TryGetExistingFolder only looks, and never prompts or creates anything. Each of these returns
 * null when no folder can be had.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Where the app collects anything pulled from the tablet: one subfolder per kind,
/// under the directory the user picked on first use. That pick is remembered, so
/// nobody is asked again.
/// </summary>
public sealed class OutputFolderService : IOutputFolderService
{
    private readonly ISettingsService settingsService;
    private readonly ITopLevelProvider topLevelProvider;
    private readonly ILogger<OutputFolderService> logger;

    public OutputFolderService(
        ISettingsService settingsService,
        ITopLevelProvider topLevelProvider,
        ILogger<OutputFolderService> logger)
    {
        this.settingsService = settingsService;
        this.topLevelProvider = topLevelProvider;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<string?> GetOutputFolderAsync(OutputCategory category)
    {
        // An empty string counts the same as no setting, so a cleared value brings the picker
        // back.
        string? root = settingsService.Settings.OutputDirectory;
        if (string.IsNullOrEmpty(root))
        {
            root = await PromptForRootAsync();
            if (root is null)
            {
                // Cancelling the picker leaves the settings untouched and passes null on, so
                // callers must handle having no folder.
                return null;
            }
        }

        string folder = Path.Combine(root, category.ToString());
        // Creates the subfolder and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <inheritdoc />
    public async Task<string?> GetNewFilePathAsync(OutputCategory category, string prefix, string extension)
    {
        string? folder = await GetOutputFolderAsync(category);
        if (folder is null)
        {
            return null;
        }

        // Windows file names may not hold a colon, so no hh:mm:ss here. The
        // millisecond tail keeps two presses inside one second from sharing a name.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
        // The extension is appended straight after the stamp, so it must carry its own leading
        // dot, as in ".png".
        return Path.Combine(folder, $"{prefix}_{stamp}{extension}");
    }

    public string? TryGetExistingFolder(OutputCategory category)
    {
        string? root = settingsService.Settings.OutputDirectory;
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        string folder = Path.Combine(root, category.ToString());
        // Returns null rather than creating the subfolder, so this check never changes anything on
        // disk.
        return Directory.Exists(folder) ? folder : null;
    }

    /// <inheritdoc />
    public async Task<string?> PromptForRootAsync()
    {
        Window? window = topLevelProvider.MainWindow;
        IStorageProvider? storage = window?.StorageProvider;
        if (storage is null)
        {
            logger.LogWarning("No window to show the output folder picker on");
            return null;
        }

        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // If the Documents path cannot be resolved, start is null and the picker opens at its own
        // default location.
        IStorageFolder? start = await storage.TryGetFolderFromPathAsync(documents);

        IReadOnlyList<IStorageFolder> picked = await storage.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Choose where captured files are saved",
                AllowMultiple = false,
                SuggestedStartLocation = start,
                SuggestedFileName = AppPaths.AppName,
            });

        if (picked.Count == 0)
        {
            return null;
        }

        // A folder without a local file-system path gives null and is rejected, because the rest
        // of this class works with plain path strings.
        string? root = picked[0].TryGetLocalPath();
        if (root is null)
        {
            logger.LogWarning("Chosen folder {Folder} has no local path", picked[0].Name);
            return null;
        }

        // Writing the root back and saving is what stops the picker from appearing on later calls.
        settingsService.Settings.OutputDirectory = root;
        settingsService.Save();
        return root;
    }
}
