using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private const string BaseTitle = "Android UndergroundTool 2";
    private const int UnlockTapCount = 10;

    private readonly ISettingsService _settingsService;
    private readonly IServiceModeStore _serviceModeStore;
    private readonly IToastService _toastService;
    private readonly DispatcherTimer _tapResetTimer;

    private int _tapCount;

    [ObservableProperty]
    private bool _isDebugLoggingEnabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFastbootPageVisible))]
    private bool _isServiceModeActive;

    public static string Title => BaseTitle;

    public string DebugLoggingHint => IsDebugLoggingEnabled
        ? "Debug logging is on. UndergroundTool 2 writes more detail to its own log."
        : "Settings";

    /// <summary>
    /// DebugLoggingHint is computed, so it needs its own change notification whenever the flag
    /// behind it changes.
    /// </summary>
    partial void OnIsDebugLoggingEnabledChanged(bool value) => OnPropertyChanged(nameof(DebugLoggingHint));

    /// <summary>whether the build has a Fastboot page at all. It is off, and even when on the page stays gated
    /// behind the operator's service mode</summary>
    public static bool IsFastbootPageOffered => false;

    /// <summary>whether to show the Fastboot page. Only when the build has one at all, and only once the operator's
    /// service mode is active too, so a customer never sees it</summary>
    public bool IsFastbootPageVisible => IsFastbootPageOffered && IsServiceModeActive;

    /// <summary>raised when the window asks for the update check</summary>
    public event EventHandler? UpdatesRequested;

    public void RequestUpdates() => UpdatesRequested?.Invoke(this, EventArgs.Empty);

    public MainWindowViewModel(ISettingsService settingsService, IServiceModeStore serviceModeStore, IToastService toastService)
    {
        _settingsService = settingsService;
        _serviceModeStore = serviceModeStore;
        _toastService = toastService;

        // Each tap stops and restarts this timer, so it only ticks after three seconds with no
        // tap, and the count then starts again from zero.
        _tapResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _tapResetTimer.Tick += (_, _) =>
        {
            _tapResetTimer.Stop();
            _tapCount = 0;
        };

        // Loads the initial state so the window opens with the stored logging and service mode
        // flags.
        RefreshFromSettings();
    }

    public void RefreshFromSettings()
    {
        IsDebugLoggingEnabled = _settingsService.Settings.DebugLoggingEnabled;
        IsServiceModeActive = _serviceModeStore.IsUnlocked;
    }

    /// <summary>ten taps on the logo, each within three seconds of the last, toggle service mode</summary>
    public void RegisterLogoTap()
    {
        _tapCount++;
        _tapResetTimer.Stop();

        // The count is reset before the toggle, so a further ten taps toggle service mode back.
        if (_tapCount >= UnlockTapCount)
        {
            _tapCount = 0;
            ToggleServiceMode();
            return;
        }

        _tapResetTimer.Start();
    }

    private void ToggleServiceMode()
    {
        // This reads the store and not IsServiceModeActive, so the toggle follows the stored state
        // even if the property has not been refreshed.
        var enable = !_serviceModeStore.IsUnlocked;
        if (enable)
        {
            _serviceModeStore.Unlock(true);
        }
        else
        {
            _serviceModeStore.Lock();
        }

        // Setting the property also raises the change for IsFastbootPageVisible through its
        // NotifyPropertyChangedFor attribute.
        IsServiceModeActive = enable;
        _toastService.ShowSuccess(
            "Service mode",
            enable
                ? IsFastbootPageOffered
                    ? "Service mode enabled. The Fastboot and Cloud pages are now in the sidebar."
                    : "Service mode enabled. The Cloud page is now in the sidebar."
                : "Service mode disabled.");
    }
}
