using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Where the guide window should move to.
/// </summary>
/// <param name="Chapter">The chapter to show.</param>
/// <param name="Anchor">A section inside it, or nothing for the top of the page.</param>
public sealed record GuideShown(GuideChapter Chapter, string? Anchor);

/// <summary>
/// One row of the guide's table of contents or of its search results.
/// </summary>
/// <param name="Title">What the row is called.</param>
/// <param name="Detail">
/// For a search result, the passage it was found in; for a contents row, nothing.
/// </param>
/// <param name="IsHeading">True for a section inside a chapter rather than a chapter itself.</param>
/// <param name="IsActive">True for the chapter that is open now.</param>
/// <param name="Open">What to do to open the row.</param>
public sealed record GuideSidebarRow(
    string Title,
    string? Detail,
    bool IsHeading,
    bool IsActive,
    ICommand Open);

/// <summary>
/// The reader's window over <see cref="GuideCatalog"/> — a table of contents and a search box
/// next to whichever chapter is open.
/// </summary>
public sealed partial class GuideWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>How many search hits are listed.</summary>
    private const int MaxResults = 30;

    private static readonly FilePickerFileType MarkdownFiles =
        new("Markdown") { Patterns = ["*.md"], MimeTypes = ["text/markdown"] };

    private readonly GuideCatalog _catalog;
    private readonly MainWindowViewModel _shellViewModel;
    private readonly IShellService _shellService;
    private readonly IClipboardService _clipboard;
    private readonly IToastService _toasts;
    private readonly IFilePickerService _filePicker;
    private readonly ILogger<GuideWindowViewModel> _logger;

    private GuideChapter _chapter;

    /// <summary>
    /// The search text; the results are rebuilt whenever it changes.
    /// </summary>
    [ObservableProperty] private string _query = "";

    /// <summary>
    /// True while the guide is being saved, so the save command cannot run twice at once.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveGuideCommand))]
    private bool _isSaving;

    /// <summary>The visible chapters, with the open chapter's sections under it.</summary>
    public ObservableCollection<GuideSidebarRow> Contents { get; } = [];

    /// <summary>The search results, best first.</summary>
    public ObservableCollection<GuideSidebarRow> Results { get; } = [];

    /// <summary>Wires the guide to the pieces it needs.</summary>
    public GuideWindowViewModel(
        GuideCatalog catalog,
        MainWindowViewModel shellViewModel,
        IShellService shellService,
        IClipboardService clipboard,
        IToastService toasts,
        IFilePickerService filePicker,
        ILogger<GuideWindowViewModel> logger)
    {
        _catalog = catalog;
        _shellViewModel = shellViewModel;
        _shellService = shellService;
        _clipboard = clipboard;
        _toasts = toasts;
        _filePicker = filePicker;
        _logger = logger;
        _chapter = catalog.GettingStarted;

        _shellViewModel.PropertyChanged += OnShellChanged;
    }

    /// <summary>Raised whenever the window should move to another chapter or section.</summary>
    public event EventHandler<GuideShown>? Shown;

    /// <summary>True while the box holds anything.</summary>
    public bool IsSearching => Query.Trim().Length > 0;

    /// <summary>True when the search found something.</summary>
    public bool HasResults => Results.Count > 0;

    /// <summary>True while the app's Service-mode switch is on.</summary>
    private bool ServiceMode => _shellViewModel.IsServiceModeActive;

    /// <summary>Opens a chapter, optionally scrolled to one of its sections.</summary>
    /// <param name="chapterId">The chapter's identifier; falls back to the top of the guide.</param>
    /// <param name="anchor">A section's identifier; nothing scrolls to the top.</param>
    /// <remarks>
    /// Reopening a chapter that is already showing without naming a section does nothing.
    /// </remarks>
    public void Open(string? chapterId, string? anchor)
    {
        var chapter = chapterId is null ? null : _catalog.Find(chapterId, ServiceMode);
        // An unknown or missing chapter id falls back to the top of the guide rather than leaving
        // the window where it was.
        chapter ??= _catalog.GettingStarted;

        // With an anchor the call goes through even for the open chapter, so a link to a section
        // on the same page still scrolls.
        if (anchor is null && IsShowing(chapter))
        {
            return;
        }

        Show(chapter, anchor);
    }

    /// <summary>Opens the chapter a page's help button points to.</summary>
    public void OpenPage(string page)
    {
        var chapter = _catalog.ForPage(page, ServiceMode);

        if (IsShowing(chapter))
        {
            return;
        }

        Show(chapter, anchor: null);
    }

    /// <summary>
    /// An empty contents list means the sidebar was never built, so the first open counts as a new
    /// chapter even though the field already holds the starting chapter.
    /// </summary>
    private bool IsShowing(GuideChapter chapter) =>
        ReferenceEquals(chapter, _chapter) && Contents.Count > 0;

    /// <summary>Follows a link in the article.</summary>
    /// <remarks>
    /// Web links open in the browser; other links move inside the guide. A link whose target
    /// is missing from the catalog is written to the log and does nothing.
    /// </remarks>
    public void FollowLink(string href)
    {
        if (GuideCatalog.IsWebLink(href))
        {
            _shellService.OpenUrl(href);
            return;
        }

        // Relative links are resolved against the open chapter and the current mode, so a
        // service-only target yields nothing once the mode is off.
        var target = _catalog.Resolve(href, _chapter, ServiceMode);

        if (target is not null)
        {
            Show(target.Chapter, target.Anchor);
            return;
        }

        _logger.LogWarning("The guide has no target for the link {Href} in {Chapter}", href, _chapter.Id);
    }

    /// <summary>Copies a block of code to the clipboard.</summary>
    public async Task CopyAsync(string code)
    {
        try
        {
            // Only a confirmed copy gets a success message; a false result passes silently.
            if (await _clipboard.SetTextAsync(code))
            {
                _toasts.ShowSuccess("Copied", "Code copied to the clipboard.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not copy a code block from the guide");
            _toasts.ShowWarning("Not copied", ex.Message);
        }
    }

    /// <summary>
    /// True while no save is in flight.
    /// </summary>
    private bool CanSave() => !IsSaving;

    /// <summary>
    /// Asks where to put the user guide, then writes it there as one Markdown file.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveGuideAsync()
    {
        // The name is worked out before the try so that the failure log can name the file.
        var suggestedName = GuideExport.GuideFileName(AppInfo.Version);

        // Set before the picker opens, so the command stays disabled for as long as the dialog is
        // up.
        IsSaving = true;

        try
        {
            var markdown = GuideExport.Guide(_catalog, ServiceMode);
            var saved = await _filePicker.SaveFileAsync("Save the user guide", suggestedName, MarkdownFiles, markdown);

            // A null result means the picker was cancelled, which gets no message.
            if (saved is not null)
            {
                _toasts.ShowSuccess("Guide saved", saved);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save {Name}", suggestedName);
            _toasts.ShowWarning("Not saved", ex.Message);
        }
        finally
        {
            // Cleared in the finally block so that a failed or cancelled save never leaves the
            // command disabled.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Stops listening to the main window's view model.
    /// </summary>
    public void Dispose()
    {
        // The shell view model outlives this window, and without unsubscribing it would keep this
        // object alive and keep rebuilding its lists.
        _shellViewModel.PropertyChanged -= OnShellChanged;
    }

    private void Show(GuideChapter chapter, string? anchor)
    {
        // Checked before the field changes, since afterwards the chapter would always look like
        // the one showing.
        var newChapter = !IsShowing(chapter);
        _chapter = chapter;

        if (newChapter)
        {
            RebuildContents();
        }

        // Raised even when the chapter is unchanged so that the view can still scroll to the
        // anchor.
        Shown?.Invoke(this, new GuideShown(chapter, anchor));
    }

    /// <summary>
    /// Lists the chapters, with the current one's sections opened under it (the sidebar tree).
    /// </summary>
    private void RebuildContents()
    {
        Contents.Clear();

        foreach (var chapter in _catalog.Visible(ServiceMode))
        {
            // Compared by reference, so the catalog must hand out the same chapter objects each
            // time for the active row and its sections to appear.
            var current = ReferenceEquals(chapter, _chapter);

            Contents.Add(new GuideSidebarRow(
                chapter.Title,
                Detail: null,
                IsHeading: false,
                IsActive: current,
                Open: new RelayCommand(() => Show(chapter, anchor: null))));

            if (!current)
            {
                continue;
            }

            // Only second-level headings go in the sidebar; deeper sections are reached through
            // links or search.
            foreach (var heading in chapter.Headings.Where(heading => heading.Level == 2))
            {
                Contents.Add(new GuideSidebarRow(
                    heading.Text,
                    Detail: null,
                    IsHeading: true,
                    IsActive: false,
                    Open: new RelayCommand(() => Show(chapter, heading.Anchor))));
            }
        }
    }

    private void Search()
    {
        Results.Clear();

        // The result list is capped at MaxResults, so hits past the thirtieth are never shown.
        foreach (var result in GuideSearch.Search(_catalog, ServiceMode, Query).Take(MaxResults))
        {
            Results.Add(new GuideSidebarRow(
                result.Title,
                result.Snippet,
                IsHeading: false,
                IsActive: false,
                Open: new RelayCommand(() => Show(result.Chapter, result.Anchor))));
        }

        // The collection's own notifications do not cover this computed property, so it is raised
        // by hand after every rebuild.
        OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// When Service mode changes, leaves a service-only chapter once the mode is off, or else
    /// rebuilds the contents, and reruns the search either way.
    /// </summary>
    private void OnShellChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(MainWindowViewModel.IsServiceModeActive))
        {
            return;
        }

        // Leaving a service-only chapter goes through Show, which rebuilds the contents itself
        // because the chapter changes.
        if (_chapter.ServiceOnly && !ServiceMode)
        {
            Show(_catalog.GettingStarted, anchor: null);
        }
        else
        {
            // The same chapter stays open, but the visible chapter list depends on the mode and
            // must be rebuilt.
            RebuildContents();
        }

        // Search results are filtered by mode too, so they are refreshed on every switch.
        Search();
    }

    partial void OnQueryChanged(string value)
    {
        Search();
        OnPropertyChanged(nameof(IsSearching));
    }
}
