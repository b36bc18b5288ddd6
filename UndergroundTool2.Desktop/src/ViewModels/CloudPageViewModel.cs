using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// The Cloud page: every device the gateway knows about, grouped, and what can be done to it —
/// connect it into adb or through the agent, disconnect it, move, forget or update it — and the
/// groups themselves: create, rename, change who sees them, delete.
/// </summary>
/// <remarks>
/// The lists are read from the gateway on Refresh and then kept current by its broadcasts, which
/// are overlaid onto what is on screen rather than replacing it, so rows keep their state (an
/// open editor, a connect in progress) while the gateway talks.
/// </remarks>
public sealed partial class CloudPageViewModel : ObservableObject
{
    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudBridgeService _bridges;
    private readonly ICloudOnboardingService _onboarding;
    private readonly CloudConnectionOwner _connection;
    private readonly ICloudAccessGate _accessGate;
    private readonly ISettingsService _settings;
    private readonly IAdbService _adbService;
    private readonly IDialogService _dialogs;
    private readonly IToastService _toasts;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<CloudPageViewModel> _logger;

    /// <summary>The devices and groups as last heard from the gateway; what the rows are built from.</summary>
    private IReadOnlyList<CloudDevice> _devices = [];
    private IReadOnlyList<CloudGroup> _groups = [];
    private IReadOnlyList<CloudUser> _users = [];
    private string? _publishedAgentVersion;

    /// <summary>Rows by device id, kept across renders so a row that changes group keeps its state.</summary>
    private readonly Dictionary<string, CloudDeviceItem> _rows = new(StringComparer.Ordinal);

    /// <summary>Devices whose adb route has failed from here in this sitting, so the agent route leads.</summary>
    private readonly HashSet<string> _adbFailed = new(StringComparer.Ordinal);

    /// <summary>Connects under way, by device id, held so the row's Cancel can stop its own.</summary>
    private readonly Dictionary<string, CancellationTokenSource> _connecting = new(StringComparer.Ordinal);

    /// <summary>The page-level job the busy strip shows, held so its Cancel can stop it.</summary>
    private CancellationTokenSource? _job;

    private bool _isVisible;

    public CloudPageViewModel(
        ICloudGatewayClient gateway,
        ICloudBridgeService bridges,
        ICloudOnboardingService onboarding,
        CloudConnectionOwner connection,
        ICloudAccessGate accessGate,
        ISettingsService settings,
        IAdbService adbService,
        IDialogService dialogs,
        IToastService toasts,
        IUiDispatcher dispatcher,
        ILogger<CloudPageViewModel> logger)
    {
        _gateway = gateway;
        _bridges = bridges;
        _onboarding = onboarding;
        _connection = connection;
        _accessGate = accessGate;
        _settings = settings;
        _adbService = adbService;
        _dialogs = dialogs;
        _toasts = toasts;
        _dispatcher = dispatcher;
        _logger = logger;

        Visibility = new CloudAudiencePicker();
        MoveChoices = [CloudGroupChoice.Ungrouped];

        // Every one of these may be raised off the UI thread, so each posts before it touches a row.
        _gateway.DeviceChanged += (_, device) => _dispatcher.Post(() => OnDeviceChanged(device));
        _gateway.DeviceGone += (_, deviceId) => _dispatcher.Post(() => OnDeviceGone(deviceId));
        _gateway.DevicesChanged += (_, devices) => _dispatcher.Post(() => OnDevicesChanged(devices));
        _gateway.GroupsChanged += (_, groups) => _dispatcher.Post(() => OnGroupsChanged(groups));
        _gateway.UsersChanged += (_, users) => _dispatcher.Post(() => _users = users);
        _bridges.BridgesChanged += (_, _) => _dispatcher.Post(ApplyBridges);
        _bridges.BridgeDropped += (_, dropped) => _toasts.ShowWarning("Cloud", dropped.Sentence);
        _gateway.IdentityChanged += (_, _) => _dispatcher.Post(RefreshLock);
        _connection.StateChanged += (_, _) => _dispatcher.Post(OnConnectionChanged);
    }

    /// <summary>One entry per group, in the order <see cref="CloudDeviceSections.Plan"/> lays them out.</summary>
    public ObservableCollection<CloudGroupItem> Groups { get; } = [];

    /// <summary>Where a device can be moved to: no group, then every group. Shared by every row.</summary>
    private ObservableCollection<CloudGroupChoice> MoveChoices { get; }

