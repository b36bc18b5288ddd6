using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>Mint an enrolment link, show it as a QR, and optionally deliver it over an attached cable.</summary>
public sealed partial class EnrollDeviceViewModel : ObservableObject
{
    private readonly ICloudGatewayClient gateway;
    private readonly ICloudOnboardingService onboarding;
    private readonly IDeviceMonitorService monitor;
    private readonly IClipboardService clipboard;
    private readonly IUiDispatcher dispatcher;
    private readonly ILogger<EnrollDeviceViewModel> logger;

    /// <summary>Non-null when the page is re-enrolling an existing device rather than minting a new one.</summary>
    private string? _reEnrollingDeviceId;

    /// <summary>1 while a <see cref="IUiDispatcher.Post"/>ed refresh is queued, so a burst of cable events posts once.</summary>
    private int _refreshQueued;

    /// <summary>The handler subscribed to <c>IDeviceMonitorService</c>, held so Cancel can remove it.</summary>
    private EventHandler? _cableChanged;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MintCommand))]
    private string _deviceName;

    [ObservableProperty]
    private CloudGroupChoice? _selectedGroup;

    [ObservableProperty]
    private bool _askTheOwnerEachTime;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MintCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyLinkCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetUpAttachedDeviceCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyLinkCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetUpAttachedDeviceCommand))]
    private string? _link;

    [ObservableProperty]
    private IImage? _qrCode;

    [ObservableProperty]
    private bool _linkCopied;

    [ObservableProperty]
    private string _expiryText;

    [ObservableProperty]
    private string _mintedSummary;

    [ObservableProperty]
    private string _setupStatus;

    [ObservableProperty]
    private string? _setupError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpAttachedDeviceCommand))]
    private string? _attachedSerial;

    /// <summary>The running setup, held so Cancel can stop it.</summary>
    private CancellationTokenSource? _setup;

    public EnrollDeviceViewModel(ICloudGatewayClient gateway, ICloudOnboardingService onboarding,
        IDeviceMonitorService monitor, IClipboardService clipboardService, IUiDispatcher dispatcher,
        ILogger<EnrollDeviceViewModel> logger)
    {
        this.gateway = gateway;
        this.onboarding = onboarding;
        this.monitor = monitor;
        this.clipboard = clipboardService;
        this.dispatcher = dispatcher;
        this.logger = logger;

        _deviceName = "";
        _askTheOwnerEachTime = true;
        _expiryText = "";
        _mintedSummary = "";
        _setupStatus = "";
        Groups = [];
    }

    /// <summary>The target group choice, led by <see cref="CloudGroupChoice.Ungrouped" />.</summary>
    public ObservableCollection<CloudGroupChoice> Groups { get; }

    /// <summary>Prepare the page for a re-enrolment of an existing device.</summary>
    public void PrepareReEnrolment(IEnumerable<CloudGroupChoice> groups, CloudDevice device)
    {
        Prepare(groups);
        // Set after Prepare, since Prepare clears the id; reversing the two would mint a new
        // device instead of re-enrolling.
        _reEnrollingDeviceId = device.DeviceId;
        DeviceName = device.Name;
        // Falls back to Ungrouped when the device's group is not in the list; Groups[0] always
        // exists because Prepare adds Ungrouped first.
        SelectedGroup = Groups.FirstOrDefault(g => g.GroupId == device.GroupId) ?? Groups[0];
    }

    /// <summary>Clear any earlier mint and load the group choice, as the page opens.</summary>
    public void Prepare(IEnumerable<CloudGroupChoice> groups)
    {
        _reEnrollingDeviceId = null;

        Groups.Clear();
        Groups.Add(CloudGroupChoice.Ungrouped);
        // Choices with a null GroupId are dropped so Ungrouped appears once, as the first entry.
        foreach (var group in groups.Where(g => g.GroupId != null))
        {
            Groups.Add(group);
        }

        SelectedGroup = Groups[0];
        DeviceName = "";
        ErrorMessage = null;
        Link = null;
        LinkCopied = false;
        QrCode = null;
        ExpiryText = "";
        SetupStatus = "";
        SetupError = null;
        MintedSummary = "";

        WatchTheCable();
        RefreshAttachedDevice();
    }

    /// <summary>Called by the page's close path, so an open setup does not keep running after Done.</summary>
    public void Cancel()
    {
        _setup?.Cancel();
        if (_cableChanged is not null)
        {
            // Both events share one delegate, so both unsubscriptions must happen before the field
            // is cleared.
            monitor.DevicesChanged -= _cableChanged;
            monitor.ActiveDeviceChanged -= _cableChanged;
            _cableChanged = null;
        }
    }

    /// <summary>Watch the cable so the device that turns up appears on its own, with no Refresh.</summary>
    private void WatchTheCable()
    {
        // Prepare runs on every page open, so without this guard each open would add another pair
        // of handlers and fire duplicate refreshes.
        if (_cableChanged is not null)
        {
            return;
        }

        // The lambda is kept in a field because removing a new lambda in Cancel would not match
        // this delegate and the handler would stay subscribed.
        _cableChanged = (_, _) => QueueRefresh();
        monitor.DevicesChanged += _cableChanged;
        monitor.ActiveDeviceChanged += _cableChanged;
    }

    /// <summary>Marshal a <see cref="RefreshAttachedDevice" /> onto the UI thread, latched to one queued at a time.</summary>
    /// <remarks>
    /// The monitor's events may arrive off the UI thread, and the refresh writes a view-model
    /// property the binding engine reads on the UI thread, so it has to be posted. The latch keeps
    /// a burst of events down to a single queued refresh.
    /// </remarks>
    private void QueueRefresh()
    {
        // Exchange returns the old value, so only the caller that flips 0 to 1 posts; later events
        // in the burst see 1 and drop out until the posted work runs.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
        {
            dispatcher.Post(() =>
            {
                // The latch is cleared before reading the monitor, so an event that lands during
                // this refresh queues another one rather than being lost.
                Interlocked.Exchange(ref _refreshQueued, 0);
                RefreshAttachedDevice();
            });
        }
    }

    /// <summary>
    /// Point <see cref="AttachedSerial" /> at the authorised attached cable, or at nothing.
    /// Safe to call from the UI thread.
    /// </summary>
    /// <remarks>
    /// <see cref="IDeviceMonitorService.ActiveDevice" /> is the monitor's own reading of which
    /// serial is attached and authorised. A wireless active device is not offered here.
    /// </remarks>
    private void RefreshAttachedDevice()
    {
        DeviceInfo? device = monitor.ActiveDevice;
        AttachedSerial = device is not null
            && device.State == DeviceConnectionState.Online
            && !device.IsWireless
            ? device.Serial
            : null;
    }

    /// <summary>Deliver the minted link over the attached cable and switch the phone on.</summary>
    [RelayCommand(CanExecute = nameof(CanSetUpAttachedDevice))]
    private async Task SetUpAttachedDeviceAsync()
    {
        // The null-forgiving reads rely on CanSetUpAttachedDevice, which only enables the command
        // when both values are set.
        string link = Link!;
        string serial = AttachedSerial!;

        using CancellationTokenSource setup = new();
        // Cancel reads this field to stop the setup; the finally block clears it before the using
        // disposes the source.
        this._setup = setup;
        IsBusy = true;
        SetupError = null;
        try
        {
            // Progress captures the synchronisation context at construction, so step reports raise
            // SetupStatus on the thread that started the command.
            var progress = new Progress<string>(step => SetupStatus = step);
            string switchedOn = await onboarding.EnableAsync(serial, link, progress, setup.Token);
            SetupStatus = CloudGrantText.SetUpDone(switchedOn);
        }
        catch (OperationCanceledException)
        {
            // Left the page: nothing to tell the user.
        }
        catch (CloudOnboardingException ex) when (ex.LinkSpent)
        {
            // A spent one-use link: the only way forward is a fresh mint, so say that
            // instead of only showing the cause.
            logger.LogError(ex, "Could not enable cloud access on {Serial}", serial);
            SetupError = ex.Message;
            // Clearing Link also disables Copy and Set Up through their NotifyCanExecuteChangedFor
            // attributes, so the spent link cannot be resent.
            Link = null;
            LinkCopied = false;
            QrCode = null;
            ExpiryText = "";
            SetupStatus = "That link cannot be reused. Mint a new one and try again.";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not enable cloud access on {Serial}", serial);
            SetupError = ex.Message;
        }
        finally
        {
            // Reset in finally so a failure or cancellation never leaves every command disabled.
            IsBusy = false;
            this._setup = null;
        }
    }

    /// <summary>Usable once a link has been minted and an authorised cable is attached.</summary>
    private bool CanSetUpAttachedDevice() => !IsBusy && Link is not null && AttachedSerial is not null;

    /// <summary>The mint command is usable once a name has been typed.</summary>
    private bool CanMint() => !IsBusy && !string.IsNullOrWhiteSpace(DeviceName);

    /// <summary>Copying needs a minted link and nothing else in flight on this well.</summary>
    private bool CanCopyLink() => !IsBusy && Link is not null;

    [RelayCommand(CanExecute = nameof(CanMint))]
    private async Task MintAsync()
    {
        // Checked before IsBusy is set, so this early return never leaves the page busy.
        if (gateway.Endpoint == null)
        {
            ErrorMessage = "Connect to the gateway first. An enrollment link is minted against it.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var request = new CloudEnrollmentRequest
            {
                Name = DeviceName.Trim(),
                GroupId = SelectedGroup?.GroupId,
                ConsentPolicy = AskTheOwnerEachTime
                    ? CloudConsentPolicy.Prompt
                    : CloudConsentPolicy.OnceOnDevice,
                DeviceId = _reEnrollingDeviceId,
            };

            CloudEnrollment enrollment = await gateway.MintEnrollmentAsync(request);

            Link = enrollment.Url;
            // A new link has not been copied yet, even if the previous one was.
            LinkCopied = false;
            QrCode = QrCodeImage.Render(enrollment.Url);
            ExpiryText =
                "Single use, and it expires " +
                enrollment.ExpiresAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) + ".";
            MintedSummary = CloudEnrollmentText.Minted(
                request.Name, SelectedGroup?.GroupId is not null ? SelectedGroup.Name : null, request.ConsentPolicy);

            logger.LogInformation("Minted an enrollment link for {DeviceName}", DeviceName.Trim());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not mint an enrollment link");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopyLink))]
    private async Task CopyLinkAsync()
    {
        try
        {
            // A false result means no window was available to reach the clipboard, as opposed to
            // an exception thrown by the copy itself.
            if (await clipboard.SetTextAsync(Link))
            {
                LinkCopied = true;
                return;
            }

            ErrorMessage = "There is no window to reach the clipboard through.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not copy the enrollment link");
            ErrorMessage = ex.Message;
        }
    }
}
