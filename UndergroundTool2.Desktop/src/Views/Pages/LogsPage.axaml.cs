using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class LogsPage : UserControl
{
    private readonly LogsPageViewModel _viewModel;

    public LogsPage(LogsPageViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model's navigation hooks follow the page entering and leaving the visual tree,
        // so they can run more than once.
        Loaded += (_, _) => viewModel.OnNavigatedTo();
        Unloaded += (_, _) => viewModel.OnNavigatedFrom();

        // Tunnelled and handledEventsToo, so the list's own pointer handling can't hide the
        // presses that drive select-by-drag.
        LogList.AddHandler(PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel, true);
        LogList.AddHandler(PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel, true);
        LogList.AddHandler(PointerReleasedEvent, OnListPointerReleased, RoutingStrategies.Tunnel, true);

        // Each batch of new lines moves the view to the tail while following.
        viewModel.LinesFlushed += (_, _) => FollowTail();

        viewModel.PropertyChanged += (_, e) =>
        {
            // Turning auto-scroll back on jumps straight to the newest line rather than waiting
            // for the next flush.
            if (e.PropertyName == nameof(LogsPageViewModel.IsFollowing)) FollowTail();
        };
    }

    /// <summary>
    /// Holds the list on its newest line while auto-scroll is on.
    ///
    /// The scroll is posted at background priority so the list can lay the new lines out
    /// first. With follow off this does nothing, so the view stays where you left it.
    /// </summary>
    private void FollowTail()
    {
        if (!_viewModel.IsFollowing) return;

        Dispatcher.UIThread.Post(() =>
        {
            // Follow is checked again because it can be turned off between the post and the run.
            if (_viewModel.IsFollowing && LogList.Scroll is ScrollViewer sv) sv.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// -1 means no drag is live; any other value is the row the press landed on.
    /// </summary>
    private int _dragAnchor = -1;

    /// <summary>
    /// Anchors a select-by-drag at the press point. Only a press that starts while the left
    /// button is down and lands on a row counts, so other button presses never start one.
    /// </summary>
    private void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragAnchor = e.GetCurrentPoint(LogList).Properties.IsLeftButtonPressed
            ? RowIndexAt(e.GetPosition(LogList))
            : -1;
    }

    /// <summary>
    /// Carries the range out to the row under the pointer while a left-button drag is live.
    /// Moving over no row leaves the selection as it was.
    /// </summary>
    private void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragAnchor < 0) return;

        // A release that happens outside the list may never reach it, so a move with the left
        // button up ends the drag here instead.
        if (!e.GetCurrentPoint(LogList).Properties.IsLeftButtonPressed)
        {
            _dragAnchor = -1;
            return;
        }

        var index = RowIndexAt(e.GetPosition(LogList));
        if (index < 0) return;

        // The batch makes the clear and reselect raise one SelectionChanged, so SelectedLines is
        // rebuilt once per move and is never seen briefly empty mid-drag.
        LogList.Selection.BeginBatchUpdate();
        LogList.Selection.Clear();
        // Min and Max let the drag run upward as well as down: anchor 7 with the pointer on row 3
        // selects rows 3 through 7.
        LogList.Selection.SelectRange(Math.Min(_dragAnchor, index), Math.Max(_dragAnchor, index));
        LogList.Selection.EndBatchUpdate();
    }

    private void OnListPointerReleased(object? sender, PointerReleasedEventArgs e) => _dragAnchor = -1;

    /// <summary>
    /// Escape drops the selection; Ctrl+A takes it all, but only once keyboard focus is inside
    /// the list, so Ctrl+A typed elsewhere keeps meaning select-all-in-page.
    /// </summary>
    private void OnLogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            LogList.Selection.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            LogList.Selection.SelectAll();
            e.Handled = true;
        }
    }

    private void OnSelectAll(object? sender, RoutedEventArgs e) => LogList.Selection.SelectAll();

    private void OnClearSelection(object? sender, RoutedEventArgs e) => LogList.Selection.Clear();

    /// <summary>
    /// Rebuilds the view model's copy of the selection in row order, so the clipboard text
    /// reads the same way the list does.
    /// </summary>
    private void OnLogSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var lines = _viewModel.Lines;
        _viewModel.SelectedLines.Clear();

        foreach (var index in LogList.Selection.SelectedIndexes)
            if (index >= 0 && index < lines.Count) _viewModel.SelectedLines.Add(lines[index]);
    }

    /// <summary>
    /// Maps a point on the list to its row, or -1 when it landed on no row - the padding
    /// under the last line, or the list empty.
    /// </summary>
    private int RowIndexAt(Avalonia.Point point)
    {
        // Anything that isn't a Visual, including no hit at all, counts as no row.
        if (LogList.InputHitTest(point) is not Avalonia.Visual hit) return -1;

        var item = hit.FindAncestorOfType<ListBoxItem>();
        return item is null ? -1 : LogList.IndexFromContainer(item);
    }
}
