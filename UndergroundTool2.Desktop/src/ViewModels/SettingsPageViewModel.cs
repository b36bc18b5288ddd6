using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Core.Logging;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>Backs the Settings page: which folder new output is made in, and which theme the app wears.</summary>
public partial class SettingsPageViewModel : ObservableObject
{
    /// <summary>What the settings say before anyone has been asked for a folder.</summary>
    private const string FolderNotSet = "Not set. You are asked on the first save.";

    /// <summary>What the cloud-gateway cards say before anyone has typed anything in.</summary>
    private const string NotSet = "Not set";

    /// <summary>The mask shown in place of the hidden part of a saved token.</summary>
    private const string Secret = "••••••••";

    private readonly ISettingsService _settingsService;
    private readonly IOutputFolderService _outputFolderService;
    private readonly IDialogService _dialogService;
    private readonly ThemeService _themeService;
    private readonly FileLoggerProvider _fileLoggerProvider;
    private readonly MainWindowViewModel _shellViewModel;
    private readonly UpdateCoordinator _updates;
    private readonly GuideWindowService _guide;
    private readonly IShellService _shellService;
    private readonly ICloudGatewayClient _cloudGateway;
    private readonly CloudConnectionOwner _cloudConnection;
    private readonly IServiceOptionsStore _serviceOptionsStore;
    private readonly CloudTokenRotation _tokenRotation;
    private readonly IAdbServerRestart _adbServerRestart;
    private readonly IToastService _toastService;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<SettingsPageViewModel> _logger;

    [ObservableProperty]
    private string _outputDirectory;

    [ObservableProperty]
    private AppTheme _selectedTheme;

    [ObservableProperty]
    private bool _debugLoggingEnabled;

    [ObservableProperty]
    private bool _killAdbOnExit;

    [ObservableProperty]
    private bool _checkUpdatesAtStartup;

    /// <summary>
    /// Whether Cloud functions runs in this app. Switching it hands the change to the connection owner.
    /// </summary>
    [ObservableProperty]
    private bool _cloudGatewayEnabled;

    /// <summary>The gateway address typed into the edit window.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProbeCloudGatewayCommand))]
    private string _cloudGatewayUrl;

    /// <summary>The token typed into the edit window.</summary>
    [ObservableProperty]
    private string _cloudUserToken;

    [ObservableProperty]
    private bool _areServiceOptionsUnlocked;

    /// <summary>
    /// Whether the gateway edit window, with its address, token and Test button, is open.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingCloudGateway;

    /// <summary>
    /// The note shown in the gateway window, or empty while there is nothing to say.
    /// </summary>
    [ObservableProperty]
    private string _cloudGatewayStatus = "";

    /// <summary>
    /// Whether the probe is taking longer than a test is supposed to, so the window can say it is still
    /// waiting for an answer.
    /// </summary>
    [ObservableProperty]
    private bool _isProbeSlow;

    /// <summary>How long a probe gets before the window admits this is slower than a test should be.</summary>
    private static readonly TimeSpan ProbePatience = TimeSpan.FromMilliseconds(400);

    /// <summary>Version of the running build, for the About card.</summary>
    public string AppVersion => AppInfo.Version;

    /// <summary>
    /// Where the rotated log files are kept - the Open folder row surfaces the path
    /// alongside the button, so a user who wants it plain on screen has it.
    /// </summary>
    public string LogDirectory => AppPaths.LogDirectory;

    /// <summary>Whether service mode is active, as the shell reports it.</summary>
    public bool IsServiceModeActive => _shellViewModel.IsServiceModeActive;

    /// <summary>
    /// Whether the Service options card is on screen at all: only where the fastboot page is offered
    /// and service mode is active.
    /// </summary>
    public bool IsServiceOptionsCardVisible => MainWindowViewModel.IsFastbootPageOffered && IsServiceModeActive;

