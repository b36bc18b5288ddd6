using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Streams logcat from the device into a scrolling viewer, filters it as it goes by, and
/// saves it, and a bug report, to the output folder.
///
/// Incoming lines are only filtered and enqueued on the reading side; the collection is
/// touched at most ten times a second, a batch of lines per tick rather than one. The
/// collection itself is bounded, so the viewer holds about 5000 lines.
///
/// A bug report is written by the device to a file and then pulled; progress lines are
/// shown in the status while it runs. A bug report is collected by a privileged service
/// on the device that an app cannot start, so it is not offered for a session served by
/// the agent; see <see cref="BugreportTip"/>.
/// </summary>
public partial class LogsPageViewModel : PageViewModelBase, IDisposable
{
    private const int MaxLines = 5000;
    private const int TrimSlack = 500;

    private readonly IAdbService _adbService;
    private readonly IOutputFolderService _outputFolders;
    private readonly IUiDispatcher _dispatcher;
    private readonly ISettingsService _settingsService;
    private readonly IToastService _toastService;
    private readonly IClipboardService _clipboardService;
    private readonly IShellService _shellService;
    private readonly ICloudBridgeService _bridges;

    private readonly ConcurrentQueue<string> _incoming = new();
    private readonly DispatcherTimer _flushTimer;

    private CancellationTokenSource? _streamCts;
    private string? _streamingSerial;
    private bool _bugreportRunning;

    [ObservableProperty]
    private bool _hasSavedLogs;
    [ObservableProperty]
    private bool _hasBugreports;
    [ObservableProperty]
    private bool _isStreaming;
    /// <summary>Whether the session this page is on is served by the agent. Read on arrival.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CaptureBugreportCommand))]
    private bool _isSyntheticSession;

    public IReadOnlyList<string> Buffers { get; } =
        ["", "-b default", "-b radio", "-b events", "-b main", "-b system", "-b crash", "-b all"];

    public ObservableCollection<string> FilterHistory { get; }

    /// <summary>Lines get added in batches, at most ten times a second.</summary>
    public LineBuffer Lines { get; } = new();

    public List<string> SelectedLines { get; } = new();

    [ObservableProperty]
    private string _selectedBuffer = "";
    [ObservableProperty]
    private string _filter = "";
    [ObservableProperty]
    private bool _isFollowing = true;

    /// <summary>
    /// Raised on the UI thread after a flush that added lines, so the view can adjust its
    /// scroll once per batch.
    /// </summary>
    public event EventHandler? LinesFlushed;

    public LogsPageViewModel(IDeviceMonitorService monitor,
                             IAdbService adbService,
                             IOutputFolderService outputFolders,
                             IDialogService dialogService,
                             IUiDispatcher dispatcher,
                             ISettingsService settingsService,
                             IToastService toastService,
                             IClipboardService clipboardService,
                             IShellService shellService,
                             ICloudBridgeService bridges,
                             ILogger<LogsPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _adbService = adbService;
        _clipboardService = clipboardService;
        _outputFolders = outputFolders;
        _dispatcher = dispatcher;
        _settingsService = settingsService;
        _toastService = toastService;
        _shellService = shellService;
        _bridges = bridges;
        FilterHistory = new ObservableCollection<string>();

        // 100 ms gives the ten-a-second cap on collection changes; the timer runs only while
        // streaming.
        _flushTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _flushTimer.Tick += (_, _) =>
        {
            // Flush before reporting so the count in the status includes this batch.
            FlushIncoming();
            ReportStream();
        };
    }

    protected override void NotifyCommands()
    {
        StartStreamCommand.NotifyCanExecuteChanged();
        StopStreamCommand.NotifyCanExecuteChanged();
        SaveLogcatCommand.NotifyCanExecuteChanged();
        ClearDeviceLogCommand.NotifyCanExecuteChanged();
        CaptureBugreportCommand.NotifyCanExecuteChanged();
        OpenLogFolderCommand.NotifyCanExecuteChanged();
        OpenBugreportFolderCommand.NotifyCanExecuteChanged();
    }

    public override void OnNavigatedTo()
    {
        // Read before the base navigation so commands and tips see the right session kind on
        // arrival.
        ReadSessionKind();
        base.OnNavigatedTo();
    }

