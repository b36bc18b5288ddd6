/*
 * Defines small view-model types for a device screen: a name/value property record that exports to
 * tab-separated text, a lazily loaded directory tree node, and a cloud group choice. Each
 * directory node starts with a "Loading…" placeholder child, and expanding it starts its loader
 * once; Invalidate clears that cached load so the next expansion reloads.
 */
using System.Collections.ObjectModel;
using System.Text;
using AdvancedSharpAdbClient.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UndergroundTool2.Desktop.ViewModels;

public sealed record DeviceProperty(string Name, string Value)
{
    /// <summary>
    /// Tab-separated "Name    Value" lines.
    /// </summary>
    public static string ToTabSeparated(IEnumerable<DeviceProperty> properties)
    {
        var sb = new StringBuilder();
        foreach (var p in properties)
            sb.Append(p.Name).Append('\t').AppendLine(p.Value);
        return sb.ToString();
    }
}

public partial class DirectoryNode : ObservableObject
{
    /// <summary>
    /// Called with this node to populate it; when null the node never loads anything.
    /// </summary>
    private readonly Func<DirectoryNode, Task>? _loadChildren;
    /// <summary>
    /// Cached load task, so repeated expansions share one load until Invalidate resets it.
    /// </summary>
    private Task? _loading;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    public ObservableCollection<DirectoryNode> Children { get; } = [];

    public DirectoryNode(
        string path, DirectoryNode? parent,
        Func<DirectoryNode, Task>? loadChildren, string? name = null)
    {
        // For example, "/sdcard" becomes "/sdcard/" named "sdcard", while "/" trims to empty and
        // is named "/".
        Path = path.EndsWith('/') ? path : path + '/';
        Parent = parent;
        _loadChildren = loadChildren;
        var trimmed = Path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        Name = name ?? (trimmed.Length == 0 ? "/" : trimmed[(slash + 1)..]);
        AddPlaceholder();
    }

    /// <summary>
    /// Placeholder node: no loader, no parent and no children of its own.
    /// </summary>
    private DirectoryNode(string name) => (Path, Name, IsPlaceholder) = ("", name, true);

    public string Path { get; }
    public string Name { get; }
    public DirectoryNode? Parent { get; }
    public bool IsPlaceholder { get; private init; }

    /// <summary>
    /// With ??=, only the first call runs the loader; later calls return that same task, even a
    /// failed one.
    /// </summary>
    public Task EnsureChildrenAsync() => _loadChildren is null
        ? Task.CompletedTask
        : _loading ??= _loadChildren(this);

    public void Invalidate(bool expand = true)
    {
        _loading = null;
        Children.Clear();
        AddPlaceholder();
        if (expand && IsExpanded)
            _ = EnsureChildrenAsync();
    }

    private void AddPlaceholder() => Children.Add(new DirectoryNode("Loading…"));

    partial void OnIsExpandedChanged(bool value)
    {
        if (value) _ = EnsureChildrenAsync();
    }
}

/// <summary>
/// A null GroupId marks the ungrouped choice.
/// </summary>
public sealed record CloudGroupChoice(Guid? GroupId, string Name)
{
    public static CloudGroupChoice Ungrouped { get; } = new(null, "Ungrouped");
}
