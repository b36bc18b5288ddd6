using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Hands a URL, a file or a folder to the desktop's own handler. Every one of the
/// three can fail — no browser configured, no file manager — and a failure here is
/// never worth interrupting the caller, which has already done the work.
/// </summary>
public sealed class ShellService : IShellService
{
    private readonly ILogger<ShellService> logger;

    public ShellService(ILogger<ShellService> logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    public void OpenUrl(string url) => Open(url, createDirectory: false);

    /// <inheritdoc />
    public void OpenFile(string path) => Open(path, createDirectory: false);

    /// <inheritdoc />
    public void OpenFolder(string path) => Open(path, createDirectory: true);

    private void Open(string path, bool createDirectory)
    {
        try
        {
            if (createDirectory)
            {
                // A freshly picked output folder does not exist until the first capture saves
                // into it; a file manager reports that as an error, so it is made here instead.
                Directory.CreateDirectory(path);
            }

            // UseShellExecute must be true for a URL or folder to reach its registered handler;
            // with false, Process.Start would try to run the path as a program.
            if (OperatingSystem.IsWindows())
            {
                // The shell opens whatever the path is filed as — a browser, a file manager
                // or an application — so one mechanism serves all three public methods.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            }
            else
            {
                // Elsewhere xdg-open picks the handler; ArgumentList passes the path as one
                // argument, so spaces in it need no quoting.
                Process.Start(new ProcessStartInfo("xdg-open")
                {
                    ArgumentList = { path },
                    UseShellExecute = false,
                })?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a missing xdg-open, ends here as a warning, so callers never
            // see an exception.
            logger.LogWarning(ex, "Could not open {Path}", path);
        }
    }
}
