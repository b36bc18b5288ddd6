using System;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;

namespace UndergroundTool2.Desktop.Services;

/// <summary>Owns the at-most-one guide window and brings it forward for a topic.</summary>
public sealed class GuideWindowService
{
    private readonly Func<GuideCatalog> _catalog;
    private readonly MainWindowViewModel _shellViewModel;
    private readonly IShellService _shellService;
    private readonly IClipboardService _clipboard;
    private readonly FilePickerService _filePicker;
    private readonly ITopLevelProvider _topLevelProvider;
    private readonly ILoggerFactory _loggerFactory;

    private GuideWindow? _window;

    public GuideWindowService(
        Func<GuideCatalog> catalog,
        MainWindowViewModel shellViewModel,
        IShellService shellService,
        IClipboardService clipboard,
        FilePickerService filePicker,
        ITopLevelProvider topLevelProvider,
        ILoggerFactory loggerFactory)
    {
        _catalog = catalog;
        _shellViewModel = shellViewModel;
        _shellService = shellService;
        _clipboard = clipboard;
        _filePicker = filePicker;
        _topLevelProvider = topLevelProvider;
        _loggerFactory = loggerFactory;
    }

    /// <summary>Opens the guide's home, or brings it forward if it is already open.</summary>
    public void Open()
    {
        // Checked before Bring, which creates the window; only a newly created window is sent to
        // the home page, so an open one keeps its current chapter.
        var wasOpen = _window is not null;
        var window = Bring();
        if (!wasOpen)
        {
            window.ViewModel.Open(null, null);
        }
    }

    /// <summary>Opens chapter <paramref name="chapterId"/>, optionally scrolled to <paramref name="anchor"/>.</summary>
    public void Show(string? chapterId, string? anchor = null) => Bring().ViewModel.Open(chapterId, anchor);

    /// <summary>Opens the guide on <paramref name="page"/>.</summary>
    public void ShowPage(string page) => Bring().ViewModel.OpenPage(page);

    private GuideWindow Bring()
    {
        if (_window is { } existing)
        {
            // Activate alone may not restore a minimized window, so it is returned to normal
            // first.
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return existing;
        }

        // The window does not exist yet when its view model is built, so the toasts and
        // pickers resolve it later through this captured variable.
        GuideWindow? created = null;

        var window = new GuideWindow(new GuideWindowViewModel(
            _catalog(),
            _shellViewModel,
            _shellService,
            _clipboard,
            ToastService.For(() => created),
            _filePicker.For(() => created),
            _loggerFactory.CreateLogger<GuideWindowViewModel>()));

        // Assigned before Show so anything the window triggers while opening can already resolve
        // its parent.
        created = window;
        _window = window;
        // Clearing the field on close lets the next request build a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => _window = null;
        // Ties the guide's lifetime to the main window although the guide is not owned by it.
        UnownedWindows.CloseWithShell(window, _topLevelProvider.MainWindow);
        window.Show();
        return window;
    }
}
