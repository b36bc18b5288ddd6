using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Scrcpy;
using UndergroundTool2.Core.Terminal;
using UndergroundTool2.Desktop.Services;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// The ADB tools section: screenshots, screen recording, screen mirroring with scrcpy, port
/// forwarding, reboots and sideloading. It sits beside the <see cref="TerminalScreen"/> the device
/// shell writes into, rather than beside a line-at-a-time transcript.
/// </summary>
public partial class AdbPageViewModel : PageViewModelBase
{
    private readonly IAdbService _adbService;
    private readonly IScrcpyService _scrcpyService;
    private readonly IOutputFolderService _outputFolders;
    private readonly IToastService _toastService;
    private readonly IFilePickerService _filePicker;
    private readonly IShellService _shellService;
    private readonly ICloudBridgeService _cloudBridge;
    private readonly IRemoteScreenService _remoteScreen;
    private readonly IUiDispatcher _uiDispatcher;

    /// <summary>
    /// Whether the active device's serial is a cloud bridge's. <c>false</c> with no device at all.
    /// </summary>
    public bool IsCloudSession
        => ActiveSerial is { } serial && CloudBridgedSession.IsBridgeSerial(serial);

    /// <summary>
    /// What the remote-control action says it opens: the agent's remote screen for a synthetic
    /// session, an ordinary scrcpy window everywhere else.
    /// </summary>
    public string RemoteControlLabel => IsSyntheticSession
        ? "Remote screen (agent)"
        : "Remote control";

    // Whether the active device is reached through the agent rather than through adb directly.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemoteControlLabel))]
    private bool _isSyntheticSession;

    private AdbShellSession? _shell;
    private string? _shellSerial;
    // Which kind of session that serial named when the shell was opened. The same serial string
    // can name either kind, so a serial alone cannot tell the two apart.
    private bool _shellIsSynthetic;

    // What the terminal speaks of as the serial rather than a model name, which is the truth against a
    // TV as much as against the agent.
    [ObservableProperty]
    private string? _shellDevice;

    // Whether the line being typed is edited and echoed here rather than by the device.
    [ObservableProperty]
    private bool _shellIsLineEditedHere;

    // The folder of the most recent capture, for the Files list's reveal-in-explorer entry. Null
    // until one has been taken.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCaptureFolderCommand))]
    private string? _lastCaptureFolder;

    private string? _recordingSerial;

    [ObservableProperty]
    private bool _isRecording;

    /// <summary>
    /// The whole-line editing that runs above a session which cannot do it into its own
    /// pseudo-terminal — the agent, behind a Cloud session. Reset whenever the session changes.
    /// </summary>
    private readonly LocalLineDiscipline _localInput = new();

    /// <summary>
    /// The device's terminal, rendered. Fed raw bytes as the shell produces them and resized to what
    /// the view measures. Keystrokes are echoed into it here only against the agent; a device's own
    /// pseudo-terminal echoes them back in the output stream like any other terminal.
    /// </summary>
    public TerminalScreen Terminal { get; } = new(columns: 100, rows: 30);

    /// <summary>
    /// What the shell area says about where its keystrokes are going, foregrounded because opening a
    /// full-screen prompt gives nothing away on its own.
    /// </summary>
    [ObservableProperty]
    private string _shellTerminal = ShellAttachmentText.NoDevice;

    // The two ends are independent on purpose: a lot of WSA / emulator setups serve a port on one
    // side and expect it on another, so the left is where the host listens and the right is where
    // the device does — the same order as the `adb forward tcp:<host> tcp:<device>` it issues.
    [ObservableProperty]
    private int _localPort = 4333;

    [ObservableProperty]
    private int _devicePort = 6734;

    public AdbPageViewModel(
        IDeviceMonitorService monitor,
        IAdbService adbService,
        IScrcpyService scrcpyService,
        IOutputFolderService outputFolders,
        IDialogService dialogService,
        IUiDispatcher dispatcher,
        IToastService toastService,
        IFilePickerService filePicker,
        IShellService shellService,
        ICloudBridgeService cloudBridge,
        IRemoteScreenService remoteScreen,
        ILogger<AdbPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _adbService = adbService;
        _scrcpyService = scrcpyService;
        _outputFolders = outputFolders;
        _toastService = toastService;
        _filePicker = filePicker;
        _shellService = shellService;
        _cloudBridge = cloudBridge;
        _remoteScreen = remoteScreen;
        _uiDispatcher = dispatcher;

        // The shell resizes to follow the pane, so the terminal's own count has to follow: telling
        // a full-screen application a size larger than it isn't just cosmetic — it draws past the
        // right edge and the wrap lands somewhere else entirely.
        Terminal.Resized += (columns, rows) => _shell?.Resize(columns, rows);

        // scrcpy can exit straight away, before its window shows anything — so without this a
        // window that appears and vanishes is the whole report. The process and its reason are in
        // the application log; this says where that is.
        _scrcpyService.ClosedEarly += closed => _uiDispatcher.Post(() =>
            _toastService.ShowWarning("Remote control", $"scrcpy closed straight away (exit {closed.ExitCode.ToString(CultureInfo.InvariantCulture)}). " +
                "Its own reason is in the application log, with the command to reproduce it."));
    }

