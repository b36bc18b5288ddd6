/*
 * Copies text to the system clipboard through the main window's clipboard. It returns true once
 * the text is set, and false with a warning log when there is no main window. Exceptions from the
 * clipboard call reach the caller.
 */
using Avalonia.Input.Platform;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Desktop.Services;

public sealed class ClipboardService : IClipboardService
{
    readonly ITopLevelProvider _topLevelProvider;
    readonly ILogger<ClipboardService> _logger;

    public ClipboardService(ITopLevelProvider topLevelProvider, ILogger<ClipboardService> logger)
    {
        _topLevelProvider = topLevelProvider;
        _logger = logger;
    }

    public async Task<bool> SetTextAsync(string text)
    {
        // The clipboard is reached through the main window.
        var clipboard = _topLevelProvider.MainWindow?.Clipboard;
        if (clipboard is null)
        {
            _logger.LogWarning("No window to reach the clipboard through");
            // A false result lets callers tell the user there was no window, without an exception.
            return false;
        }
        await clipboard.SetTextAsync(text);
        return true;
    }
}
