using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Pairs a shared cloud device through the server, so adb reaches it for the whole team rather than
/// just this machine.
/// </summary>
public sealed partial class PairDeviceViewModel : ObservableObject
{
    private const int CodeLength = 6;

    private readonly ICloudBridgeService _bridge;
    private readonly IAdbService _adbService;
    private readonly CloudTeamKeyGate _teamKeyGate;
    private readonly ILogger<PairDeviceViewModel> _logger;

    private CloudDevice? _device;
    private CloudBridgedSession? _session;
    private CancellationTokenSource? _opening;
    private bool _abandoned;

    public PairDeviceViewModel(
        ICloudBridgeService bridge,
        IAdbService adbService,
        CloudTeamKeyGate teamKeyGate,
        ILogger<PairDeviceViewModel> logger)
    {
        _bridge = bridge;
        _adbService = adbService;
        _teamKeyGate = teamKeyGate;
        _logger = logger;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartOverCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    [NotifyPropertyChangedFor(nameof(CanShowStart))]
    private bool _isReadyForCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowStart))]
    private bool _isPaired;

    [ObservableProperty] private string _deviceName = "";
    [ObservableProperty] private string _busyMessage = "";
    [ObservableProperty] private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string _code = "";

    /// <summary>There is nothing left to do with the <em>Start</em> button once the port is open.</summary>
    public bool CanShowStart => !IsReadyForCode && !IsPaired;

    /// <summary>Begins a new pairing for <paramref name="device"/>, resetting whatever the last one left.</summary>
    public void Prepare(CloudDevice device)
    {
        _device = device;
        // PairCommand's CanExecute also needs IsCodeComplete, so clearing Code here keeps an
        // earlier device's digits from being redeemed against this one.
        DeviceName = device.Name;
        Code = "";
        Error = null;
        IsReadyForCode = false;
        IsPaired = false;
        // Cancel leaves this set, and it would end every retry loop at once, so a dialog reopened
        // after a dismissal has to clear it before Start can do anything.
        _abandoned = false;
    }

    private bool CanStart() => !IsBusy;

    /// <summary>
    /// Opens the pairing port on the device and quotes it. Until this succeeds there is no port for
    /// <see cref="PairCommand"/> to go to, and nothing for the owner to read the code off.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        if (_device is not { } device) return;

        IsBusy = true;
        Error = null;
        BusyMessage = "Waiting for the device. If an Allow prompt appears on it, the owner has to accept that too.";

        try
        {
            await OpenTunnelAsync(device);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }
    }

    private bool CanPair() => !IsBusy && IsReadyForCode && IsCodeComplete();

    /// <summary>
    /// Redeems the owner's code over the open tunnel. This is what makes adb work from every
    /// desktop on the team rather than just this one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        // Without an open session there is no local port to pair through, which happens when the
        // last tunnel failed or was closed by Start over or Cancel.
        if (_session is not { } session || _device is not { } device) return;

        // The team key is checked before IsBusy is set, so a refusal shows its reason with the
        // buttons still usable and no tunnel is spent on it.
        var refusal = CloudPairingText.Refusal(_teamKeyGate.Check());
        if (refusal is not null)
        {
            Error = refusal;
            return;
        }

        IsBusy = true;
        Error = null;
        BusyMessage = "Pairing…";

        // Three tries in all. For example, two failures each cost a closed tunnel, a 1.5 second
        // pause and a new one, and the third failure reopens once more and then gives up.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var pairing = new CancellationTokenSource();
                // Publishing the source lets Cancel stop a pairing call that is still running. It
                // is cleared before the dispose, so Cancel never reaches a source that has already
                // been disposed.
                _opening = pairing;
                try
                {
                    await _adbService.PairAsync("127.0.0.1", session.LocalPort, Code, pairing.Token);
                }
                finally
                {
                    _opening = null;
                }

                IsPaired = true;
                IsReadyForCode = false;
                // After a successful pairing the tunnel has done its job, so it is let go at once
                // and not held open until the dialog closes.
                await CloseAsync();
                IsBusy = false;
                BusyMessage = "";
                return;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Pairing {Device} attempt {Attempt}/{Max} failed",
                    DeviceName, attempt, 3);

                // The last attempt, or one cut short by Cancel, ends the loop, so a dismissed
                // dialog never retries.
                if (attempt >= 3 || _abandoned)
                {
                    Error = ExplainPairFailure(exception);

                    // Offer another way in from here, with the tunnel refreshed so it takes a fresh port.
                    BusyMessage = "Re-opening the tunnel for another attempt…";
                    await CloseAsync();
                    // A tunnel opened after the dialog was dismissed would only be closed again
                    // straight away, so none is opened.
                    if (_abandoned) break;

                    // On final failure a fresh tunnel is still raised, so the owner can type a new
                    // code without pressing Start, and IsReadyForCode shows whether it came up.
                    await OpenTunnelAsync(device);
                    break;
                }

                BusyMessage = "Pairing…";
                await CloseAsync();
                if (_abandoned) break;

                await Task.Delay(TimeSpan.FromSeconds(1.5));
                // A dialog dismissed during the pause gets no new tunnel, and so no prompt on the device.
                if (_abandoned) break;
                await OpenTunnelAsync(device);
                // OpenTunnelAsync leaves _session null when it fails or is abandoned. That case
                // ends the loop and keeps the error from the pairing failure.
                if (_session is not { } refreshed)
                {
                    Error = ExplainPairFailure(exception);
                    break;
                }

                session = refreshed;
            }
        }

        IsBusy = false;
        BusyMessage = "";
    }

    /// <summary>Let go of the tunnel and start again from the first screen.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartOverAsync()
    {
        IsReadyForCode = false;
        Code = "";
        Error = null;

        await CloseAsync();
    }

    /// <summary>The dialog was dismissed, so stop pairing and let the tunnel go.</summary>
    public void Cancel()
    {
        // This is set before anything is cancelled, so each loop sees it when the cancelled call
        // comes back and stops without showing an error.
        _abandoned = true;
        _opening?.Cancel();
        // Fire and forget, because dismissal cannot wait. CloseAsync logs its own failures, so the
        // discarded task never faults.
        _ = CloseAsync();
    }

    /// <summary>
    /// Opens the pairing tunnel and remembers its session, asking again a few times while the
    /// device's pairing service is not there yet.
    /// </summary>
    private async Task OpenTunnelAsync(CloudDevice device)
    {
        // Only NoCodePort is retried, and only on attempts one to three. The fourth one, or any
        // other error, goes to the general handler and ends the loop with an explained error.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            using var opening = new CancellationTokenSource();
            _opening = opening;
            try
            {
                var session = await _bridge.OpenPairingAsync(device, opening.Token);
                if (_abandoned)
                {
                    // The owner walked away while we were raising the tunnel, so what this returned
                    // is ours to close.
                    _session = session;
                    await CloseAsync();
                    return;
                }

                _session = session;
                IsReadyForCode = true;
                return;
            }
            catch (CloudGatewayException exception) when (exception.Code == CloudErrorCode.NoCodePort
                                                          && attempt < 4 && !_abandoned)
            {
                // Not there yet rather than refused, so ask again before bothering the owner.
                _logger.LogDebug("Pairing service not found for {Device} (attempt {Attempt}/{Max}), retrying",
                    device.Name, attempt, 4);
            }
            catch (Exception exception)
            {
                // This clears the ready state so the code can't be redeemed against a port that
                // failed to open.
                IsReadyForCode = false;
                if (!_abandoned)
                {
                    _logger.LogError(exception, "Could not open a pairing session for {Device}", device.Name);
                    Error = ExplainOpenFailure(exception);
                }
                return;
            }
            finally
            {
                _opening = null;
            }
        }
    }

    private async Task CloseAsync()
    {
        if (_session is not { } session) return;

        // _session is cleared before the await, so a second close running at the same time, such
        // as from Cancel during a retry, finds nothing and can't disconnect the same session
        // twice.
        _session = null;
        try
        {
            await _bridge.DisconnectAsync(session.SessionId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not close the pairing session {SessionId}", session.SessionId);
        }
    }

    /// <summary>
    /// Only ASCII 0 to 9 count, so digits from other scripts or full-width digits keep Pair
    /// disabled.
    /// </summary>
    private bool IsCodeComplete() => Code.Length == CodeLength && Code.All(char.IsAsciiDigit);

    /// <summary>
    /// Separates a far end that never answered as a pairing service (a protocol fault, which typing
    /// another code cannot fix) from the other failures, where the code or its port may have changed.
    /// </summary>
    private static string ExplainPairFailure(Exception exception) =>
        exception.Message.Contains("protocol fault", StringComparison.OrdinalIgnoreCase)
            ? exception.Message + "\n\nThe tunnel carried, but the far end did not answer as a pairing service, so this is not the code and not the screen. The device's agent bridged the pairing session to something else. Its log and the gateway's say what."
            : exception.Message + "\n\nIf they closed and reopened the pairing screen, the code and its port have both changed. Use Start again rather than the new digits.";

    /// <summary>Turns a failure to open the tunnel into words the owner can act on.</summary>
    private static string ExplainOpenFailure(Exception exception) => exception switch
    {
        CloudGatewayException { Code: CloudErrorCode.NoCodePort } =>
            "The device is not showing a pairing screen. Ask the owner to open Settings → Developer options → Wireless debugging → Pair device with pairing code, then try again.",

        CloudGatewayException { Code: CloudErrorCode.Rejected } =>
            "The owner declined the request on the device.",

        CloudGatewayException { Code: CloudErrorCode.Timeout } =>
            "The device did not answer the Allow prompt in time. It can be hidden behind the pairing screen, so ask the owner to look for it and try again.",

        _ => exception.Message,
    };
}
