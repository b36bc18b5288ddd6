/*
 * Shows a property grid bound to an injected view model and copies the grid's selection into the
 * view model after a selection change, select-all, clear or Escape, then notifies it. Page load
 * and unload call the view model's navigation hooks.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class PropertiesPage : UserControl
{
    private readonly PropertiesPageViewModel _viewModel;

    public PropertiesPage(PropertiesPageViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // These handlers run on every load and unload, so re-attaching the page calls the hooks
        // again.
        Loaded += (_, _) => viewModel.OnNavigatedTo();
        Unloaded += (_, _) => viewModel.OnNavigatedFrom();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SyncSelection();
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ClearSelection();
        }
    }

    private void OnSelectAll(object? sender, RoutedEventArgs e)
    {
        PropertyGrid.SelectAll();
        SyncSelection();
    }

    private void OnClearSelection(object? sender, RoutedEventArgs e)
    {
        ClearSelection();
    }

    private void ClearSelection()
    {
        PropertyGrid.SelectedItems.Clear();
        SyncSelection();
    }

    private void SyncSelection()
    {
        // Rebuilt from scratch each time: items that are not DeviceProperty are skipped, and
        // OnSelectionChanged runs only once the list is complete.
        _viewModel.SelectedProperties.Clear();
        foreach (var item in PropertyGrid.SelectedItems)
        {
            if (item is DeviceProperty property)
            {
                _viewModel.SelectedProperties.Add(property);
            }
        }

        _viewModel.OnSelectionChanged();
    }
}