    /// <summary>The groups a device can be enrolled into or moved to.</summary>
    public IEnumerable<CloudGroupChoice> MoveTargets => MoveChoices;

    /// <summary>Who the group being created is for.</summary>
    public CloudAudiencePicker Visibility { get; }

    /// <summary>A refresh is reading the lists.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _busy;

    /// <summary>What the line at the top says about the connection.</summary>
    [ObservableProperty]
    private string _connectionStatus = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateGroupCommand))]
    private string _newGroupName = "";

    [ObservableProperty]
    private string _filter = "";

    /// <summary>A page-level job (an agent update) is running; what the busy strip shows.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isBusy;

    /// <summary>What the busy strip says about the job.</summary>
    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isCancellable;

    /// <summary>Cloud support is not open on this installation.</summary>
    public bool IsUnsupported => !_accessGate.IsGranted;

    /// <summary>The page holds a live connection to the gateway, so its lists can be read and changed.</summary>
    public bool IsLocked => !IsUnsupported && _gateway.IsConnected;

    /// <summary>No gateway address or token is saved, so there is nothing to connect with until Settings has one.</summary>
    public bool NeedsKey => !IsUnsupported
        && (string.IsNullOrWhiteSpace(_settings.Settings.CloudGatewayUrl) || string.IsNullOrWhiteSpace(_settings.Settings.CloudUserToken));

    /// <summary>
    /// Whether a new group can be given an audience: the gateway names who is signed in, so "only
    /// me" and chosen people mean something.
    /// </summary>
    public bool IsPrivate => IsLocked && _gateway.CurrentUser is not null;

    /// <summary>Connected, and no group shows, whether because there are none or the search hides them all.</summary>
    public bool IsEmpty => IsLocked && !Busy && !Groups.Any(group => group.IsMatch);

    public string EmptyStateText => CloudSearchTerm.IsActive(Filter)
        ? CloudDeviceSearch.NothingMatches(Filter)
        : "No device is enrolled yet. Enrol a device mints the link that brings one in.";

    /// <summary>Reads the access gate and the connection again, for the bindings that follow them.</summary>
    public void RefreshLock()
    {
        OnPropertyChanged(nameof(IsUnsupported));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(NeedsKey));
        OnPropertyChanged(nameof(IsPrivate));
        OnPropertyChanged(nameof(IsEmpty));
        RefreshCommand.NotifyCanExecuteChanged();
        CreateGroupCommand.NotifyCanExecuteChanged();
        ConnectionStatus = ConnectionText();
    }

    public void OnNavigatedTo()
    {
        _isVisible = true;
        if (IsLocked)
            _ = RefreshAsync();
    }

    public void OnNavigatedFrom() => _isVisible = false;

    /// <summary>A panel on one device, kept current by the gateway; the caller disposes it.</summary>
    public CloudDevicePanel OpenDevicePanel(CloudDeviceItem item) =>
        CloudDevicePanel.Open(_gateway, _bridges, _adbService, item.Device, () => _publishedAgentVersion, _logger);

    /// <summary>Tells the gateway adb on the device is paired now, so every computer on the team sees it.</summary>
    public async Task ReportPairingSucceededAsync(string deviceId)
    {
        try
        {
            await _gateway.ReportAdbPairedAsync(deviceId);
            _adbFailed.Remove(deviceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not report the pairing of {DeviceId}", deviceId);
            await _dialogs.ShowErrorAsync("Pairing", "The device is paired, but the gateway could not be told: " + ex.Message);
        }
    }

    /// <summary>Asks before a re-enrolment replaces the device's key.</summary>
    public async Task<bool> ConfirmReEnrolAsync(CloudDeviceItem item)
    {
        if (item.ReEnrolBlockedReason is { } blocked)
        {
            await _dialogs.ShowInfoAsync("Re-enrol", blocked);
            return false;
        }

        return await _dialogs.ConfirmAsync(
            $"Re-enrol {item.Name}?",
            "A new link replaces the key the device's agent holds now. Until the owner opens the new link on the device, it cannot reach the gateway.",
            "Continue",
            "Cancel");
    }

    /// <summary>Clears the new-group flyout and seeds its audience with the people there are to choose from.</summary>
    public void BeginNewGroup()
    {
        NewGroupName = "";
        var candidates = _gateway.CurrentUser is { } me
            ? Candidates(me)
            : [];
        Visibility.Seed(candidates, CloudAudienceChoice.Everyone);
    }

    private bool CanRefresh() => !Busy && IsLocked;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        if (Busy || !IsLocked)
            return;

        Busy = true;
        try
        {
            var devices = _gateway.ListDevicesAsync();
            var groups = _gateway.ListGroupsAsync();
            _devices = await devices;
            _groups = await groups;

            // Both of these only add to what the rows say; a gateway that will not answer them
            // still lists its devices.
            try
            {
                _publishedAgentVersion = await _gateway.GetPublishedAgentVersionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "The gateway did not say which agent is the newest");
            }

            if (_gateway.CurrentUser is not null)
            {
                try
                {
                    _users = await _gateway.ListUsersAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogInformation(ex, "The gateway did not list the users a group can be shared with");
                }
            }

            Render();
            ConnectionStatus = ConnectionText();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read the cloud device list");
            ConnectionStatus = "Could not read the device list: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private bool CanCreateGroup() => IsLocked && !string.IsNullOrWhiteSpace(NewGroupName);

    [RelayCommand(CanExecute = nameof(CanCreateGroup))]
    private async Task CreateGroupAsync()
    {
        var name = NewGroupName.Trim();
        var (visibility, members) = IsPrivate ? AudienceOf(Visibility) : (CloudGroupVisibility.Unmanaged, []);
        await GatewayAsync("Create group", () => _gateway.CreateGroupAsync(name, visibility, members));
        NewGroupName = "";
    }

    private bool CanCancel() => IsBusy && IsCancellable;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        _job?.Cancel();
        Status = "Cancelling…";
    }

    partial void OnFilterChanged(string value) => ApplyFilter();

    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    /// <summary>Rebuilds the rows from the lists, reusing every row and group that is still there.</summary>
    private void Render()
    {
        var sections = CloudDeviceSections.Plan(_devices, _groups);

        // Where a device can go follows the groups there are.
        MoveChoices.Clear();
        MoveChoices.Add(CloudGroupChoice.Ungrouped);
        foreach (var section in sections.Where(section => section.GroupId is not null))
            MoveChoices.Add(new CloudGroupChoice(section.GroupId, section.Name));

        var kept = new List<CloudGroupItem>();
        foreach (var section in sections)
        {
            var group = Groups.FirstOrDefault(existing => existing.GroupId == section.GroupId) ?? NewGroup(section);
            group.Update(section);
            group.Devices.Clear();
            foreach (var device in section.Devices)
                group.Devices.Add(Row(device));
            kept.Add(group);
        }

        // The collection is put in plan order in place, so bound expanders are not recreated.
        for (var index = 0; index < kept.Count; index++)
        {
            var at = Groups.IndexOf(kept[index]);
            if (at < 0)
                Groups.Insert(index, kept[index]);
            else if (at != index)
                Groups.Move(at, index);
        }
        while (Groups.Count > kept.Count)
            Groups.RemoveAt(Groups.Count - 1);

        // Rows for devices that have gone are dropped, and a connect they had is let go.
        foreach (var gone in _rows.Keys.Where(id => !_devices.Any(device => device.DeviceId == id)).ToList())
            _rows.Remove(gone);

        ApplyBridges();
        ApplyFilter();
    }

    private CloudGroupItem NewGroup(CloudDeviceSection section) => new(section)
    {
        Caller = () => _gateway.CurrentUser,
        Colleagues = () => _users,
        RenameCommand = RenameGroupCommand,
        BeginRenameCommand = BeginRenameGroupCommand,
        CancelRenameCommand = CancelRenameGroupCommand,
        DeleteCommand = DeleteGroupCommand,
        EditVisibilityCommand = EditGroupVisibilityCommand,
        SetVisibilityCommand = SetGroupVisibilityCommand,
        CancelVisibilityCommand = CancelGroupVisibilityCommand,
    };

    /// <summary>The row for a device, made once and then only updated.</summary>
    private CloudDeviceItem Row(CloudDevice device)
    {
        if (_rows.TryGetValue(device.DeviceId, out var row))
        {
            row.Update(device);
            return row;
        }

        row = new CloudDeviceItem(device)
        {
            ConnectCommand = ConnectCommand,
            ConnectSyntheticCommand = ConnectSyntheticCommand,
            DisconnectCommand = DisconnectCommand,
            MoveCommand = MoveCommand,
            ForgetCommand = ForgetCommand,
            UpdateAgentCommand = UpdateAgentCommand,
            AskForScreenCommand = AskForScreenCommand,
            CancelCommand = CancelConnectCommand,
            MoveTargets = MoveChoices,
            Caller = () => _gateway.CurrentUser,
            PublishedAgentVersion = () => _publishedAgentVersion,
            SessionKind = _bridges.TargetOf,
            HasStrandedSession = _bridges.HasStrandedSession,
            AdbHasFailedHere = _adbFailed.Contains,
        };
        _rows[device.DeviceId] = row;
        return row;
    }

    /// <summary>Points every row at the session this computer holds on its device, if any.</summary>
    private void ApplyBridges()
    {
        var sessions = _bridges.Sessions;
        foreach (var row in _rows.Values)
        {
            row.SessionId = sessions.FirstOrDefault(session => session.DeviceId == row.DeviceId)?.SessionId;
            // A session closing sits behind the same id; the row reads it through its own callbacks.
            row.Refresh();
        }
    }

    /// <summary>
    /// Narrows the rows to the search. Groups the search opens remember they were shut, so
    /// clearing it shuts them again.
    /// </summary>
    private void ApplyFilter()
    {
        var active = CloudSearchTerm.IsActive(Filter);
        foreach (var group in Groups)
        {
            var any = false;
            foreach (var row in group.Devices)
            {
                row.IsMatch = CloudDeviceSearch.Matches(row.Device, group.GroupId is null ? null : group.Name, Filter);
                any |= row.IsMatch;
            }

            group.IsMatch = !active || any;
            if (active && any && !group.IsExpanded)
            {
                group.CollapsedBeforeSearch = true;
                group.IsExpanded = true;
            }
            else if (!active && group.CollapsedBeforeSearch)
            {
                group.CollapsedBeforeSearch = false;
                group.IsExpanded = false;
            }
            group.NotifyCountChanged();
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyStateText));
    }

    private void OnDeviceChanged(CloudDevice device)
    {
        var known = _devices.Any(existing => existing.DeviceId == device.DeviceId);
        _devices = known ? CloudRenderedDevices.With(_devices, device) : [.. _devices, device];

        // A device that stays in its group is updated in place; anything else re-lays the list.
        if (known && _rows.TryGetValue(device.DeviceId, out var row) && row.Device.GroupId == device.GroupId)
        {
            row.Update(device);
            ApplyFilter();
        }
        else
        {
            Render();
        }
    }

    private void OnDeviceGone(string deviceId)
    {
        _devices = CloudRenderedDevices.Without(_devices, deviceId);
        Render();
    }

    private void OnDevicesChanged(IReadOnlyList<CloudDevice> devices)
    {
        _devices = devices;
        Render();
    }

    private void OnGroupsChanged(IReadOnlyList<CloudGroup> groups)
    {
        _groups = groups;
        // A group that left the directory takes its devices with it.
        _devices = CloudRenderedDevices.InGroups(_devices, groups);
        Render();
    }

    private void OnConnectionChanged()
    {
        RefreshLock();
        if (IsLocked)
        {
            if (_isVisible)
                _ = RefreshAsync();
            return;
        }

        // Without a connection the lists say nothing true, so they go.
        _devices = [];
        _groups = [];
        Render();
    }

    /// <summary>What the strip at the top says about the connection.</summary>
    private string ConnectionText()
    {
        if (NeedsKey)
            return "Add the gateway address and your token in Settings to use the cloud.";
        if (IsLocked)
        {
            var who = CloudUserText.ConnectedAs(_gateway.CurrentUser);
            var host = _gateway.Endpoint?.BaseUrl.Host;
            var where = host is null ? "Connected to the gateway" : $"Connected to {host}";
            return who.Length == 0 ? where : $"{where} · {who}";
        }
        return _connection.State switch
        {
            CloudConnectionState.Connecting => "Connecting to the gateway…",
            CloudConnectionState.LostConnection => CloudUserText.NoLongerConnected(_connection.LastKnownUser, _connection.Failure),
            _ => _settings.Settings.CloudGatewayEnabled
                ? CloudUserText.NoLongerConnected(_connection.LastKnownUser, _connection.Failure)
                : "The cloud is switched off in Settings.",
        };
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ConnectAsync(CloudDeviceItem? item) => OpenAsync(item, CloudSessionTarget.Adbd);

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ConnectSyntheticAsync(CloudDeviceItem? item) => OpenAsync(item, CloudSessionTarget.Synthetic);

    /// <summary>
    /// Bridges the device into adb along the route asked for. The row shows the connect while it
    /// runs and can cancel it.
    /// </summary>
    private async Task OpenAsync(CloudDeviceItem? item, CloudSessionTarget target)
    {
        if (item is null || item.InProgress || item.IsBridged)
            return;
        if (item.ConnectBlockedReason is { } blocked)
        {
            await _dialogs.ShowInfoAsync("Connect", blocked);
            return;
        }

        using var connecting = new CancellationTokenSource();
        _connecting[item.DeviceId] = connecting;
        item.ProgressText = "Connecting…";
        try
        {
            var session = await _bridges.ConnectAsync(item.Device, target, connecting.Token);
            item.SessionId = session.SessionId;
            if (target == CloudSessionTarget.Adbd)
                _adbFailed.Remove(item.DeviceId);
            _toasts.ShowSuccess("Cloud", $"{item.Name} is connected as {session.Serial}.");
        }
        catch (OperationCanceledException)
        {
            // Cancelled from the row: nothing to tell.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not connect {Device}", item.Name);
            // A failed adb route lets the agent route lead on this row for the rest of the sitting.
            if (target == CloudSessionTarget.Adbd)
                _adbFailed.Add(item.DeviceId);
            await _dialogs.ShowErrorAsync("Connect", ex.Message);
        }
        finally
        {
            _connecting.Remove(item.DeviceId);
            item.ProgressText = null;
            item.Refresh();
        }
    }

    [RelayCommand]
    private void CancelConnect(CloudDeviceItem? item)
    {
        if (item is not null && _connecting.TryGetValue(item.DeviceId, out var connecting))
        {
            connecting.Cancel();
            item.ProgressText = "Cancelling…";
        }
    }

    /// <summary>Closes the session this computer holds on the device, or releases one the gateway is still holding for it.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DisconnectAsync(CloudDeviceItem? item)
    {
        if (item is null)
            return;

        try
        {
            if (item.SessionId is { } sessionId)
            {
                await _bridges.DisconnectAsync(sessionId);
            }
            else if (item.CanReleaseStrandedSession)
            {
                await _bridges.ReleaseStrandedSessionAsync(item.DeviceId);
                _toasts.ShowSuccess("Cloud", CloudStrandedSessionText.Released(item.Name));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not disconnect {Device}", item.Name);
            await _dialogs.ShowErrorAsync("Disconnect", ex.Message);
        }
        finally
        {
            ApplyBridges();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task MoveAsync(CloudDeviceItem? item)
    {
        if (item is null || item.MoveTarget is not { } target)
            return;
        if (item.MoveBlockedReason is { } blocked)
        {
            await _dialogs.ShowInfoAsync("Move", blocked);
            return;
        }

        await GatewayAsync("Move", () => _gateway.MoveDeviceAsync(item.DeviceId, target.GroupId));
        item.MoveTarget = null;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ForgetAsync(CloudDeviceItem? item)
    {
        if (item is null)
            return;
        if (item.ForgetBlockedReason is { } blocked)
        {
            await _dialogs.ShowInfoAsync("Forget", blocked);
            return;
        }

        var sure = await _dialogs.ConfirmAsync(
            $"Forget {item.Name}?",
            "The gateway retires the device and drops it from every list. It comes back only when its owner opens a new enrolment link.",
            "Forget",
            "Cancel");
        if (sure)
            await GatewayAsync("Forget", () => _gateway.ForgetDeviceAsync(item.DeviceId));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AskForScreenAsync(CloudDeviceItem? item)
    {
        if (item is null || !item.CanAskTheOwner)
            return;

        try
        {
            await _gateway.RequestScreenShareAsync(item.DeviceId, CancellationToken.None);
            _toasts.ShowSuccess("Cloud", CloudScreenShareText.Asked(item.Name));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not ask the owner of {Device}", item.Name);
            await _dialogs.ShowErrorAsync(CloudScreenShareText.Ask, ex.Message);
        }
    }

    /// <summary>
    /// Installs the newest agent over the adb session open on the device, and waits for the device
    /// to report the new version.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAgentAsync(CloudDeviceItem? item)
    {
        if (item is null || IsBusy || !item.CanShowUpdate)
            return;
        if (_bridges.Sessions.FirstOrDefault(session => session.SessionId == item.SessionId) is not { } session)
            return;

        using var job = new CancellationTokenSource();
        _job = job;
        IsCancellable = true;
        IsBusy = true;
        Status = $"Updating the agent on {item.Name}…";
        var before = item.Device.AgentVersion;
        try
        {
            var outcome = await _onboarding.InstallOverTheSessionAsync(
                item.DeviceId,
                session.Serial,
                async token =>
                {
                    var apk = await _onboarding.DownloadAgentAsync(token);
                    return await _adbService.InstallApkAsync(session.Serial, apk, replaceExisting: true, cancellationToken: token);
                },
                version => version is not null && !string.Equals(version, before, StringComparison.Ordinal),
                new Progress<string>(step => Status = step),
                job.Token);

            if (outcome == CloudAgentUpdateOutcome.PendingConfirmation)
                _toasts.ShowWarning("Cloud", $"{item.Name} dropped the session before the new agent reported in. The device reappears once it connects.");
            else
                _toasts.ShowSuccess("Cloud", $"The agent on {item.Name} is up to date.");
        }
        catch (OperationCanceledException)
        {
            // Cancelled from the strip: nothing to tell.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not update the agent on {Device}", item.Name);
            await _dialogs.ShowErrorAsync("Update agent", ex.Message);
        }
        finally
        {
            _job = null;
            IsBusy = false;
            IsCancellable = false;
            Status = "";
        }
    }

    [RelayCommand]
    private void BeginRenameGroup(CloudGroupItem? group) => group?.BeginNameEdit();

    [RelayCommand]
    private void CancelRenameGroup(CloudGroupItem? group) => group?.CancelNameEdit();

    [RelayCommand]
    private async Task RenameGroupAsync(CloudGroupItem? group)
    {
        if (group?.GroupId is not { } groupId || group.EditName?.Trim() is not { Length: > 0 } name)
            return;

        if (await GatewayAsync("Rename group", () => _gateway.RenameGroupAsync(groupId, name)))
            group.CancelNameEdit();
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(CloudGroupItem? group)
    {
        if (group?.GroupId is not { } groupId)
            return;

        var sure = await _dialogs.ConfirmAsync(
            $"Delete {group.Name}?",
            group.Devices.Count == 0
                ? "The group is empty, so nothing else changes."
                : "Its devices are retired with it. A retired device returns only when its owner opens a new enrolment link.",
            "Delete",
            "Cancel");
        if (sure)
            await GatewayAsync("Delete group", () => _gateway.DeleteGroupAsync(groupId));
    }

    [RelayCommand]
    private void EditGroupVisibility(CloudGroupItem? group) => group?.BeginAudienceEdit();

    [RelayCommand]
    private void CancelGroupVisibility(CloudGroupItem? group)
    {
        if (group is not null)
            group.IsEditingAudience = false;
    }

    [RelayCommand]
    private async Task SetGroupVisibilityAsync(CloudGroupItem? group)
    {
        if (group?.GroupId is not { } groupId)
            return;

        var (visibility, members) = AudienceOf(group.Audience);
        if (await GatewayAsync("Visibility", () => _gateway.SetGroupVisibilityAsync(groupId, visibility, members)))
            group.IsEditingAudience = false;
    }

    /// <summary>
    /// Sends one change to the gateway, which broadcasts the outcome to every list, this one
    /// included. A refusal is shown; the return says whether it went through.
    /// </summary>
    private async Task<bool> GatewayAsync(string title, Func<Task> change)
    {
        try
        {
            await change();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Title} failed", title);
            await _dialogs.ShowErrorAsync(title, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// What a picker's choice means on the wire: everyone is an unmanaged group, while only me and
    /// chosen people are managed groups whose members are the ones that may see it.
    /// </summary>
    private (CloudGroupVisibility Visibility, IReadOnlyList<string> Members) AudienceOf(CloudAudiencePicker picker) =>
        picker.Choice switch
        {
            CloudAudienceChoice.OnlyMe when _gateway.CurrentUser is { UserId: { } me } => (CloudGroupVisibility.Managed, [me]),
            CloudAudienceChoice.Chosen => (CloudGroupVisibility.Managed, picker.ChosenMembers),
            _ => (CloudGroupVisibility.Unmanaged, []),
        };

    /// <summary>Everybody a new group could be shared with, the signed-in user first and ticked.</summary>
    private IReadOnlyList<CloudAudienceCandidate> Candidates(CloudIdentity me) =>
        CloudGroupAudience.Seed(new CloudGroup { GroupId = Guid.Empty, Name = "", Visibility = CloudGroupVisibility.Unmanaged }, _users, me);
}
