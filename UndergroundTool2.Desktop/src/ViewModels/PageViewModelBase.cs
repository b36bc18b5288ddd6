using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public abstract partial class PageViewModelBase : ObservableObject
{
    private readonly IUiDispatcher _dispatcher;
    private CancellationTokenSource? _cancellation;
    private (string? Serial, DeviceConnectionState? State) _lastSeenDevice;
    private bool _isVisible;
    /// <summary>
    /// Starts stale so the first OnNavigatedTo always loads.
    /// </summary>
    private bool _isStale = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusyMessage))]
    private string _status = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _isCancellable;

    protected PageViewModelBase(
        IDeviceMonitorService monitor,
        IDialogService dialogService,
        IUiDispatcher dispatcher,
        ILogger logger)
    {
        Monitor = monitor;
        DialogService = dialogService;
        Logger = logger;
        _dispatcher = dispatcher;

        // Taken before subscribing, so the first event for the device already present compares
        // equal and does not stale the page.
        _lastSeenDevice = CurrentDeviceKey();
        // The monitor may raise this off the UI thread; posting keeps the handler and the bound
        // properties on the dispatcher.
        Monitor.ActiveDeviceChanged += (_, _) => _dispatcher.Post(HandleDeviceChanged);
    }

    protected IDeviceMonitorService Monitor { get; }

    protected IDialogService DialogService { get; }

    protected ILogger Logger { get; }

    /// <summary>the serial of the device that adb currently reports, in any state</summary>
    protected string? ActiveSerial => Monitor.ActiveDevice?.Serial;

    /// <summary>the serial of the device adb reports only while it is online and usable, else null</summary>
    protected string? OnlineSerial
    {
        get
        {
            var device = Monitor.ActiveDevice;
            return device != null && device.State == DeviceConnectionState.Online
                ? device.Serial
                : null;
        }
    }

    protected bool CanAct() => !IsBusy && OnlineSerial != null;

    public bool CanCancel => IsBusy && IsCancellable;

    /// <summary>the status line under its BusyStrip name</summary>
    public string BusyMessage => Status;

    partial void OnIsBusyChanged(bool value)
    {
        CancelCommand.NotifyCanExecuteChanged();
        NotifyCommands();
    }

    partial void OnIsCancellableChanged(bool value) => CancelCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        _cancellation?.Cancel();
        Status = "Cancelling…";
    }

    public virtual void OnNavigatedTo()
    {
        _isVisible = true;
        NotifyCommands();
        if (_isStale)
        {
            // Cleared before the load starts, so a repeated navigation while it is still running
            // does not start a second load.
            _isStale = false;
            RunSafely(LoadAsync, "Failed to load page");
        }
    }

    public virtual void OnNavigatedFrom()
    {
        _isVisible = false;
    }

    protected abstract void NotifyCommands();

    /// <summary>load the page's data; called when the page becomes visible while stale (or the first time it is visible)</summary>
    protected virtual Task LoadAsync() => Task.CompletedTask;

    /// <summary>hook for page-specific reactions to a device change, which fires on its own schedule and not only from navigation</summary>
    protected virtual void OnActiveDeviceChanged()
    {
    }

    /// <summary>
    /// mark the page's data as out of date; reload it now if the page is visible, otherwise on the next visit.
    /// do not call from the page's own constructor: the first visit loads, and the derived constructor has not run yet
    /// </summary>
    protected void MarkStale()
    {
        if (_isVisible)
        {
            RunSafely(LoadAsync, "Failed to load page");
        }
        else
        {
            _isStale = true;
        }
    }

    protected async Task BusyAsync(Func<CancellationToken, Task> action, string errorTitle, bool cancellable = false)
    {
        // A second call while busy is dropped silently, not queued, so a caller must not count on
        // its action running.
        if (IsBusy)
        {
            return;
        }

        // The source is disposed when this method returns; _cancellation is cleared in finally so
        // Cancel never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        IsCancellable = cancellable;
        IsBusy = true;
        Status = "";

        try
        {
            await action(cancellation.Token);

            // An action may watch the token and return normally rather than throw; both ways end
            // with the status "Cancelled".
            if (cancellation.IsCancellationRequested)
            {
                Status = "Cancelled";
            }
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled";
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Title}", errorTitle);
            // The error goes to the dialog, so the status is cleared instead of showing a stale
            // progress message.
            Status = "";
            await DialogService.ShowErrorAsync(errorTitle, exception.Message);
        }
        finally
        {
            // IsBusy is cleared first; its change handler re-evaluates the commands, and the one
            // for IsCancellable then disables Cancel.
            IsBusy = false;
            IsCancellable = false;
            _cancellation = null;
        }
    }

    /// <summary>run an action over a selection one item at a time, reporting progress and gathering the failures</summary>
    protected async Task RunBatchAsync<T>(
        IReadOnlyList<T> items,
        string actionName,
        string activeVerb,
        Func<T, string> displayName,
        Func<T, CancellationToken, Task> run,
        Func<int, string> completionMessage)
    {
        await BusyAsync(
            async token =>
            {
                var failures = new List<string>();

                for (var index = 0; index < items.Count; index++)
                {
                    // Cancellation is checked only between items; an item already running stops
                    // only if its action honours the token.
                    token.ThrowIfCancellationRequested();

                    // Example: the second of five items reads "Deleting foo (2 of 5)…" when activeVerb
                    // is "Deleting".
                    Status = $"{activeVerb} {displayName(items[index])} ({index + 1} of {items.Count})…";

                    try
                    {
                        await run(items[index], token).ConfigureAwait(true);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        Logger.LogError(exception, "{Title}: {Item}", actionName, displayName(items[index]));
                        failures.Add($"{displayName(items[index])}: {exception.Message}");
                    }
                }

                Status = "";

                // The success hook runs only when every item succeeded; for an empty list it runs
                // with a count of zero.
                if (failures.Count > 0)
                {
                    // Failures are joined by blank lines, one entry per failed item, all in a
                    // single dialog.
                    await DialogService.ShowErrorAsync(actionName, string.Join("\n\n", failures));
                }
                else
                {
                    OnBatchSucceeded(actionName, completionMessage(items.Count));
                }
            },
            actionName,
            cancellable: true);
    }

    /// <summary>hook for reporting a finished batch; the default does nothing, since most pages show nothing extra</summary>
    protected virtual void OnBatchSucceeded(string title, string message)
    {
    }

    protected async Task ReportErrorAsync(string title, Exception exception)
    {
        Logger.LogError(exception, "{Title}", title);
        await DialogService.ShowErrorAsync(title, exception.Message);
    }

    /// <summary>
    /// fire and forget an action so a void event handler (a tap, a menu item) never leaks an exception out onto the
    /// Avalonia dispatcher, where it would take the window down with it. the action already reports its own failures,
    /// since most of them go through <see cref="BusyAsync"/>, this is only the net underneath
    /// </summary>
    protected void RunSafely(Func<Task> action, string errorTitle)
    {
        _ = RunSafelyAsync(action, errorTitle);
    }

    private async Task RunSafelyAsync(Func<Task> action, string errorTitle)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, since the error report touches the
            // dialog service.
            await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // an action that was cancelled deliberately has nothing to report
        }
        catch (Exception exception)
        {
            await ReportErrorAsync(errorTitle, exception).ConfigureAwait(true);
        }
    }

    /// <summary>run a synchronous action, reporting anything it throws the way <see cref="RunSafely"/> reports an async one</summary>
    protected void RunGuarded(Action action, string errorTitle)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // The report is async, so it goes through RunSafely to keep this method synchronous
            // without leaking a failure from the dialog.
            RunSafely(() => ReportErrorAsync(errorTitle, exception), errorTitle);
        }
    }

    /// <summary>whether a change of the active device stales this page, so it reloads on its next visit. on by default; a page whose data does not follow the device turns this off and keeps whatever it loaded</summary>
    protected virtual bool ReloadsOnActiveDeviceChange => true;

    private void HandleDeviceChanged()
    {
        var current = CurrentDeviceKey();
        // Tuple equality compares serial and state together, so a device going from offline to
        // online counts as a change.
        if (current == _lastSeenDevice)
        {
            // the monitor re-announces the same device on every poll tick, so only a change of its serial or
            // state stales a page
            return;
        }

        _lastSeenDevice = current;
        // Commands are re-evaluated even when the page does not reload, because CanAct depends on
        // the online serial.
        NotifyCommands();
        OnActiveDeviceChanged();

        if (ReloadsOnActiveDeviceChange)
        {
            MarkStale();
        }
    }

    private (string? Serial, DeviceConnectionState? State) CurrentDeviceKey() =>
        (Monitor.ActiveDevice?.Serial, Monitor.ActiveDevice?.State);
}
