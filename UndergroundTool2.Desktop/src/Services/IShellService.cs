/*
 * Declares opening a folder, a file or a URL, and none of these calls return a result.
 */
namespace UndergroundTool2.Desktop.Services;

public interface IShellService
{
    void OpenFolder(string path);

    void OpenUrl(string url);

    void OpenFile(string path);
}
