/*
 * Names five output categories and declares ways to get a category's folder, build a new file path
 * from a prefix and extension, and look up a folder synchronously.
 */
using System.Threading.Tasks;

namespace UndergroundTool2.Desktop.Services;

public enum OutputCategory
{
    Screenshots,
    Recordings,
    Logs,
    Bugreports,
    Apps,
}

public interface IOutputFolderService
{
    Task<string> GetOutputFolderAsync(OutputCategory category);

    Task<string> GetNewFilePathAsync(OutputCategory category, string prefix, string extension);

    string TryGetExistingFolder(OutputCategory category);

    /// <summary>
    /// This call takes no category, unlike the calls above.
    /// </summary>
    Task<string> PromptForRootAsync();
}