    /// <summary>
    /// Re-reads the session kind, and stops a running stream that was started against a
    /// serial other than the one now online.
    /// </summary>
    protected override void OnActiveDeviceChanged()
    {
        ReadSessionKind();
        // A stream runs against the serial it was started with; when another device becomes active
        // it is stopped rather than left reading from the old one.
        if (IsStreaming && _streamingSerial != OnlineSerial)
        {
            StopStream();
        }
    }

    private void ReadSessionKind()
    {
        string? serial = OnlineSerial;
        // False when no device is online or no bridge is registered for the serial.
        IsSyntheticSession = serial is not null
                             && _bridges.ForSerial(serial)?.Target == CloudSessionTarget.Synthetic;
    }

    // ---- Property changes -------------------------------------------------------------

    partial void OnHasSavedLogsChanged(bool value) => OpenLogFolderCommand.NotifyCanExecuteChanged();

    partial void OnHasBugreportsChanged(bool value) => OpenBugreportFolderCommand.NotifyCanExecuteChanged();

    partial void OnIsStreamingChanged(bool value) => NotifyCommands();

    partial void OnIsSyntheticSessionChanged(bool value)
    {
        OnPropertyChanged(nameof(LogGroupLabel));
        OnPropertyChanged(nameof(StreamTip));
        OnPropertyChanged(nameof(SaveTip));
        OnPropertyChanged(nameof(BugreportTip));
    }

    // ---- What a synthetic session's help says ----------------------------------------

    public string LogGroupLabel => IsSyntheticSession ? "AGENT LOG" : "DEVICE LOG";

    public string StreamTip => IsSyntheticSession
        ? "Stream the agent's own log from the device"
        : "Stream logcat from the device";

    public string SaveTip => IsSyntheticSession
        ? "Write the agent's own log to a file"
        : "Write the device's logcat to a file";

    public string BugreportTip => IsSyntheticSession
        ? "This session is served by the agent, which is an ordinary app, and a bug report "
          + "is collected by a privileged service on the device that an app cannot start. "
          + "Capturing one needs a session over the device's own adb, or someone at the device."
        : "Capture a full Android bug report from the device";

    protected override Task LoadAsync()
    {
        RefreshFolderState();
        return Task.CompletedTask;
    }

    // ---- Streaming --------------------------------------------------------------------