    /// <summary>The themes the dropdown offers, in the order the enum declares them.</summary>
    public IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    /// <summary>The FFmpeg notice printed under the About card.</summary>
    public string LgplNotice { get; } = "Includes FFmpeg and libusb under the GNU LGPL, version 2.1.";

    public SettingsPageViewModel(
        ISettingsService settingsService,
        IOutputFolderService outputFolderService,
        IDialogService dialogService,
        ThemeService themeService,
        FileLoggerProvider fileLoggerProvider,
        MainWindowViewModel shellViewModel,
        UpdateCoordinator updates,
        GuideWindowService guide,
        IShellService shellService,
        ICloudGatewayClient cloudGateway,
        CloudConnectionOwner cloudConnection,
        IServiceOptionsStore serviceOptionsStore,
        CloudTokenRotation tokenRotation,
        IAdbServerRestart adbServerRestart,
        IToastService toastService,
        IUiDispatcher dispatcher,
        ILogger<SettingsPageViewModel> logger)
    {
        _cloudGateway = cloudGateway;
        _cloudConnection = cloudConnection;
        _tokenRotation = tokenRotation;
        _adbServerRestart = adbServerRestart;
        _toastService = toastService;
        _serviceOptionsStore = serviceOptionsStore;
        _dispatcher = dispatcher;
        _logger = logger;
        // Starts in whatever state the store reports.
        _areServiceOptionsUnlocked = serviceOptionsStore.IsUnlocked;

        _settingsService = settingsService;
        _outputFolderService = outputFolderService;
        _dialogService = dialogService;
        _themeService = themeService;
        _fileLoggerProvider = fileLoggerProvider;
        _shellViewModel = shellViewModel;
        _updates = updates;
        _guide = guide;
        _shellService = shellService;

        // The backing fields are seeded directly, not through the properties. Setting the
        // properties would fire the On...Changed handlers, which save the settings, reapply the
        // theme and start a cloud connection change while the page is only being built.
        AppSettings current = settingsService.Settings;
        _outputDirectory = current.OutputDirectory ?? FolderNotSet;
        _selectedTheme = current.Theme;
        _debugLoggingEnabled = current.DebugLoggingEnabled;
        _killAdbOnExit = current.KillAdbOnExit;
        _checkUpdatesAtStartup = current.CheckUpdatesAtStartup;
        _cloudGatewayEnabled = current.CloudGatewayEnabled;
        _cloudGatewayUrl = current.CloudGatewayUrl ?? "";
        _cloudUserToken = current.CloudUserToken ?? "";
        // The edit window starts open only while neither an address nor a token is saved.
        _isEditingCloudGateway = current.CloudGatewayUrl == null && current.CloudUserToken == null;

        // Keeps the service-mode properties in step with the shell.
        _shellViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainWindowViewModel.IsServiceModeActive))
            {
                // This also raises IsServiceOptionsCardVisible because it is derived from
                // IsServiceModeActive.
                OnPropertyChanged(nameof(IsServiceModeActive));
                OnPropertyChanged(nameof(IsServiceOptionsCardVisible));
            }
        };
        // Both events are handed to the UI dispatcher rather than handled on whichever thread
        // raises them, because the handlers raise property and CanExecute notifications the view
        // binds to.
        _cloudConnection.StateChanged += (_, _) => _dispatcher.Post(RefreshCloudIdentity);
        _updates.Changed += (_, _) => _dispatcher.Post(RefreshUpdates);
    }

    partial void OnSelectedThemeChanged(AppTheme value)
    {
        // ApplyCurrent takes no theme, so the new value is written to settings before it is
        // applied.
        _settingsService.Settings.Theme = value;
        _settingsService.Save();
        _themeService.ApplyCurrent();
    }

    partial void OnDebugLoggingEnabledChanged(bool value)
    {
        _settingsService.Settings.DebugLoggingEnabled = value;
        _settingsService.Save();
        // Unticking lowers the file log back to Information, not to a stricter level.
        _fileLoggerProvider.MinimumLevel = value ? LogLevel.Debug : LogLevel.Information;
        _shellViewModel.RefreshFromSettings();
    }

    partial void OnKillAdbOnExitChanged(bool value)
    {
        _settingsService.Settings.KillAdbOnExit = value;
        _settingsService.Save();
    }

    partial void OnCheckUpdatesAtStartupChanged(bool value)
    {
        _settingsService.Settings.CheckUpdatesAtStartup = value;
        _settingsService.Save();
    }

    partial void OnCloudGatewayEnabledChanged(bool value)
    {
        // This is deliberately not awaited: the property setter returns at once and the outcome
        // arrives later. ApplyCloudGatewayEnabledAsync catches its own exceptions, so none are
        // left unobserved.
        _ = ApplyCloudGatewayEnabledAsync(value);
    }

    partial void OnCloudGatewayUrlChanged(string value)
    {
        // Any edit to the address clears the old note, so it never describes an address that is no
        // longer typed.
        CloudGatewayStatus = "";
    }

    private bool CanProbeCloudGateway()
    {
        return CloudProtocol.ParseBaseUrl(CloudGatewayUrl) is not null;
    }

    /// <summary>
    /// Checks what the gateway makes of a token, without connecting and without changing anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProbeCloudGateway))]
    private async Task ProbeCloudGatewayAsync(CancellationToken cancellationToken)
    {
        Uri? probed = CloudProtocol.ParseBaseUrl(CloudGatewayUrl);
        // Stripped as Save strips it, so the probe tests the token that Save would keep.
        string? token = Blank(StripNonToken(CloudUserToken));
        // A blank token stops here before the note is cleared, so the previous note stays on
        // screen with the warning.
        if (token is null)
        {
            _toastService.ShowWarning("Cloud", "Set the gateway address and your token first.");
            return;
        }

        CloudGatewayStatus = "";
        // probed is non-null here because the command can run only while ParseBaseUrl accepts
        // CloudGatewayUrl. NotifyCanExecuteChangedFor on that property re-checks this on every
        // edit.
        bool encrypted = CloudProtocol.IsEncrypted(probed!);
        CloudTokenProbe probe;
        try
        {
            Task<CloudTokenProbe> probing = _cloudGateway.ProbeTokenAsync(
                new CloudGatewayEndpoint(probed!, token),
                cancellationToken);

            // After ProbePatience, say the probe is slow and keep waiting anyway: this is still the
            // answer to the question that was asked.
            if (await Task.WhenAny(probing, Task.Delay(ProbePatience, CancellationToken.None)) != probing)
            {
                IsProbeSlow = true;
            }

            probe = await probing.ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A fault past what the client reports in its result. The probe's outcome is recorded as no
            // answer, so the user is not shown a previous probe's result as if it were this one.
            _logger.LogWarning(exception, "The cloud gateway token probe failed unexpectedly");
            probe = CloudTokenProbe.NoAnswer(exception.Message);
        }
        finally
        {
            // This clears on success and on failure alike, so the slow note never outlives the
            // probe it belonged to.
            IsProbeSlow = false;
        }

        // Only an accepted token prompts the connection owner to reconsider. A refused or
        // unanswered probe leaves the connection as it is.
        if (probe.Accepted)
        {
            // An accepted token lets the connection owner reconsider its state against this endpoint.
            await _cloudConnection.ReconsiderAsync(new CloudGatewayEndpoint(probed!, token), cancellationToken)
                .ConfigureAwait(true);
        }

        string message = CloudConnectionText.Probe(probe, encrypted);
        // Success needs both an accepted token and an encrypted address. An accepted token over an
        // unencrypted address still warns.
        if (probe.Accepted && encrypted)
        {
            _toastService.ShowSuccess("Cloud", message);
        }
        else
        {
            // A refused token or an unencrypted connection is shown as a warning.
            _toastService.ShowWarning("Cloud", message);
        }
    }

    /// <summary>
    /// Unlocks the service options once the passcode dialog has accepted, and tells the store.
    /// </summary>
    /// <param name="remember">Whether "Remember on this computer" was ticked in that dialog.</param>
    public void UnlockServiceOptions(bool remember)
    {
        // The page flag flips first so the options appear at once. The store decides whether the
        // unlock outlasts this run.
        AreServiceOptionsUnlocked = true;
        _serviceOptionsStore.Unlock(remember);
        // The placeholder adds the remembered phrase only when remember is true, and nothing
        // otherwise.
        _logger.LogInformation("Service options unlocked{Remembered}", remember ? " and remembered on this computer" : "");
    }

    [RelayCommand]
    private void LockServiceOptions()
    {
        // This locks the page and the store together, whether or not the unlock was remembered.
        AreServiceOptionsUnlocked = false;
        _serviceOptionsStore.Lock();
    }

    /// <summary>
    /// Plain text for the line under the gateway address, or empty while there is nothing worth showing.
    /// </summary>
    public string CloudConnectionStatus => _cloudConnection.State switch
    {
        CloudConnectionState.Connecting => "Connecting…",
        CloudConnectionState.LostConnection => CloudUserText.NoLongerConnected(
            _cloudConnection.LastKnownUser,
            _cloudConnection.Failure),
        _ => ""
    };

    /// <summary>
    /// Who this machine is connected as, read from the gateway client, or empty while not connected.
    /// </summary>
    public string ConnectedAs => _cloudGateway.IsConnected ? CloudUserText.ConnectedAs(_cloudGateway.CurrentUser) : "";

    /// <summary>Admin buttons appear only for an admin the gateway has confirmed is still connected.</summary>
    public bool CanManageUsers => _cloudGateway.IsConnected && _cloudGateway.CurrentUser is { IsAdmin: true };

    /// <summary>The role line beside Manage users, or empty while not connected.</summary>
    public string CloudRoleDescription => !_cloudGateway.IsConnected || _cloudGateway.CurrentUser is null ? ""
        : CanManageUsers ? "Administrator: you can add, disable and remove the gateway's users." : "Member: an administrator manages the users and their tokens.";

    /// <summary>Whether there is a running session whose token can be regenerated.</summary>
    public bool CanRotateOwnToken => _cloudGateway.IsConnected && _cloudGateway.CurrentUser is not null;

    /// <summary>
    /// Whether there is a credential in the saved settings to sign out of.
    /// Probed live rather than mirrored into a field - a new field nothing else moves goes stale.
    /// </summary>
    public bool CanSignOut => !string.IsNullOrEmpty(_settingsService.Settings.CloudUserToken);

    /// <summary>
    /// "Edit" once there is a saved credential to sign out of, "Log in" before that.
    /// </summary>
    public string CloudGatewayActionLabel => CanSignOut ? "Edit" : "Log in";

    /// <summary>
    /// Regenerates this session's token and switches the stored credential to it, so this machine
    /// stays connected. The old token stops working.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRotateOwnToken))]
    private async Task RotateOwnTokenAsync(CancellationToken cancellationToken)
    {
        if (!await _dialogService.ConfirmAsync(
                CloudUserText.RegenerateOwnHeading,
                CloudUserText.RegeneratingYourOwn,
                CloudUserText.RegenerateAction,
                "Cancel").ConfigureAwait(true))
        {
            return;
        }

        CloudRotationOutcome outcome = await _tokenRotation.RotateOwnTokenAsync(cancellationToken).ConfigureAwait(true);

        await ShowAsync(outcome).ConfigureAwait(true);
    }

    /// <summary>Reflects a rotation's outcome locally and surfaces the token (One-time secrets).</summary>
    private async Task ShowAsync(CloudRotationOutcome outcome)
    {
        // Mirror what was stored locally - the Settings field and the read-only display.
        CloudUserToken = _settingsService.Settings.CloudUserToken ?? "";
        OnPropertyChanged(nameof(CloudUserTokenDisplay));
        RefreshCloudIdentity();

        // A rotation that produced a token shows it once in a dialog with a copy button; everything
        // else is a toast.
        if (outcome is { Result: CloudRotationResult.Rotated, Token: { Length: > 0 } token })
        {
            await _dialogService.ShowTokenAsync(
                CloudUserText.RotatedOwnHeading,
                outcome.Message,
                token,
                new TokenDialogText(
                    CloudUserText.CopyTokenAction,
                    CloudUserText.Copied,
                    CloudUserText.NoWindowToCopyThrough,
                    CloudUserText.ClipboardRefused))
                .ConfigureAwait(true);
        }
        else if (outcome.Result == CloudRotationResult.Rotated)
        {
            _toastService.ShowSuccess("Cloud", outcome.Message);
        }
        else
        {
            _toastService.ShowWarning("Cloud", outcome.Message);
        }

        // Ended sessions get their own warning in addition to the toast or dialog above, so a
        // successful rotation can show both.
        if (outcome.SessionsEnded > 0)
        {
            _toastService.ShowWarning("Cloud", CloudUserText.SessionsEnded(outcome.SessionsEnded));
        }
    }

    /// <summary>
    /// Re-reads values that can change while the page is shown - someone may have edited the output
    /// folder from the picker's Options. Called whenever the page is opened.
    /// </summary>
    public void Refresh()
    {
        // With no folder saved, the box shows the placeholder text rather than an empty string.
        OutputDirectory = _settingsService.Settings.OutputDirectory ?? FolderNotSet;
        RefreshCloudIdentity();
    }

    /// <summary>
    /// Re-reads the cloud fields. The settings store is shared and writes itself straight to disk,
    /// so a rotation that stored while this page was open would otherwise keep showing the old token.
    /// </summary>
    private void RefreshCloudIdentity()
    {
        OnPropertyChanged(nameof(CloudConnectionStatus));
        OnPropertyChanged(nameof(ConnectedAs));
        OnPropertyChanged(nameof(CanManageUsers));
        OnPropertyChanged(nameof(CloudRoleDescription));
        OnPropertyChanged(nameof(CanRotateOwnToken));
        OnPropertyChanged(nameof(CanSignOut));
        OnPropertyChanged(nameof(CloudGatewayActionLabel));
        // CanRotateOwnToken and CanSignOut are computed live, so the buttons are told to re-query
        // whenever the identity may have moved.
        RotateOwnTokenCommand.NotifyCanExecuteChanged();
        SignOutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Opens this session's log folder in the platform's file manager.
    /// </summary>
    [RelayCommand]
    private void OpenAppLogFolder()
    {
        _shellService.OpenFolder(AppPaths.LogDirectory);
    }

    /// <summary>
    /// Opens the release notes in the guide window — shipped with the build.
    /// </summary>
    [RelayCommand]
    private void OpenReleaseNotes()
    {
        _guide.Show(GuideCatalog.ReleaseNotesId);
    }

    /// <summary>
    /// Opens the bundled third-party notice file in the platform's default text handler.
    /// </summary>
    [RelayCommand]
    private void OpenLicences()
    {
        _shellService.OpenFile(AppPaths.ThirdPartyNoticesFile);
    }

    /// <summary>Asks for a new output folder; a cancelled picker keeps the current one.</summary>
    [RelayCommand]
    private async Task ChangeOutputFolderAsync()
    {
        string? chosen = await _outputFolderService.PromptForRootAsync().ConfigureAwait(true);
        // A cancelled picker returns null and leaves the shown folder unchanged.
        if (chosen is not null)
        {
            OutputDirectory = chosen;
        }
    }

    /// <summary>The status line's text — empty unless a check is running, has succeeded, or found something.</summary>
    public string UpdateStatus => UpdateStatusText.Line(_updates.Phase, _updates.Available?.Version, _updates.DownloadProgress);

    /// <summary>
    /// Whether the check and install controls mean anything on this build. Where updates are not
    /// supported the card says the feature is unavailable rather than offering buttons that cannot work.
    /// </summary>
    public bool IsUpdateSupported => _updates.Phase != UpdatePhase.Unsupported;

    /// <summary>Whether an update has been found and is ready to install.</summary>
    public bool CanUpdateNow => _updates.Phase == UpdatePhase.Available;

    /// <summary>Whether something will move on its own, so the buttons stand still until it does.</summary>
    public bool IsUpdateWorking => _updates.Phase is UpdatePhase.Checking or UpdatePhase.Downloading;

    /// <summary>Whether the found update carries notes the viewer can open.</summary>
    public bool HasUpdateNotes => _updates.Phase == UpdatePhase.Available
        && !string.IsNullOrWhiteSpace(_updates.Available?.NotesMarkdown);

    /// <summary>The notes button's caption, naming the version the notes are for.</summary>
    public string UpdateNotesLabel => UpdateStatusText.WhatsIn(_updates.Available?.Version ?? "");

    /// <summary>The update being offered, or <c>null</c>. For the desktop's in-page notes panel.</summary>
    public AvailableUpdate? AvailableUpdate => _updates.Available;

    private bool CanCheckUpdates()
    {
        UpdatePhase phase = _updates.Phase;
        // Checking, Downloading and Unsupported all block a new check, as does any phase not
        // listed here.
        return phase is UpdatePhase.Unchecked or UpdatePhase.UpToDate or UpdatePhase.Available;
    }

    /// <summary>Looks for a newer version — once, now.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckUpdatesAsync(CancellationToken cancellationToken)
    {
        // A false result means the check itself failed. Finding no update is still true and is
        // handled below.
        if (!await _updates.CheckAsync(cancellationToken).ConfigureAwait(true))
        {
            _toastService.ShowWarning(UpdateStatusText.ToastTitle, UpdateStatusText.CheckFailed);
            return;
        }

        // Only an outcome worth a toast gets one; the status line carries the rest.
        string? message = UpdateStatusText.CheckOutcome(_updates.Phase, _updates.Available?.Version);
        // A null message means the outcome is not worth a toast, and only the status line shows
        // it.
        if (message is not null)
        {
            _toastService.ShowSuccess(UpdateStatusText.ToastTitle, message);
        }
    }

    /// <summary>
    /// Downloads and installs the offered update; a failure is reported as a warning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateNow))]
    private async Task UpdateNowAsync(CancellationToken cancellationToken)
    {
        // A false result is the only failure reported here. Progress shows through the
        // coordinator's change events.
        if (!await _updates.UpdateNowAsync(cancellationToken).ConfigureAwait(true))
        {
            _toastService.ShowWarning(UpdateStatusText.ToastTitle, UpdateStatusText.UpdateFailed);
        }
    }

    /// <summary>Re-reads the update status whenever the coordinator reports a change.</summary>
    private void RefreshUpdates()
    {
        OnPropertyChanged(nameof(UpdateStatus));
        OnPropertyChanged(nameof(CanUpdateNow));
        OnPropertyChanged(nameof(IsUpdateWorking));
        OnPropertyChanged(nameof(HasUpdateNotes));
        OnPropertyChanged(nameof(UpdateNotesLabel));
        OnPropertyChanged(nameof(AvailableUpdate));
        // Both commands' CanExecute depend on the phase, so they are re-queried along with the
        // properties above.
        CheckUpdatesCommand.NotifyCanExecuteChanged();
        UpdateNowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Restarts the shared ADB server.</summary>
    [RelayCommand]
    private async Task RestartAdbServerAsync()
    {
        await _adbServerRestart.RestartAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Hands a change of the enabled switch to the connection owner and shows what came of it.
    /// </summary>
    private async Task ApplyCloudGatewayEnabledAsync(bool enabled)
    {
        CloudGatewayStatus = "";
        try
        {
            CloudConnectionOutcome outcome = await _cloudConnection.SetEnabledAsync(enabled).ConfigureAwait(true);
            // Show refreshes the identity fields, so the catch below refreshes them itself to
            // match.
            Show(outcome);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not change the cloud gateway connection");
            _toastService.ShowWarning("Cloud", exception.Message);
            // After a failure the fields are re-read so the card reflects whatever state the owner
            // was left in.
            RefreshCloudIdentity();
        }
    }

    private void Show(CloudConnectionOutcome outcome)
    {
        switch (outcome.State)
        {
            case CloudConnectionState.Connected:
                _toastService.ShowSuccess("Cloud", outcome.Message);
                break;

            case CloudConnectionState.Offline:
                // The card's note is the right place for this; a toast would only be shouting at the
                // operator's own click.
                CloudGatewayStatus = outcome.Message;
                break;

            // A lost connection with an empty message shows nothing. Connecting and any other
            // state show nothing either, but the identity fields below are refreshed in every
            // case.
            case CloudConnectionState.LostConnection when outcome.Message.Length > 0:
                _toastService.ShowWarning("Cloud", outcome.Message);
                break;
        }

        RefreshCloudIdentity();
    }

    /// <summary>The saved address, or "Not set".</summary>
    public string CloudGatewayUrlDisplay => _settingsService.Settings.CloudGatewayUrl ?? NotSet;

    /// <summary>
    /// The saved token as shown: the part up to its first dot, with the rest masked. Never the whole token.
    /// </summary>
    public string CloudUserTokenDisplay
    {
        get
        {
            string? token = _settingsService.Settings.CloudUserToken;
            // A null or empty saved token shows "Not set" rather than the mask.
            return string.IsNullOrEmpty(token) ? NotSet : Redact(token);
        }
    }

    /// <summary>
    /// Opens the edit window with the boxes as they stand.
    /// </summary>
    [RelayCommand]
    private void EditCloudGateway()
    {
        IsEditingCloudGateway = true;
    }

    /// <summary>
    /// Signs out of the gateway and clears the token box.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private async Task SignOutAsync()
    {
        // The owner signs out before the box is cleared. CanSignOut then reads the saved token,
        // which the owner is expected to have removed.
        await _cloudConnection.SignOutAsync().ConfigureAwait(true);
        CloudUserToken = "";
        OnPropertyChanged(nameof(CloudUserTokenDisplay));
        RefreshCloudIdentity();
        _toastService.ShowSuccess("Cloud", "Signed out");
    }

    /// <summary>
    /// Opens the edit window on what is already saved.
    /// </summary>
    public void EditCloudCredentials()
    {
        // The boxes are reseeded from what is saved, not left with what was last typed.
        SeedCloudGatewayBoxes();
        IsEditingCloudGateway = true;
    }

    /// <summary>Backs out of the window without writing anything.</summary>
    [RelayCommand]
    private void CancelCloudGatewayEdit()
    {
        // The boxes are reloaded before closing, so discarded typing does not reappear the next
        // time the window opens.
        SeedCloudGatewayBoxes();
        IsEditingCloudGateway = false;
    }

    /// <summary>
    /// Reloads the window's boxes from the saved settings and clears the note, so nothing a previous
    /// visit left typed can be Tested or Saved.
    /// </summary>
    private void SeedCloudGatewayBoxes()
    {
        AppSettings current = _settingsService.Settings;
        CloudGatewayUrl = current.CloudGatewayUrl ?? "";
        CloudUserToken = current.CloudUserToken ?? "";
        CloudGatewayStatus = "";
    }

    /// <summary>
    /// Writes the address and token and closes the window. A blank address clears back to "no gateway
    /// configured"; a blank token clears the saved one. A changed address or token is applied at once -
    /// by switching credentials on a connected gateway, or by connecting otherwise; typing the same
    /// values back is a no-op.
    /// </summary>
    [RelayCommand]
    private async Task SaveCloudGatewayAsync()
    {
        // A blank address skips this check on purpose so that it can clear the saved gateway. Only
        // a non-blank address that ParseBaseUrl rejects is refused.
        if (!string.IsNullOrWhiteSpace(CloudGatewayUrl) && CloudProtocol.ParseBaseUrl(CloudGatewayUrl) is null)
        {
            // Refused here, where it was typed, rather than saved and failing on the first connection.
            CloudGatewayStatus = "That is not an address this tool can dial. It needs to start with https, http, wss or ws.";
            return;
        }

        AppSettings settings = _settingsService.Settings;
        string? url = Blank(CloudGatewayUrl);
        // Stripping runs before Blank, so quotes, spaces and line breaks picked up by a copy are
        // dropped first. For example, "\"ab.12\"\n" is saved as "ab.12". Input made only of
        // dropped characters ends up empty and clears the saved token.
        string? token = Blank(StripNonToken(CloudUserToken));
        // This compares against the saved values before they are overwritten below, so it has to
        // stay ahead of the assignments. The comparison is ordinal, so a change in letter case
        // alone counts as a change and triggers a reconnect.
        bool changed = !string.Equals(url, settings.CloudGatewayUrl, StringComparison.Ordinal)
            || !string.Equals(token, settings.CloudUserToken, StringComparison.Ordinal);
        // These are saved before the branch below because ReconnectWithSavedCredentialAsync and
        // ConnectAsync take no credentials and act on what is stored.
        settings.CloudGatewayUrl = url;
        settings.CloudUserToken = token;
        _settingsService.Save();
        OnPropertyChanged(nameof(CloudGatewayUrlDisplay));
        OnPropertyChanged(nameof(CloudUserTokenDisplay));
        RefreshCloudIdentity();
        CloudGatewayStatus = "";

        // The window closes before any network call. A connect or reconnect result is reported
        // afterwards through toasts or the card's note.
        IsEditingCloudGateway = false;

        // An unchanged save only closes the window.
        if (!changed)
        {
            return;
        }

        // Credential apply decides whether this switches accounts on a connected device or connects/disconnects.
        if (_cloudGateway.IsConnected)
        {
            CloudRotationOutcome outcome = await _tokenRotation.ReconnectWithSavedCredentialAsync().ConfigureAwait(true);
            await ShowAsync(outcome).ConfigureAwait(true);
        }
        else
        {
            CloudConnectionOutcome connection = await _cloudConnection.ConnectAsync().ConfigureAwait(true);
            Show(connection);
        }
    }

    /// <summary>
    /// The token up to and including its first dot, with the rest masked; the mask alone when there is
    /// no such dot.
    /// </summary>
    private static string Redact(string token)
    {
        // A dot at index 0 gives dotIndex 0, which fails the test, so a token starting with a dot
        // shows only the mask. Everything after the dot is masked, so "ab12.xyz" shows as
        // "ab12.••••••••" and "ab12" with no dot shows "••••••••".
        int dotIndex = token.IndexOf('.', StringComparison.Ordinal);
        return dotIndex > 0 ? string.Concat(token.AsSpan(0, dotIndex + 1), Secret.AsSpan()) : Secret;
    }

    /// <summary>Blank input means "clear it"; anything else is trimmed.</summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps only ASCII letters, digits and dots, dropping the quoting, spaces and newlines a copy may
    /// have dragged along.
    /// </summary>
    private static string StripNonToken(string value) =>
        new(value.Where(c => char.IsAsciiLetterOrDigit(c) || c == '.').ToArray());
}
