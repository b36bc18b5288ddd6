using Avalonia.Media;

namespace UndergroundTool2.Desktop.Controls;

/// <summary>Font families the views name from code and markup.</summary>
public static class Fonts
{
    /// <summary>A fixed-width face for device text: the first of these installed is used.</summary>
    public static FontFamily Monospace { get; } = new("Cascadia Mono,Consolas,DejaVu Sans Mono,Liberation Mono,monospace");
}
