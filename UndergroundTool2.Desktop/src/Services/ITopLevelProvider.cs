/*
 * Exposes the main Avalonia Window through a get-only property.
 */
using Avalonia.Controls;

namespace UndergroundTool2.Desktop.Services;

public interface ITopLevelProvider
{
    Window MainWindow { get; }
}
