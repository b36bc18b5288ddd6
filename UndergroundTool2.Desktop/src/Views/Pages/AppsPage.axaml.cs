/*
 * Code-behind for a page of installed packages that binds to an AppsPageViewModel, forwards load
 * and unload to its navigation hooks and sends dropped files to its install method. It shows a
 * details dialog when the view model raises AppDetailsReady, and mirrors the list's
 * multi-selection into the view model. Delete runs the uninstall command and Escape clears the
 * selection.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Desktop.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class AppsPage : UserControl
{
    private readonly AppsPageViewModel _viewModel;

    public AppsPage(AppsPageViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        Loaded += delegate { viewModel.OnNavigatedTo(); };
        Unloaded += delegate { viewModel.OnNavigatedFrom(); };
        FileDropTarget.Attach(this, paths => _viewModel.InstallDroppedFilesAsync(paths));

        viewModel.AppDetailsReady += async delegate(object? _, AppDetails details)
        {
            // The dialog needs an owning Window, so when the page has no Window as its top level
            // the details are dropped.
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                await new AppDetailsDialog(details, _viewModel.PermissionChanger).ShowAsync(window);
            }
        };

        PackageList.DoubleTapped += delegate { _viewModel.ViewDetailsCommand.TryExecute(); };
    }

    // Fires when the selection changes; the ViewModel keeps its own copy of it.
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SyncSelection();
    }

    private void SyncSelection()
    {
        // Rebuilding from scratch keeps the copy identical to the list; non-package items are
        // skipped.
        _viewModel.SelectedPackages.Clear();
        foreach (object? item in PackageList.SelectedItems)
        {
            if (item is InstalledPackage package)
            {
                _viewModel.SelectedPackages.Add(package);
            }
        }

        // Called after the copy is filled, so the view model sees the final selection.
        _viewModel.OnSelectionChanged();
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            _viewModel.UninstallSelectedCommand.TryExecute();
        }
        else if (e.Key == Key.Escape)
        {
            ClearSelection();
        }
    }

    private void OnClearSelection(object? sender, RoutedEventArgs e)
    {
        ClearSelection();
    }

    private void ClearSelection()
    {
        PackageList.SelectedItems.Clear();
        // Synced directly so the view model is updated here, not through the list's event.
        SyncSelection();
    }
}
