/*
 * Code-behind for the device files page: it connects the page's lists to the view model, so files
 * dropped on the page are pushed to the device and rows dragged off a list are pulled to the PC.
 * Selection, tap and key events are also forwarded. Drag-out is a small state machine shared by
 * three tunnel pointer handlers. A left press on a row is remembered, a move past the threshold
 * starts DragOutAsync once, and a release clears the press. DragOutAsync pulls the files before
 * starting the native drag, and starts it only if that same press is still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Desktop.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class FilesPage : UserControl
{
    /// <summary>
    /// A move under 4 pixels on both axes counts as a click. For example, 3 px right and 2 px down
    /// stays a click, while 5 px right starts a drag.
    /// </summary>
    private const double DragThresholdPixels = 4;

    private readonly FilesPageViewModel _viewModel;

    // State for native drag-out (pull files to the PC by dragging a row off the list).
    private ListBox? _dragSource;
    private PointerPressedEventArgs? _dragPress;
    private bool _dragStarted;

    public FilesPage(FilesPageViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        Loaded += (_, _) => viewModel.OnNavigatedTo();
        Unloaded += (_, _) => viewModel.OnNavigatedFrom();

        FileDropTarget.Attach(this, paths => _ = _viewModel.PushDroppedFilesAsync(paths));

        // Drag rows out of a list to copy them onto the PC. The file list drags the
        // selected names; the result list (search hits) drags the matched path.
        foreach (var list in new[] { FileList, ResultList })
        {
            // Tunnel routing with handledEventsToo lets these handlers see the pointer even when
            // the ListBox handles it for its own selection.
            list.AddHandler(InputElement.PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            list.AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            list.AddHandler(InputElement.PointerReleasedEvent, OnListPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        viewModel.FileOpened += async (_, file) =>
        {
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                await new FileViewerDialog(file, _viewModel.SaveFileAsync).ShowAsync(window);
            }
        };

        FileList.DoubleTapped += (_, _) => _viewModel.OpenFileCommand.TryExecute();
    }

    // ---- Drag-out (pull files from the device to the PC) ----

    private void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Remember a press that landed on a row so a later move can start a native drag.
        var pressedRow = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && e.Source is Visual v
            && v.FindAncestorOfType<ListBoxItem>() is not null;
        // The event args object itself is kept, because DragOutAsync later compares it by
        // reference to tell whether the press is still the current one.
        _dragPress = pressedRow ? e : null;
        _dragStarted = false;
        _dragSource = sender as ListBox;
    }

    private void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        // _dragStarted limits each press to a single drag attempt, however many move events
        // follow.
        if (_dragPress is not { } press || _dragStarted || _dragSource is not { } source)
        {
            return;
        }

        // Mouse released without triggering a drag? Clear the pending press.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _dragPress = null;
            return;
        }

        var here = e.GetPosition(this);
        var from = press.GetPosition(this);
        if (Math.Abs(here.X - from.X) < DragThresholdPixels && Math.Abs(here.Y - from.Y) < DragThresholdPixels)
        {
            return; // still within the click threshold
        }

        _dragStarted = true;
        // Not awaited, so the pull and drag run while pointer events keep arriving.
        DragOutAsync(source, press);
    }

    private void OnListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dragPress = null;
    }

    private async void DragOutAsync(ListBox source, PointerPressedEventArgs trigger)
    {
        IReadOnlyList<string> devicePaths;
        // Any list other than ResultList is treated as the file list.
        if (!ReferenceEquals(source, ResultList))
        {
            // File list: every selected name joined onto the current folder.
            devicePaths = _viewModel.SelectedFiles.Select(file => _viewModel.CurrentPath + file).ToList();
        }
        else if (ResultList.SelectedItem is DeviceSearchHit { IsDirectory: false } hit)
        {
            devicePaths = new[] { hit.Path };
        }
        else
        {
            return;
        }

        if (devicePaths.Count == 0)
        {
            return;
        }

        // Pull the files to the PC first.
        var localPaths = await _viewModel.PullForDragAsync(devicePaths);
        // A release or a new press during the pull replaces or clears _dragPress, so the pulled
        // files are not offered for a drag the user already ended.
        if (localPaths.Count == 0 || !ReferenceEquals(_dragPress, trigger))
        {
            return;
        }

        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return;
        }

        var data = new DataTransfer();
        foreach (var localPath in localPaths)
        {
            // Local paths the storage provider cannot resolve are silently skipped.
            if (await storage.TryGetFileFromPathAsync(localPath) is { } file)
            {
                data.Add(DataTransferItem.CreateFile(file));
            }
        }

        // Skips the drag if the element that was pressed is no longer attached to a top-level
        // window.
        if (data.Items.Count > 0 && TopLevel.GetTopLevel(trigger.Source as Visual) is not null)
        {
            await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy);
        }
    }

    // ---- Device folder tree (left panel) ----

    private void OnDirectorySelected(object? sender, SelectionChangedEventArgs e)
    {
        // Placeholder nodes are ignored, so selecting one leaves the view model's directory
        // unchanged.
        if (DirectoryTree.SelectedItem is DirectoryNode node && !node.IsPlaceholder)
        {
            _viewModel.SelectedDirectory = node;
        }
    }

    // ---- Multi-select sync (ListBox selection -> VM collection) ----

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The view model's collection is rebuilt from scratch on every change rather than patched
        // with the added and removed items.
        _viewModel.SelectedFiles.Clear();
        var selected = FileList.SelectedItems;
        if (selected is not null)
        {
            foreach (var item in selected)
            {
                // Only string items are copied as file names.
                if (item is string name)
                {
                    _viewModel.SelectedFiles.Add(name);
                }
            }
        }

        _viewModel.OnSelectionChanged();
    }

    private void OnResultSelected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection passes null to the view model.
        _viewModel.FollowResult(ResultList.SelectedItem as DeviceSearchHit);
    }

    private void OnResultActivated(object? sender, TappedEventArgs e)
    {
        _viewModel.ShowSelectedFolder();
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            // Delete goes through the command's TryExecute.
            _viewModel.DeleteSelectedFilesCommand.TryExecute();
        }
        else if (e.Key == Key.Escape)
        {
            FileList.UnselectAll();
        }
    }

    private void OnClearSelection(object? sender, RoutedEventArgs e)
    {
        FileList.UnselectAll();
    }
}
