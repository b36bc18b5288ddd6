/*
 * Declares picker calls built on Avalonia storage types: opening one or many files, choosing a
 * folder, and saving the given content under a suggested name.
 */
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace UndergroundTool2.Desktop.Services;

public interface IFilePickerService
{
    Task<PickedFiles> PickFilesAsync(string title, bool allowMultiple = false, FilePickerFileType fileType = null);

    Task<string> PickFolderAsync(string title);

    Task<string> SaveFileAsync(string title, string suggestedName, FilePickerFileType fileType, string content);
}
