using Avalonia.Controls;
using Avalonia.Interactivity;
using UndergroundTool2.Core;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Modal shown when an unhandled exception cannot be recovered. It shows the full exception
/// details and has an "Open log folder" affordance.
/// </summary>
public partial class CrashDialog : Window
{
    private readonly IShellService _shellService;

    public CrashDialog(Exception exception, IShellService shellService)
    {
        _shellService = shellService;
        InitializeComponent();
        // ToString includes the exception type, message, stack trace and any inner exceptions, so
        // the log-free view still carries the full chain.
        DetailsBox.Text = exception.ToString();
    }

    /// <summary>
    /// The log directory comes from AppPaths, the same place the header text says the details were
    /// written.
    /// </summary>
    private void OnOpenLogFolder(object? sender, RoutedEventArgs e)
        => _shellService.OpenFolder(AppPaths.LogDirectory);

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
