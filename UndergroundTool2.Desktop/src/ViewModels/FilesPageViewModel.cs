using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public partial class FilesPageViewModel : PageViewModelBase
{
    private readonly IAdbService _adbService;
    private readonly IToastService _toastService;
    private readonly IFilePickerService _filePicker;
    private readonly DeviceTextFileEditor _editor;
    private readonly ICloudBridgeService _bridges;

    private const int SearchLimit = 500;
    private int _listVersion;
    private CancellationTokenSource? _listCancellation;

    /// <summary>
    /// Whether the last listing could not be read in full. adb reports an unreadable directory as
    /// an empty one, so the empty listing it returns is not the folder being empty.
    /// </summary>
    private bool _listingRefused;

    /// <summary>Whether the current folder was read at all (<see cref="DeviceListing.Opened"/>).</summary>
    private bool _listingOpened;

    /// <summary>
    /// The result the user asked for while an earlier one was still being opened. Results are
    /// expanded from one listing and taken into the tree in another, so two asked for in quick
    /// turn are followed one at a time; the later supersedes the earlier.
    /// </summary>
    private DeviceSearchHit? _pendingResult;
    private bool _followingResults;

    /// <summary>
    /// Whether the tree's roots are the synthetic set rather than the two the tablet has. The page
    /// outlives a switch between a tablet and the agent, and the roots are built once, so a change
    /// in what the session can reach has to be noticed when the user next comes back.
    /// </summary>
    private bool _rootsAreSynthetic;

    public event EventHandler<DeviceTextFile>? FileOpened;

    public ObservableCollection<DirectoryNode> Roots { get; } = [];
    public ObservableCollection<string> Files { get; } = [];

    /// <summary>The hits of the last search, in the order adb reported them.</summary>
    public ObservableCollection<DeviceSearchHit> Results { get; } = [];

    /// <summary>The files ticked in the grid, fed by the code behind so the view model can act on them.</summary>
    public IList<string> SelectedFiles { get; } = [];

    [ObservableProperty]
    private DirectoryNode? _selectedDirectory;

    [ObservableProperty]
    private string _currentPath = "/";

    [ObservableProperty]
    private string _pathInput = "/";

    [ObservableProperty]
    private string _searchTerm = "";

    /// <summary>Whether the listing holds search results instead of the folder's own files.</summary>
    [ObservableProperty]
    private bool _isShowingResults;

    /// <summary>The highlighted result or file name, kept in step with the grid's selection.</summary>
    [ObservableProperty]
    private string? _selectedFile;

    /// <summary>
    /// Whether this session is served by the agent rather than adb, and so reaches only the synthetic
    /// folders. Shown in the path bar so the narrower tree is not mistaken for a fault.
    /// </summary>
    [ObservableProperty]
    private bool _isSyntheticSession;

    public FilesPageViewModel(
        IDeviceMonitorService monitor,
        IAdbService adbService,
        IDialogService dialogService,
        IUiDispatcher dispatcher,
        IToastService toastService,
        IFilePickerService filePicker,
        DeviceTextFileEditor editor,
        ICloudBridgeService bridges,
        ILogger<FilesPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _adbService = adbService;
        _toastService = toastService;
        _filePicker = filePicker;
        _editor = editor;
        _bridges = bridges;

        // The drag staging is short-lived: whatever an earlier, interrupted drag left behind is
        // removed when the page is created. A file still being read by another application can
        // hold the folder open, and a stale folder is a nuisance rather than a fault.
        try
        {
            if (Directory.Exists(AppPaths.DragStagingDirectory))
            {
                Directory.Delete(AppPaths.DragStagingDirectory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "Could not clear the drag staging folder");
        }
    }

    protected override void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        SearchCommand.NotifyCanExecuteChanged();
        PushFilesCommand.NotifyCanExecuteChanged();
        PullSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedFilesCommand.NotifyCanExecuteChanged();
        OpenFileCommand.NotifyCanExecuteChanged();
        DeleteDirectoryCommand.NotifyCanExecuteChanged();
        CreateDirectoryCommand.NotifyCanExecuteChanged();
        CreateFileCommand.NotifyCanExecuteChanged();
        NavigateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Writes populate the tree and the grid, which both watch the device, so they are reported
    /// rather than left with the user watching a control that has not moved. Reads stay quiet.
    /// </summary>
    protected override void OnBatchSucceeded(string title, string message) =>
        _toastService.ShowSuccess(title, message);

    /// <summary>
    /// Whether the roots already on offer still name what the session can reach. The page outlives a
    /// switch between a tablet and the agent, so the change is read here rather than assumed from
    /// which device is online.
    /// </summary>
    public override void OnNavigatedTo()
    {
        ReadSessionKind();
        // The roots are rebuilt only when the kind of session differs from the one they were built
        // for.
        if (_rootsAreSynthetic != IsSyntheticSession)
        {
            MarkStale();
        }

        base.OnNavigatedTo();
    }

    protected override void OnActiveDeviceChanged() => ReadSessionKind();

    private void ReadSessionKind()
    {
        // False when no device is online or the serial has no bridge.
        IsSyntheticSession = OnlineSerial is { } serial &&
            _bridges.ForSerial(serial)?.Target == CloudSessionTarget.Synthetic;
    }

    // Pull/delete are destructive, so both gate on a selection in addition to the online device.
    private bool CanPull() => CanAct() && SelectedFiles.Count > 0;
    private bool CanOpenFile() => CanAct() && SelectedFiles.Count == 1;
    private bool CanDeleteFiles() => CanAct() && SelectedFiles.Count > 0;
    private bool CanDeleteDirectory() => CanAct() && SelectedDirectory?.Parent != null;

    /// <summary>Re-evaluates selection-dependent commands after the view updates <see cref="SelectedFiles"/>.</summary>
    public void OnSelectionChanged()
    {
        PullSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedFilesCommand.NotifyCanExecuteChanged();
        OpenFileCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedDirectoryChanged(DirectoryNode? value)
    {
        DeleteDirectoryCommand.NotifyCanExecuteChanged();
        // The path check stops a selection made by RevealAsync from listing the folder a second
        // time, since GoToAsync already set CurrentPath.
        if (value != null && value.Path != CurrentPath)
        {
            CurrentPath = value.Path;
            RunSafely(() => LoadFilesAsync(value.Path), "Failed to list files");
        }
    }

    partial void OnCurrentPathChanged(string value) => PathInput = value;

    partial void OnSearchTermChanged(string value) => SearchCommand.NotifyCanExecuteChanged();

    protected override async Task LoadAsync()
    {
        // A search serves the folder it was typed in and is worthless one folder on, so the first
        // load away from the device clears it instead of leaving stale results in the listing.
        DropSearch();
        // With no device online, every piece of listing state is reset so nothing from the last
        // device stays on screen.
        if (OnlineSerial == null)
        {
            Roots.Clear();
            _rootsAreSynthetic = false;
            Files.Clear();
            _listingRefused = false;
            _listingOpened = false;
            Status = string.Empty;
            return;
        }

        // BuildRoots sets CurrentPath, so the listing below opens the default folder of the new
        // session.
        BuildRoots();
        await LoadFilesAsync(CurrentPath);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RefreshAsync()
    {
        SelectedDirectory?.Invalidate(expand: true);
        await LoadFilesAsync(CurrentPath);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task NavigateAsync()
    {
        // Normalised to a leading and trailing slash, because file paths are built by appending a
        // name straight onto CurrentPath.
        var raw = PathInput.Trim();
        if (raw.Length == 0)
        {
            return;
        }

        if (!raw.StartsWith('/'))
        {
            raw = "/" + raw;
        }

        if (!raw.EndsWith('/'))
        {
            raw += "/";
        }

        await GoToAsync(raw);
    }

    private async Task GoToAsync(string path)
    {
        CurrentPath = path;
        await RevealAsync(path);
        await LoadFilesAsync(path);
    }

    private bool CanSearch() => CanAct() && SearchTerm.Trim().Length > 0;

    /// <summary>
    /// Searches the folder on screen. <c>find</c> sees only folders this user may read, so the hits
    /// are whatever the tree would have shown anyway; the search adds reach, not visibility.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        var serial = OnlineSerial!;
        var root = CurrentPath;
        var term = SearchTerm.Trim();

        await BusyAsync(async token =>
        {
            Status = $"Searching {root} for “{term}”…";
            var result = await _adbService.SearchAsync(serial, root, term, SearchLimit, token);
            // Checked again after the call so a cancelled search does not replace the results on
            // screen.
            token.ThrowIfCancellationRequested();

            Results.Clear();
            foreach (var hit in result.Hits)
            {
                Results.Add(hit);
            }

            IsShowingResults = true;
            var count = result.Hits.Count;
            // A limit is passed only when the results were cut short, so the message says how many
            // were shown out of at most SearchLimit.
            int? limit = result.Truncated ? SearchLimit : null;
            Status = (count, result.Refused) switch
            {
                (0, false) => DeviceListingText.NothingMatched(root, term),
                (0, true) => DeviceListingText.SearchRefused(root, term),
                (_, false) => DeviceListingText.Matched(term, count, limit),
                (_, true) => DeviceListingText.SearchPartlyRefused(root, term, count, limit),
            };
        }, "Search failed");
    }

    /// <summary>
    /// Takes the user to a result: its folder is opened with everything in it on show, scrolled to
    /// the hit and highlighted, the same place the tree would have reached it.
    ///
    /// <para>
    /// This is not plain navigation. The result list belongs to the folder the search ran in, so
    /// the listing swaps back to that folder first, and the change re-points the expected listing.
    /// Results are followed one at a time, and a wanted result replaces one that has not started yet.
    /// </para>
    /// </summary>
    public void FollowResult(DeviceSearchHit hit)
    {
        _pendingResult = hit;
        // Only one follower runs at a time; while it runs, a new hit just replaces _pendingResult
        // and is taken up by the running loop.
        if (hit != null && !_followingResults)
        {
            RunSafely(FollowPendingResultAsync, "Failed to open the result");
        }
    }

    private async Task FollowPendingResultAsync()
    {
        _followingResults = true;
        try
        {
            // The loop picks up a hit that arrived while the previous one was being opened; CanAct
            // is checked each turn so following stops once the device can no longer act.
            while (_pendingResult is { } hit && CanAct())
            {
                // Cleared before the await, so a hit set during GoToAsync is kept as the next one
                // rather than lost.
                _pendingResult = null;
                // A hit in the folder already on screen skips the listing and is only highlighted.
                if (hit.Folder != CurrentPath)
                {
                    await GoToAsync(hit.Folder);
                }

                // A directory hit has no row of its own in its parent's file listing, so nothing
                // is highlighted for it.
                SelectedFile = hit.IsDirectory ? null : hit.Name;
            }
        }
        finally
        {
            _followingResults = false;
        }
    }

    /// <summary>
    /// Selecting a folder leaves search mode, so what was clicked is what the listing shows. The
    /// results stay where they are, should the user want them back.
    /// </summary>
    public void ShowSelectedFolder() => IsShowingResults = false;

    [RelayCommand]
    private void ClearSearch()
    {
        DropSearch();
        ReportListing(CurrentPath);
    }

    private void DropSearch()
    {
        SearchTerm = "";
        Results.Clear();
        IsShowingResults = false;
    }

    /// <summary>
    /// Expands the tree along <paramref name="path"/>, loading each level only as far as it goes.
    /// Stops quietly when a segment is missing, which happens when the device reports a path the
    /// directory listings below it do not recognise.
    /// </summary>
    private async Task RevealAsync(string path)
    {
        // Roots and node paths are compared as prefixes, so the target needs a trailing slash:
        // "/sdcard" would otherwise not start with the root "/sdcard/" form.
        var target = path.EndsWith('/') ? path : path + "/";

        // The longest matching root wins, so a synthetic root beside / is used in place of / for
        // paths beneath it; e.g. "/sdcard/x/" prefers a root "/sdcard/" over "/".
        var node = Roots
            .Where(root => target.StartsWith(root.Path, StringComparison.Ordinal))
            .MaxBy(root => root.Path.Length);
        if (node == null)
        {
            return;
        }

        node.IsExpanded = true;
        await node.EnsureChildrenAsync();

        // Only the part below the chosen root is walked; "/a/b/c/" under root "/a/" gives the
        // segments "b" and "c".
        foreach (var segment in target[node.Path.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Placeholders stand for children not loaded yet and are never a match.
            var child = node.Children.FirstOrDefault(candidate => !candidate.IsPlaceholder && candidate.Name == segment);
            if (child == null)
            {
                // The folder exists on the device but the listings adb returns do not name it, so
                // what is selected in the tree no longer says where the listing is looking.
                if (SelectedDirectory is { } stale)
                {
                    stale.IsSelected = false;
                }

                SelectedDirectory = null;
                return;
            }

            node = child;
            node.IsExpanded = true;
            await node.EnsureChildrenAsync();
        }

        // Reached only when every segment was found, so the tree selection matches the path
        // exactly. The tree keeps every row whose IsSelected is set, so the one selected before
        // is let go first; left selected, it takes over once this one leaves the tree.
        if (SelectedDirectory is { } previous && previous != node)
        {
            previous.IsSelected = false;
        }

        node.IsSelected = true;
        SelectedDirectory = node;
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task PushFilesAsync()
    {
        var picked = await _filePicker.PickFilesAsync("Select files to push…", allowMultiple: true);
        if (picked.Count == 0)
        {
            return;
        }

        await PushAsync(picked.Paths);
    }

    /// <summary>Files dropped onto the grid are pushed to the folder on screen, like the picker.</summary>
    public Task PushDroppedFilesAsync(IEnumerable<string> files) => PushAsync(files.ToArray());

    private async Task PushAsync(IReadOnlyList<string> files)
    {
        var serial = OnlineSerial;
        if (serial == null)
        {
            return;
        }

        // Named directly rather than resolving the current device inside each iteration; the
        // device-scoped filter cancels all of this if the device disconnects mid-run.
        var target = CurrentPath;

        await RunBatchAsync(
            files,
            actionName: "Push",
            activeVerb: "Pushing",
            displayName: Path.GetFileName,
            run: (file, token) => _adbService.PushAsync(serial, file, target, cancellationToken: token),
            completionMessage: count => $"{count} file{(count == 1 ? "" : "s")} pushed to {target}");

        // Relisted after the batch whether or not every push succeeded, so the grid shows what
        // reached the device.
        await LoadFilesAsync(target);
    }

    /// <summary>
    /// Pulls device files into a private staging folder so a drag can carry files that exist on
    /// the tablet rather than on this disk. Returns the local paths, which the drag source then
    /// offers as an ordinary dialog would.
    /// </summary>
    public async Task<IReadOnlyList<string>> PullForDragAsync(IReadOnlyList<string> devicePaths)
    {
        var serial = OnlineSerial;
        if (serial == null || devicePaths.Count == 0)
        {
            return [];
        }

        var staging = CreateStagingDirectory();
        if (staging == null)
        {
            return [];
        }

        Status = $"Pulling {devicePaths.Count} file{(devicePaths.Count == 1 ? "" : "s")} for the drag…";
        var local = new List<string>(devicePaths.Count);
        try
        {
            foreach (var devicePath in devicePaths)
            {
                await _adbService.PullAsync(serial, devicePath, staging);

                // `adb pull` recreates the device file's leaf name inside the destination.
                var leaf = devicePath[(devicePath.TrimEnd('/').LastIndexOf('/') + 1)..].TrimEnd('/');
                var localPath = Path.Combine(staging, leaf);
                // Only files that actually landed are offered; a folder or a pull that wrote
                // nothing is left out of the drag.
                if (File.Exists(localPath))
                {
                    local.Add(localPath);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to pull files for a drag");
            // The files pulled before the failure are not the selection, so nothing is dragged.
            local.Clear();
        }

        Status = local.Count == 0 ? "Could not prepare the drag" : $"{local.Count} file{(local.Count == 1 ? "" : "s")} ready · drop to copy";
        return local;
    }

    /// <summary>
    /// A fresh folder per drag. Reusing one folder would let a file still held open by the drop
    /// target cancel the next drag; a unique folder simply leaves the previous one for cleanup.
    /// </summary>
    private string? CreateStagingDirectory()
    {
        // A GUID in "N" format gives a new, unique folder name on every drag.
        var path = Path.Combine(AppPaths.DragStagingDirectory, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogWarning(ex, "Could not create a drag staging folder");
            return null;
        }
    }

    /// <summary>
    /// Reports what the last listing amounts to. An empty listing is only reported as an empty
    /// folder when the listing was read in full, otherwise it is reported as a refusal.
    /// </summary>
    private void ReportListing(string path)
    {
        if (!_listingRefused)
        {
            Status = DeviceListingText.Listed(path, Files.Count);
        }
        else if (_listingOpened)
        {
            Status = DeviceListingText.PartlyRefused(path, Files.Count);
        }
        else
        {
            // The explanation is specific to the one session the agent serves, so it is added
            // there and nowhere else: a tablet's refusal still means one folder among many.
            Status = DeviceListingText.Refused(path)
                + (IsSyntheticSession
                    ? " This session is served by the agent, which can reach only the folders the tree offers next to /."
                    : "");
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenFile))]
    private async Task OpenFileAsync()
    {
        var serial = OnlineSerial!;
        // CurrentPath always ends with '/', so concatenation gives a full device path.
        var path = CurrentPath + SelectedFiles[0];
        await BusyAsync(async token =>
        {
            var file = await _editor.OpenAsync(serial, path, token);
            FileOpened?.Invoke(this, file);
        }, "Failed to open file");
    }

    /// <summary>
    /// Saves an opened file. The outcome says whether anything reached the device, so the caller
    /// can keep the work on screen when the device refused the write.
    /// </summary>
    public async Task<SaveOutcome> SaveFileAsync(DeviceTextFile file, string text, bool overwrite)
    {
        var created = file.IsNew;
        SaveOutcome outcome;
        try
        {
            outcome = await _editor.SaveAsync(file, text, overwrite, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to save {Path}", file.Path);
            // Rethrown after logging so the caller can keep the unsaved text.
            throw;
        }

        // A file created from here only reaches the listing once a listing of its folder runs.
        // Only when the folder on screen is the one that was saved into, and that device is still
        // in charge; otherwise it simply shows up in its folder's next listing.
        var folder = file.Path[..(file.Path.LastIndexOf('/') + 1)];
        if (outcome == SaveOutcome.Saved && created && folder == CurrentPath && file.Serial == OnlineSerial)
        {
            await LoadFilesAsync(folder);
        }

        return outcome;
    }

    [RelayCommand(CanExecute = nameof(CanPull))]
    private async Task PullSelectedAsync()
    {
        var serial = OnlineSerial!;
        // Copied before the picker awaits, because a new listing may clear SelectedFiles
        // meanwhile.
        var selected = SelectedFiles.ToList();

        // One folder is chosen for the batch rather than one per file, so there is nothing to
        // collide and a single confirmation covers all of them.
        var picked = await _filePicker.PickFolderAsync("Choose where to save the files");
        if (picked is not { } destination)
        {
            return;
        }

        // Captured before the batch so every file is pulled from the folder that was selected,
        // even if the user navigates during the run.
        var source = CurrentPath;
        await RunBatchAsync(
            selected,
            actionName: "Pull",
            activeVerb: "Pulling",
            displayName: file => file,
            run: (file, token) => _adbService.PullAsync(serial, source + file, destination, cancellationToken: token),
            completionMessage: count => $"{count} file{(count == 1 ? "" : "s")} saved to {destination}");
    }

    [RelayCommand(CanExecute = nameof(CanDeleteFiles))]
    private async Task DeleteSelectedFilesAsync()
    {
        var serial = OnlineSerial!;
        var selected = SelectedFiles.ToList();
        var message = selected.Count == 1
            ? "This will permanently delete 1 file. Are you sure?"
            : $"This will permanently delete {selected.Count} files. Are you sure?";
        if (!await DialogService.ConfirmAsync("Warning", message, "Yes", "No"))
        {
            return;
        }

        // Captured for the same reason; the refresh afterwards lists the folder the files were
        // deleted from.
        var directory = CurrentPath;
        await RunBatchAsync(
            selected,
            actionName: "Delete",
            activeVerb: "Removing",
            displayName: file => file,
            run: (file, token) => _adbService.DeleteFileAsync(serial, directory + file, token),
            completionMessage: count => $"{count} file{(count == 1 ? "" : "s")} removed.");

        await LoadFilesAsync(directory);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteDirectory))]
    private async Task DeleteDirectoryAsync()
    {
        var serial = OnlineSerial!;
        var node = SelectedDirectory!;

        if (!await DialogService.ConfirmAsync("Warning", $"This will permanently delete the folder {node.Path} and everything in it. Are you sure?", "Yes", "No"))
        {
            return;
        }

        // Set only inside the busy body, so a failed or cancelled delete leaves the tree as it
        // was.
        var removed = false;
        await BusyAsync(async token =>
        {
            await _adbService.DeleteDirectoryAsync(serial, node.Path, token);
            removed = true;
            _toastService.ShowSuccess("Delete", $"{node.Path} removed.");
        }, "Failed to remove folder");

        if (removed)
        {
            // The root has no parent; deleting it is already ruled out by CanDeleteDirectory.
            var parent = node.Parent;
            if (parent != null)
            {
                SelectedDirectory = parent;
                parent.Invalidate(expand: true);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task CreateDirectoryAsync()
    {
        var serial = OnlineSerial!;
        var name = await DialogService.PromptAsync("New folder", $"Create a folder in {CurrentPath}", "");
        if (name == null)
        {
            return;
        }

        var directory = CurrentPath;
        await BusyAsync(async token =>
        {
            // A false result means the folder was already there, which is reported as a warning
            // rather than a failure.
            if (!await _adbService.CreateDirectoryAsync(serial, directory + name, token))
            {
                _toastService.ShowWarning("New folder", $"{name} already exists.");
                return;
            }

            _toastService.ShowSuccess("New folder", $"{name} created.");
            // The tree's children are reloaded so the new folder shows up under the selected one.
            SelectedDirectory?.Invalidate(expand: true);
        }, "Failed to create folder");
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task CreateFileAsync()
    {
        var serial = OnlineSerial!;
        var name = await DialogService.PromptAsync("New file", $"Create a file in {CurrentPath}. Give its full name, for example config.json.", "");
        if (name == null)
        {
            return;
        }

        if (!DeviceTextFileEditor.IsValidName(name))
        {
            _toastService.ShowWarning("New file", DeviceFileText.InvalidName);
            return;
        }

        var path = CurrentPath + name;
        await BusyAsync(async token =>
        {
            // The editor does not know what the device holds, so an existing file is reported
            // rather than overwritten: opening one and saving is how an overwrite happens.
            if (await _adbService.GetFileStateAsync(serial, path, token) != null)
            {
                _toastService.ShowWarning("New file", $"{name} already exists.");
                return;
            }

            FileOpened?.Invoke(this, DeviceTextFileEditor.CreateNew(serial, path));
        }, "Failed to create file");
    }

    private void BuildRoots()
    {
        Roots.Clear();
        _rootsAreSynthetic = IsSyntheticSession;
        // / is always the first root, and starts expanded so its top level loads at once.
        var rootNode = new DirectoryNode("/", null, LoadChildrenAsync) { IsExpanded = true };
        Roots.Add(rootNode);

        // The synthetic roots are added beside / rather than instead of it.
        DirectoryNode? syntheticDefault = null;
        if (IsSyntheticSession)
        {
            foreach (var synthetic in SyntheticFileRoots.All)
            {
                var root = new DirectoryNode(synthetic, null, LoadChildrenAsync, synthetic);
                Roots.Add(root);
                if (synthetic == SyntheticFileRoots.Landing)
                {
                    syntheticDefault = root;
                }
            }
        }

        // The agent's own folder is where the page opens when the session has one.
        var selected = syntheticDefault ?? rootNode;
        CurrentPath = selected.Path;
        selected.IsSelected = true;
        SelectedDirectory = selected;
    }

    private async Task LoadChildrenAsync(DirectoryNode node)
    {
        var serial = OnlineSerial;
        if (serial == null)
        {
            // With no device the node falls back to unloaded, so it can load when a device
            // returns.
            node.Invalidate(expand: false);
            return;
        }

        try
        {
            var subdirs = await _adbService.ListDirectoriesAsync(serial, node.Path);
            // Children are cleared only after the listing succeeds, so a failure leaves the
            // placeholder for a retry.
            node.Children.Clear();
            foreach (var sub in subdirs.Entries)
            {
                node.Children.Add(new DirectoryNode(sub, node, LoadChildrenAsync));
            }
        }
        catch (Exception ex)
        {
            // Drop back to an unloaded placeholder so the next expansion can retry; the
            // file-listing state already explains an inaccessible directory to the user.
            Logger.LogWarning(ex, "Failed to list directories under {Path}", node.Path);
            node.Invalidate(expand: false);
        }
    }

    private async Task LoadFilesAsync(string path)
    {
        var serial = OnlineSerial;
        if (serial == null)
        {
            return;
        }

        // Navigation issues a new listing per level, faster than a device answers. Only the
        // latest request is allowed to update the view, so a slow, superseded response can
        // no longer overwrite the result of a later one.
        var cts = new CancellationTokenSource();
        // Swapping the source atomically and cancelling the one it replaces means at most one
        // listing runs against the device at a time; each listing owns its source until the next
        // call takes it over.
        var previous = Interlocked.Exchange(ref _listCancellation, cts);
        previous?.Cancel();
        previous?.Dispose();
        // The version is read back after the await, so a response that arrives after a newer
        // request was issued is dropped even if it ignored cancellation.
        var version = ++_listVersion;

        try
        {
            var listing = await _adbService.ListFilesAsync(serial, path.TrimEnd('/'), cts.Token);
            // Compared before touching Files, so a superseded listing never clears or fills the
            // grid.
            if (version != _listVersion)
            {
                return;
            }

            Files.Clear();
            foreach (var file in listing.Entries)
            {
                Files.Add(file);
            }

            // The rows were replaced, so the selection the view reported no longer applies.
            SelectedFiles.Clear();
            OnSelectionChanged();

            // Both flags are set before ReportListing runs, because it reads them to tell an empty
            // folder from a refused one.
            _listingRefused = listing.Refused;
            _listingOpened = listing.Opened;
            ReportListing(path);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer request; that one owns the view from here.
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to list files in {Path}", path);
            // The rows still on show are the folder before's, and would be acted on as this one's.
            if (version == _listVersion)
            {
                Files.Clear();
                SelectedFiles.Clear();
                OnSelectionChanged();
            }

            Status = $"Could not read {path}";
        }
    }
}
