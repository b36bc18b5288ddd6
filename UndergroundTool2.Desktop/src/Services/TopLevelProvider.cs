using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// <see cref="ITopLevelProvider"/> backed by the running Avalonia application.
/// </summary>
/// <remarks>
/// Held by the container as a singleton, so it resolves the window through
/// <see cref="Application.Current"/> rather than capturing one — which would pin
/// the instance taken at startup and return null once that window closed.
/// </remarks>
public sealed class TopLevelProvider : ITopLevelProvider
{
    /// <summary>
    /// Null before the desktop lifetime has a main window and outside a classic desktop lifetime,
    /// so callers must handle it.
    /// </summary>
    public Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
