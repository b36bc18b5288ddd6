/*
 * Shows open-file, open-folder and save dialogs on the storage provider of a window that is looked
 * up each time a dialog opens, and hands back only results that have a local path. Every public
 * method first resolves that window and, if there is none, logs a warning and returns an empty or
 * null result without showing anything. Saving also writes the given text to the chosen file, and
 * the dialog starts in the configured output directory when one is set. Instances made through For
 * share the settings and logger but parent on a different window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Opens file, folder and save pickers through <see cref="IStorageProvider"/>.
/// Callers that know which window they want to parent on use <see cref="For"/>; the
/// constructor-injected instance resolves the main window at call time.
/// </summary>
public sealed class FilePickerService : IFilePickerService
{
    /// <summary>
    /// Held as a delegate and invoked on every call, so a picker built before its window exists
    /// still finds the window once it does.
    /// </summary>
    private readonly Func<TopLevel?> _topLevel;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<FilePickerService> _logger;

    /// <summary>
    /// Parents on whatever the provider reports as MainWindow when the dialog opens, not when this
    /// is constructed.
    /// </summary>
    public FilePickerService(
        ITopLevelProvider topLevelProvider,
        ISettingsService settingsService,
        ILogger<FilePickerService> logger)
        : this(() => topLevelProvider.MainWindow, settingsService, logger)
    {
    }

    private FilePickerService(
        Func<TopLevel?> topLevel,
        ISettingsService settingsService,
        ILogger<FilePickerService> logger)
    {
        _topLevel = topLevel;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// A picker parented on a specific window, resolved when the dialog is opened.
    /// </summary>
    public FilePickerService For(Func<TopLevel?> topLevel) => new FilePickerService(topLevel, _settingsService, _logger);

    public async Task<PickedFiles> PickFilesAsync(string title, bool allowMultiple = false, FilePickerFileType? fileType = null)
    {
        var storage = _topLevel()?.StorageProvider;
        if (storage is null)
        {
            _logger.LogWarning("No window to show the file picker on");
            // Same shape as a cancelled pick: no paths and nothing skipped.
            return new PickedFiles([], 0);
        }

        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            FileTypeFilter = fileType is null ? null : [fileType],
        });

        // Only files with a local path can be used; the others are counted and reported.
        var localPaths = new List<string>();
        foreach (var file in picked)
        {
            if (file.TryGetLocalPath() is { } localPath)
            {
                localPaths.Add(localPath);
            }
            else
            {
                _logger.LogWarning("Chosen file {Name} has no local path and cannot be used", file.Name);
            }
        }

        // The second value counts the chosen files without a local path; picking three where one
        // is remote gives two paths and 1.
        return new PickedFiles(localPaths, picked.Count - localPaths.Count);
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var storage = _topLevel()?.StorageProvider;
        if (storage is null)
        {
            _logger.LogWarning("No window to show the folder picker on");
            return null;
        }

        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // A cancelled dialog returns null, just like a missing window or a non-local folder, so
        // callers cannot tell these apart.
        if (picked.Count == 0)
        {
            return null;
        }

        // Only the first entry is read because AllowMultiple is false.
        if (picked[0].TryGetLocalPath() is { } localPath)
        {
            return localPath;
        }

        _logger.LogWarning("Chosen folder {Name} has no local path and cannot be used", picked[0].Name);
        return null;
    }

    public async Task<string?> SaveFileAsync(string title, string suggestedName, FilePickerFileType fileType, string content)
    {
        var storage = _topLevel()?.StorageProvider;
        if (storage is null)
        {
            _logger.LogWarning("No window to show the save picker on");
            return null;
        }

        // A null or empty OutputDirectory skips the lookup, and the lookup itself may return null;
        // either way the dialog opens at its default location.
        var suggestedFolder = _settingsService.Settings.OutputDirectory is { Length: > 0 } outputDirectory
            ? await storage.TryGetFolderFromPathAsync(outputDirectory)
            : null;

        // The default extension comes from suggestedName without its dot, so "report.csv" gives
        // "csv" and a name without an extension gives an empty string.
        using var saved = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = suggestedFolder,
            DefaultExtension = Path.GetExtension(suggestedName).TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices = [fileType],
        });

        // Null means the dialog was cancelled, and nothing is written.
        if (saved is null)
        {
            return null;
        }

        // A local file is written directly; anything else goes through the storage file's stream.
        if (saved.TryGetLocalPath() is { } localPath)
        {
            await File.WriteAllTextAsync(localPath, content);
        }
        else
        {
            await using var stream = await saved.OpenWriteAsync();
            // Declared after the stream, so it is disposed first and flushes its buffered text
            // before the stream closes.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(content);
        }

        // Returns the chosen file's name rather than its path, which may not exist for a non-local
        // file.
        return saved.Name;
    }
}