    private bool CanStart() => CanAct() && !IsStreaming;
    private bool CanStop() => IsStreaming;
    private bool CanActWhileIdle() => CanAct() && !IsStreaming;
    // A bug report needs a session over the device's own adb, which a session served by
    // the agent is not.
    private bool CanCaptureBugreport() => CanActWhileIdle() && !IsSyntheticSession;
    private bool CanOpenLogFolder() => HasSavedLogs;
    private bool CanOpenBugreportFolder() => HasBugreports;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void StartStream()
    {
        // The command is enabled only through CanAct, which is taken to ensure a device is online.
        string serial = OnlineSerial!;
        // Buffer and filter are copied now; editing them while streaming does not affect the
        // running stream, only the next one.
        string buffer = SelectedBuffer;
        string filter = Filter;
        RememberFilter(filter);

        // Lines left over from an earlier stream are dropped so they do not appear under this one.
        while (_incoming.TryDequeue(out _)) { }
        var cancellation = new CancellationTokenSource();
        _streamCts = cancellation;
        _streamingSerial = serial;
        // -1 means no line has arrived on this stream yet; ReportStream then shows no age instead
        // of one measured from the previous stream.
        Interlocked.Exchange(ref _lastDeviceLine, -1);
        IsStreaming = true;
        ReportStream();
        _flushTimer.Start();

        _adbService.StreamLogcatAsync(serial, buffer, line =>
        {
            // Stamped for every line the device sends, before filtering, so the status shows the
            // device is alive even when the filter drops everything. Written from the reading
            // thread, hence Interlocked.
            Interlocked.Exchange(ref _lastDeviceLine, Environment.TickCount64);
            // Ordinal and case-sensitive; an empty filter passes every line.
            if (filter.Length == 0 || line.Contains(filter, StringComparison.Ordinal))
            {
                _incoming.Enqueue(line);
            }
        }, cancellation.Token).ContinueWith(task =>
        {
            // Posted, and compared: another stream may have been started since, and
            // acting on this one's end then would tear down a stream that is not this one.
            _dispatcher.Post(() =>
            {
                // Only the stream still recorded in _streamCts may end itself; a stop followed by
                // a new start replaces it, and this stale continuation then returns without
                // touching anything.
                if (!ReferenceEquals(_streamCts, cancellation))
                {
                    return;
                }

                var error = task.Exception?.GetBaseException();
                if (error is not null)
                {
                    RunSafely(() => ReportErrorAsync("Logcat", error), "Logcat");
                }

                // Also reached after a cancel from StopStream, but EndStream then finds
                // IsStreaming already false and returns, so the status from the stop is kept.
                EndStream(stoppedHere: false);
            });
        }, TaskScheduler.Default);
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void StopStream()
    {
        EndStream(stoppedHere: true);
    }

    private void EndStream(bool stoppedHere)
    {
        if (!IsStreaming)
        {
            return;
        }

        // Cancel before Dispose; the reading task observes the token and ends, and its
        // continuation is then ignored because _streamCts is cleared.
        _streamCts?.Cancel();
        _streamCts?.Dispose();
        _streamCts = null;
        _streamingSerial = null;
        _flushTimer.Stop();
        // Lines already read are shown before the queue is emptied, so what arrived before the
        // stop is not lost; anything still enqueued by the reader after this is discarded.
        FlushIncoming();
        while (_incoming.TryDequeue(out _)) { }

        IsStreaming = false;
        Status = stoppedHere
            ? LogStreamText.Stopped(Lines.Count)
            : LogStreamText.Ended(Lines.Count);
    }

    /// <summary>Runs on the UI thread.</summary>
    private void ReportStream()
    {
        if (!IsStreaming)
        {
            return;
        }

        long last = Interlocked.Read(ref _lastDeviceLine);
        Status = LogStreamText.Streaming(
            Lines.Count,
            last >= 0 ? TimeSpan.FromMilliseconds(Environment.TickCount64 - last) : null,
            IsSyntheticSession);
    }

    [RelayCommand]
    private void ClearView()
    {
        // The queue is emptied too, otherwise the next tick would refill the view with lines read
        // before the clear.
        Lines.Clear();
        while (_incoming.TryDequeue(out _)) { }
        Status = "";
    }

    [RelayCommand(CanExecute = nameof(CanActWhileIdle))]
    private async Task ClearDeviceLogAsync()
    {
        string serial = OnlineSerial!;
        if (!await DialogService.ConfirmAsync("Continue", "Are you sure you want to clear the logcat log permanently?", "Yes", "No"))
        {
            return;
        }

        await BusyAsync(async token =>
        {
            // ClearView runs only after the device confirms, so a failed clear leaves the view
            // intact.
            await _adbService.ClearLogcatAsync(serial, token);
            ClearView();
            _toastService.ShowSuccess("Logcat", "Device log cleared.");
        }, "Failed to clear logcat");
    }

    // ---- Saving and Bug report --------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanActWhileIdle))]
    private async Task SaveLogcatAsync()
    {
        string serial = OnlineSerial!;
        string? file = await _outputFolders.GetNewFilePathAsync(OutputCategory.Logs,
            IsSyntheticSession ? "agent-log" : "logcat", ".txt");
        if (file is null)
        {
            return;
        }

        string buffer = SelectedBuffer;
        string filter = Filter;
        RememberFilter(filter);

        await BusyAsync(async token =>
        {
            Status = "Saving logcat…";
            // An empty filter is passed as null, meaning no filter.
            await _adbService.SaveLogcatAsync(serial, buffer, filter.Length == 0 ? null : filter, file, token);
            Status = "";
            // Set after a successful save so the open-folder button appears without rescanning.
            HasSavedLogs = true;
            _toastService.ShowSuccess("Logcat saved", Path.GetFileName(file));
        }, "Failed to save logcat", true);
    }

    [RelayCommand(CanExecute = nameof(CanCaptureBugreport))]
    private async Task CaptureBugreportAsync()
    {
        string serial = OnlineSerial!;
        string? file = await _outputFolders.GetNewFilePathAsync(OutputCategory.Bugreports, "bugreport", ".zip");
        if (file is null)
        {
            return;
        }

        await BusyAsync(async token =>
        {
            Status = "Capturing a bug report. This takes a few minutes…";
            // Set inside the busy block and cleared in finally, so progress posted after the
            // capture ends, or after it fails, cannot overwrite the final status.
            _bugreportRunning = true;
            try
            {
                await _adbService.CaptureBugreportAsync(serial, file, OnBugreportProgress, token);
            }
            finally
            {
                _bugreportRunning = false;
            }

            Status = "";
            HasBugreports = true;
            _toastService.ShowSuccess("Bug report saved", Path.GetFileName(file));
        }, "Failed to capture a bug report", true);
    }

    // ---- Open folder ------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanOpenLogFolder))]
    private void OpenLogFolder() => OpenCategoryFolder(OutputCategory.Logs);

    [RelayCommand(CanExecute = nameof(CanOpenBugreportFolder))]
    private void OpenBugreportFolder() => OpenCategoryFolder(OutputCategory.Bugreports);

    private void OpenCategoryFolder(OutputCategory category)
    {
        string? folder = _outputFolders.TryGetExistingFolder(category);
        if (folder is null)
        {
            // The folder has gone since the button was shown; refreshing hides the button.
            RefreshFolderState();
            return;
        }

        RunGuarded(() => _shellService.OpenFolder(folder), "Open folder");
    }

    private void RefreshFolderState()
    {
        HasSavedLogs = _outputFolders.TryGetExistingFolder(OutputCategory.Logs) is not null;
        HasBugreports = _outputFolders.TryGetExistingFolder(OutputCategory.Bugreports) is not null;
    }

    private void OnBugreportProgress(string line)
    {
        // Progress arrives off the UI thread; it is shown only while a capture runs.
        _dispatcher.Post(() =>
        {
            // Checked on the UI thread when the post runs, not when it was queued, so late
            // progress lines are dropped.
            if (_bugreportRunning)
            {
                Status = line;
            }
        });
    }

    // ---- Incoming lines ---------------------------------------------------------------

    private long _lastDeviceLine = -1;

    /// <summary>
    /// Runs on the UI thread, at most ten times a second. The collection is trimmed back
    /// to 5000 lines in bulk once it passes the cap by a margin, rather than evicting one
    /// line per append.
    /// </summary>
    private void FlushIncoming()
    {
        if (_incoming.IsEmpty)
        {
            return;
        }

        int added = 0;
        // At most MaxLines per tick, so a burst cannot stall the UI thread; the rest waits for the
        // next tick. With 5000 per tick every 100 ms, up to 50000 lines a second are shown.
        while (added < MaxLines && _incoming.TryDequeue(out string? line))
        {
            Lines.Add(line);
            added++;
        }

        // Trimming waits until the count passes 5500, then cuts back to exactly 5000. At 5600
        // lines, 600 are removed from the front in one call, so most flushes remove nothing.
        if (Lines.Count > MaxLines + TrimSlack)
        {
            Lines.RemoveFromFront(Lines.Count - MaxLines);
        }

        if (added > 0)
        {
            LinesFlushed?.Invoke(this, EventArgs.Empty);
        }
    }

    // ---- History ---------------------------------------------------------------------

    private void RememberFilter(string filter)
    {
        // Empty filters are not remembered, and duplicates are skipped, so history keeps first-use
        // order.
        if (filter.Length == 0 || FilterHistory.Contains(filter))
        {
            return;
        }
        FilterHistory.Add(filter);
    }

    public void Dispose()
    {
        // Disposal does not go through EndStream; the source is cleared, so a continuation that
        // posts afterward finds it gone and returns instead of cancelling the disposed one.
        _streamCts?.Cancel();
        _streamCts?.Dispose();
        _streamCts = null;
        _flushTimer.Stop();
    }

    // ---- Clipboard --------------------------------------------------------------------

    /// <summary>
    /// Copies the lines the person has selected, joined with newlines, or the whole buffer
    /// when no lines are selected.
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedLinesAsync()
    {
        // A snapshot of the buffer is taken so later flushes do not change what is joined.
        IReadOnlyList<string> lines = SelectedLines.Count > 0 ? SelectedLines : Lines.ToList();
        if (lines.Count == 0)
        {
            _toastService.ShowWarning("Copy", "There is nothing in the log to copy yet.");
            return;
        }

        try
        {
            if (!await _clipboardService.SetTextAsync(string.Join(Environment.NewLine, lines)))
            {
                // A false result is treated as no clipboard, and no toast is shown.
                return; // no clipboard available
            }
        }
        catch (Exception ex)
        {
            await ReportErrorAsync("Copy to clipboard", ex);
            return;
        }

        // Singular for one line: "1 line copied", "3 lines copied".
        _toastService.ShowSuccess("Copied", $"{lines.Count} line{(lines.Count == 1 ? "" : "s")} copied.");
    }
}
