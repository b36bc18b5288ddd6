using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.UI.Windowing;
using UndergroundTool2.Desktop.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// The user guide. One window serves every chapter.
/// </summary>
public partial class GuideWindow : FAAppWindow
{
    private const double HeadingGap = 12;

    public GuideWindow(GuideWindowViewModel viewModel)
    {
        // ViewModel is set before InitializeComponent, and DataContext after it.
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;

        // The title bar is made transparent; the window's own background then
        // spans the title bar.
        TitleBar.BackgroundColor = Colors.Transparent;
        TitleBar.InactiveBackgroundColor = Colors.Transparent;

        viewModel.Shown += (_, shown) => Draw(shown);
        Chapter.LinkClicked += (_, href) => viewModel.FollowLink(href);
        Chapter.CopyRequested += (_, code) => _ = viewModel.CopyAsync(code);
        // The view model is disposed here, so each view model serves one window.
        Closed += (_, _) => viewModel.Dispose();
    }

    public GuideWindowViewModel ViewModel { get; }

    /// <summary>
    /// Renders a requested guide view. Deferred to the dispatcher's loaded
    /// priority because the anchors a deep link names do not exist yet –
    /// the chapter is laid out on the same pass.
    /// </summary>
    private void Draw(GuideShown shown)
    {
        Chapter.Show(shown.Chapter.Document);
        // The scroll runs after Show lays out the chapter, so FindAnchor can see the new headings.
        Dispatcher.UIThread.Post(() => ScrollTo(shown.Anchor), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Scrolls the named section heading to the top of the chapter.
    /// A fragment that names no section leaves the reader at the top of the chapter.
    /// </summary>
    private void ScrollTo(string? anchor)
    {
        // Chapter.Margin.Top is added because the heading's position is measured inside Chapter,
        // while the scroller's offset counts from its own top, above that margin. HeadingGap
        // leaves 12 units above the heading; a heading at Y=100 under the top margin of 8 gives an
        // offset of 96. Math.Max keeps a heading near the top from giving a negative offset.
        var offset = anchor is not null
            && Chapter.FindAnchor(anchor) is { } heading
            && heading.TranslatePoint(default, Chapter) is { } position
                ? Math.Max(0, Chapter.Margin.Top + position.Y - HeadingGap)
                : 0;

        Scroller.Offset = new Vector(0, offset);
    }
}