    protected override void NotifyCommands()
    {
        TakeScreenshotCommand.NotifyCanExecuteChanged();
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        LaunchScrcpyCommand.NotifyCanExecuteChanged();
        ForwardPortCommand.NotifyCanExecuteChanged();
        RebootCommand.NotifyCanExecuteChanged();
        SideloadCommand.NotifyCanExecuteChanged();
        OpenCaptureFolderCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsRecordingChanged(bool value)
    {
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Against the agent a bare line feed has to return to column zero as well, since nothing on
    /// that side writes the carriage return a device's pseudo-terminal would.
    /// </summary>
    partial void OnIsSyntheticSessionChanged(bool value) => Terminal.AutomaticNewline = value;

    public override void OnNavigatedTo()
    {
        // Removed before it is added, so coming back to the page again never leaves two handlers
        // attached and the refresh never runs twice for one change.
        _cloudBridge.BridgesChanged -= OnBridgesChanged;
        _cloudBridge.BridgesChanged += OnBridgesChanged;

        base.OnNavigatedTo();
        // The session kind is read before the shell is ensured, because EnsureShellSession
        // compares IsSyntheticSession against the kind it last opened with and would otherwise
        // reopen against a stale reading.
        ReadSessionKind();
        EnsureShellSession();
    }

    public override void OnNavigatedFrom()
    {
        // The page cannot act once it is gone, so neither can the refresh.
        _cloudBridge.BridgesChanged -= OnBridgesChanged;
        base.OnNavigatedFrom();
    }

    private void OnBridgesChanged(object? sender, EventArgs e)
        => _uiDispatcher.Post(() =>
        {
            ReadSessionKind();
            // A bridge lands a few seconds after its device, and the session kind is read in two
            // places: this page's IsSyntheticSession (the banner and what the remote-control action
            // says) and the terminal's. A session that opened before the bridge did would otherwise
            // stay the plain adb shell for as long as it lives.
            EnsureShellSession();
        });

    protected override void OnActiveDeviceChanged()
    {
        // A recording tracked against the serial it was started on. Stopping it against a device
        // that was never recording would pull the file off the wrong handset, so a recording left
        // behind by a switch is abandoned on the device it runs on.
        if (IsRecording && _recordingSerial != OnlineSerial)
        {
            // Copied before the field is cleared, because the abandon runs on without being
            // awaited and must keep the serial the recording was started on.
            var abandoned = _recordingSerial;
            IsRecording = false;
            _recordingSerial = null;
            // Fire and forget: AbandonRecordingAsync catches everything itself, so the discarded
            // task never carries an unobserved fault.
            if (abandoned is not null) _ = AbandonRecordingAsync(abandoned);
        }

        ReadSessionKind();
        EnsureShellSession();
    }

    protected override Task LoadAsync()
    {
        // The page is "live" with no device attached, so the shell pane has to be set up for
        // what it will show.
        ReadSessionKind();
        EnsureShellSession();
        return Task.CompletedTask;
    }

    private void ReadSessionKind()
    {
        var serial = OnlineSerial;
        // Only a bridge whose target is Synthetic counts as synthetic; a bridged device with any other
        // target keeps the plain adb shell and scrcpy, though IsCloudSession still reads true for
        // it.
        IsSyntheticSession = serial is not null
                             && _cloudBridge.ForSerial(serial)?.Target == CloudSessionTarget.Synthetic;

        // IsCloudSession is computed rather than stored, so nothing raises its change on its own;
        // it is announced here every time the kind is read.
        OnPropertyChanged(nameof(IsCloudSession));
    }

    /// <summary>
    /// Takes the bytes the view's key handling produced from what was typed. A device's own
    /// pseudo-terminal echoes and edits them itself; against the agent, which cannot, the line is
    /// edited and echoed here and only what that yields is sent on.
    /// </summary>
    public void SendTerminalInput(byte[] bytes)
    {
        // A shell that exited leaves none behind, so the next keystroke opens a fresh one.
        if (_shell is null) EnsureShellSession();

        // Read once after the reopen attempt, so a null here, with no device online, simply drops
        // the keystrokes.
        var session = _shell;
        if (!IsSyntheticSession)
        {
            session?.Write(bytes);          // the device's pty does its own echoing and editing
            return;
        }

        // Against the agent the whole line editing lands above the session that cannot do it.
        var processed = _localInput.Process(bytes);

        // Before ToDevice: what was typed is echoed even when nothing of it reaches the shell yet.
        if (processed.Echo.Length > 0) Terminal.FeedText(processed.Echo);

        if (processed.ToDevice.Length > 0) session?.Write(processed.ToDevice);
    }

    /// <summary>
    /// The shell follows the active device: opened when one comes online, closed when it does not.
    /// </summary>
    private void EnsureShellSession()
    {
        var serial = OnlineSerial;

        // A cloud session's device serial never changes between connections, so the serial on its
        // own cannot tell that the far end is now the agent rather than adb.
        if (serial == _shellSerial && IsSyntheticSession == _shellIsSynthetic) return;

        var previousSerial = _shellSerial;
        _shellSerial = serial;
        _shellIsSynthetic = IsSyntheticSession;

        // The wording is `ShellAttachmentText`'s, so the pane and the notices say the same thing.
        var attachment = ShellAttachmentText.Describe(serial, IsSyntheticSession);
        ShellDevice = attachment.Device;
        ShellTerminal = attachment.Terminal;
        ShellIsLineEditedHere = attachment.LineEditedHere;

        // The field is cleared before the old session is disposed, so an Exited callback raised by
        // that disposal finds it is no longer current and does not clear the new one's state or
        // print a second notice.
        var old = _shell;
        _shell = null;
        old?.Dispose();

        // The line being edited belongs to the device being left, so it goes with it; the notice
        // marks where that device's output ends.
        _localInput.Reset();
        // No "ended" notice when there was no previous session, such as on first load or after the
        // shell had already exited and cleared itself.
        if (old is not null && previousSerial is not null)
            FeedNotice(ShellAttachmentText.Ended(previousSerial));

        // There is no prompt to put here that would be true: ADB's own, WSA's diagnostics or a TV's
        // shell may each be what comes back, and the device is what reports it.
        if (serial is null)
        {
            FeedNotice(ShellAttachmentText.WaitingForADevice);
            return;
        }

        FeedNotice(ShellAttachmentText.Opened(serial, IsSyntheticSession));

        // Sized to what the Terminal already measured: a pty created at 80 columns and widened a
        // moment later leaves the shell's first prompt and a full-screen program's first draw both
        // outside the frame.
        var session = AdbShellSession.Start(_adbService, AppPaths.AdbExe, serial,
            Terminal.Columns, Terminal.Rows, Logger);
        // Output arrives off the UI thread and is fed to the terminal only through the dispatcher;
        // the chunk and count are passed on together because the buffer may hold more than count
        // bytes.
        session.OutputReceived += (chunk, count) =>
            _uiDispatcher.Post(() => Terminal.Feed(chunk, count));
        session.Exited += () => _uiDispatcher.Post(() =>
        {
            // Only the session that exited clears itself, and only if it is still the current one:
            // disposing a superseded or already-closed session must not wipe the one that replaced
            // it.
            if (ReferenceEquals(_shell, session))
            {
                _shell = null;
                // Clearing the serial along with the session makes the next EnsureShellSession or
                // keystroke open a fresh shell for the same device instead of returning early.
                _shellSerial = null;
                session.Dispose();
                _localInput.Reset();
                FeedNotice(ShellAttachmentText.Exited);
            }
        });
        // Assigned only after both handlers are attached, so the ReferenceEquals check in Exited
        // can compare against it.
        _shell = session;
    }

    /// <summary>A notice in the terminal's language — the one the shell itself speaks in — on a line
    /// of its own so the next prompt lands where it would have.</summary>
    private void FeedNotice(string notice) => Terminal.FeedText("\r\n\u001b[90m[" + notice + "]\u001b[0m\r\n");

    /// <summary>
    /// The serial of a device ready for sideload, or null: only a device in recovery's sideload mode answers adb sideload,
    /// so any other state — online included — reads as no device for this purpose and Sideload disables.
    /// </summary>
    private string? SideloadSerial
    {
        get
        {
            var active = Monitor.ActiveDevice;
            return active is null || active.State != DeviceConnectionState.Sideload ? null : active.Serial;
        }
    }

    private bool CanSideload() => !IsBusy && SideloadSerial is not null;
    private bool CanStartRecording() => CanAct() && !IsRecording;
    private bool CanStopRecording() => !IsBusy && OnlineSerial is not null && IsRecording;
    private bool CanOpenCaptureFolder() => LastCaptureFolder is not null;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task TakeScreenshotAsync()
    {
        // The serial is captured before the file prompt is awaited, so a device switch while the
        // picker is open does not redirect the capture.
        var serial = OnlineSerial;

        // A null path means the prompt was dismissed, and nothing is taken.
        var file = await _outputFolders.GetNewFilePathAsync(OutputCategory.Screenshots, "Screenshot", ".png");
        if (file is null) return;

        await BusyAsync(async token =>
        {
            await _adbService.TakeScreenshotAsync(serial, file, token);
            LastCaptureFolder = Path.GetDirectoryName(file);
            _toastService.ShowSuccess("Screenshot saved", Path.GetFileName(file));
        }, "Failed to take screenshot");
    }

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private void StartRecording()
    {
        RunGuarded(() =>
        {
            var serial = OnlineSerial;
            _adbService.StartScreenRecording(serial);
            // Set only after StartScreenRecording returns, so a start that throws leaves neither
            // the serial nor IsRecording behind.
            _recordingSerial = serial;
            IsRecording = true;
        }, "Failed to start recording");
    }

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private async Task StopRecordingAsync()
    {
        // Pull from the serial the recording was started on — the ACTIVE device can have changed while it
        // was running, and pulling from that one reports zero bytes with nothing to say why.
        var serial = _recordingSerial ?? OnlineSerial;

        // Cancelling the file prompt returns before anything is touched, so the device keeps
        // recording and IsRecording stays true.
        var file = await _outputFolders.GetNewFilePathAsync(OutputCategory.Recordings, "Screenrecord", ".mp4");
        if (file is null) return;

        await BusyAsync(async token =>
        {
            await _adbService.StopScreenRecordingAsync(serial, file, token);
            // Cleared only on a clean finish: a failed pull may leave the device recording, and
            // forgetting where would mean never stopping it.
            IsRecording = false;
            _recordingSerial = null;
            LastCaptureFolder = Path.GetDirectoryName(file);
            _toastService.ShowSuccess("Recording saved", Path.GetFileName(file));
        }, "Failed to stop recording");
    }

    [RelayCommand(CanExecute = nameof(CanOpenCaptureFolder))]
    private void OpenCaptureFolder()
    {
        // Gone while the command was enabled would otherwise navigate to a path that no longer
        // exists and leave the name behind as a permanent dead control.
        var folder = LastCaptureFolder;
        // A folder deleted since the capture clears the property, which also disables the command
        // through NotifyCanExecuteChangedFor.
        if (folder is null || !Directory.Exists(folder))
        {
            LastCaptureFolder = null;
            return;
        }

        RunGuarded(() => _shellService.OpenFolder(folder), "Open capture folder");
    }

    /// <summary>
    /// Launches mirror or control. There is deliberately no separate "control" entry: scrcpy's
    /// mirroring window supports mouse and keyboard control out of the box, so spelling control as
    /// its own endpoint would only duplicate that distinction. A synthetic session opens the agent's
    /// remote screen instead, and a wireless device gets scrcpy's remote options rather than USB's.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private void LaunchScrcpy()
    {
        RunGuarded(() =>
        {
            if (IsSyntheticSession)
            {
                // The whole thing runs through the agent: the display arrives in the app's own
                // surface.
                var bridge = _cloudBridge.ForSerial(OnlineSerial);
                if (!_remoteScreen.Show(OnlineSerial, bridge?.Device))
                    _toastService.ShowWarning("Remote control", "A window is already showing this device.");
                return;
            }

            // Anything not positively known to be wireless, including no active device, gets the
            // USB options.
            var options = Monitor.ActiveDevice?.IsWireless == true
                ? ScrcpyOptions.Remote
                : ScrcpyOptions.Usb;

            // Launch returns false only when a window for this serial is already open; a failure
            // to start is left to RunGuarded.
            if (!_scrcpyService.Launch(OnlineSerial, options))
                _toastService.ShowWarning("Remote control", "A scrcpy window is already showing this device.");
        }, "Failed to start scrcpy");
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task ForwardPortAsync()
    {
        var serial = OnlineSerial;
        // Both ports are copied up front so edits made while the forward runs do not change what
        // the toast reports.
        var local = LocalPort;
        var device = DevicePort;
        await BusyAsync(async token =>
        {
            await _adbService.ForwardPortAsync(serial, local, device, token);
            _toastService.ShowSuccess("Port forwarding", $"tcp:{local} → device tcp:{device}");
        }, "Failed to forward port");
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RebootAsync(RebootTarget target)
    {
        var serial = OnlineSerial;
        // A cloud-bridged device is asked about first: what a reboot does to it depends on the
        // device and on the session it is reached through.
        var bridge = _cloudBridge.ForSerial(serial);

        await BusyAsync(async token =>
        {
            if (bridge is not null)
            {
                // The shared line, so the warning does not depend on which action asked.
                var confirmed = await DialogService.ConfirmAsync(
                    $"Reboot {bridge.Device.Name}?",
                    CloudPowerWarning.For(bridge.Device, target, bridge.Target),
                    ok: "Reboot anyway", cancel: "Cancel");
                // Declining the dialog returns inside BusyAsync, so nothing is sent and no toast
                // is shown.
                if (!confirmed) return;
            }

            // The reboot went out, so there is no device to keep reporting on: this resolves the
            // page as soon as the reboot is in flight and surfaces a mid-reboot refusal afterwards,
            // so the exception still reaches the notification either way.
            var refusal = await _adbService.RebootAsync(serial, target, token);
            // The success toast is shown before any refusal surfaces, so a failed reboot shows
            // "Rebooting" first and then the failure notice.
            _toastService.ShowSuccess("Reboot", $"Rebooting to {target.ToString().ToLowerInvariant()}…");
            RunSafely(() => refusal, "Failed to reboot device");
        }, "Failed to reboot device");
    }

    [RelayCommand(CanExecute = nameof(CanSideload))]
    private async Task SideloadAsync()
    {
        // SideloadSerial, unlike OnlineSerial, depends on the device's state being exactly Sideload,
        // which is also what CanSideload checks.
        var serial = SideloadSerial;

        var result = await _filePicker.PickFilesAsync("Select package…", false,
            new FilePickerFileType("Update packages (*.zip)") { Patterns = ["*.zip"], MimeTypes = ["application/zip"] });
        // Only a single file can be picked; an empty result means the picker was cancelled.
        if (result.Count == 0) return;

        var package = result.Paths[0];
        await BusyAsync(async token =>
        {
            // The command is echoed in quotes so a path with spaces reads as one argument in the
            // pane.
            AppendTerminalLine($"$ adb sideload \"{package}\"");
            // A large package legitimately keeps adb producing no output for a while, so the page's Status line is
            // the heartbeat: without it a sideload that is working reads identical to one that has stopped.
            Status = $"Sideloading {Path.GetFileName(package)}…";
            await _adbService.SideloadAsync(serial, package, AppendTerminalLine, token);
            // Cleared only on success; on failure the Status line is left to BusyAsync's own error
            // handling.
            Status = "";
            _toastService.ShowSuccess("Sideload", "Sideload finished.");
        }, "Sideload failed");
    }

    /// <summary>
    /// A recording still open on a device after the user switched devices would run on until
    /// something stopped it. Stopped on the strength of the serial it was started with, which is the
    /// only identity kept.
    /// <para>
    /// Best-effort and silent, because there is nowhere to report it that is not already the wrong
    /// device. Ten seconds, because on a wireless device this is what stops a recorder the switch
    /// left behind.
    /// </para>
    /// </summary>
    private async Task AbandonRecordingAsync(string serial)
    {
        try
        {
            // The timeout source is disposed when the try block ends, after the abandon call
            // completes or times out.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _adbService.AbandonScreenRecordingAsync(serial, timeout.Token);
        }
        catch (Exception ex)
        {
            // A recording still running on the handset after every way of stopping it failed is the
            // whole point of keeping a log.
            Logger.LogInformation(ex, "Could not stop the abandoned recording on {Serial}", serial);
        }
    }

    private void AppendTerminalLine(string text)
    {
        // Sideload output can arrive on any thread, so every line goes through the dispatcher, and
        // null lines are dropped rather than printed as empty ones.
        if (text is not null) _uiDispatcher.Post(() => Terminal.FeedText(text + "\r\n"));
    }
}
