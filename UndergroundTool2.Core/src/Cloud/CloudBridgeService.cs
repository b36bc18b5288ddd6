using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Core.Cloud;

public sealed class CloudBridgeService : ICloudBridgeService, IDisposable
{
    /// <summary>
    /// How long the gateway's closure reason is kept when the closure raced
    /// ahead of the drop that would have consumed it.
    /// </summary>
    private const long ReasonLifetimeMs = 60_000;

    /// <summary>
    /// How long a finished teardown is remembered, so the sibling that learns
    /// of the closure a moment later can tell it lost the race rather than
    /// treating the teardown as an involuntary drop.
    /// </summary>
    private const long CleanedUpLifetimeMs = 60_000;

    private readonly ICloudGatewayClient _gateway;
    private readonly ICloudSessionService _sessions;
    private readonly IAdbService _adbService;
    private readonly ILogger<CloudBridgeService> _logger;
    /// <summary>
    /// sessionId → bridge record. The Ending flag on each record is the once-only claim every end
    /// path competes for through compare-and-swap.
    /// </summary>
    private readonly ConcurrentDictionary<string, BridgedDevice> _devicesBySession = new(StringComparer.Ordinal);
    /// <summary>
    /// sessionId → (the gateway's reason for a closure, when it offered one,
    /// and when it was noted). Read when the session ends, but bounded by age
    /// rather than held forever: an entry that is never consumed must not
    /// stay behind.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Reason, long At)> _reasonsBySession = new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions the user opened in Configure pairing rather than to connect.
    /// Recorded at open, which also keeps a pairing session out of the bridge
    /// list.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pairingSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// sessionId → tick count when cleanup finished, so a teardown that ran is
    /// what a later arrival for the same session finds out about rather than
    /// guesses.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _cleanedUpAt = new(StringComparer.Ordinal);
    /// <summary>
    /// deviceId → the last session opened for it. The entry is removed only when the gateway
    /// reports that session closed, so it can outlive the local session; HasStrandedSession relies
    /// on that.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudBridgedSession> _unclosedByDevice = new(StringComparer.Ordinal);

    public CloudBridgeService(ICloudGatewayClient gateway, ICloudSessionService sessions, IAdbService adbService, ILogger<CloudBridgeService> logger)
    {
        _gateway = gateway;
        _sessions = sessions;
        _adbService = adbService;
        _logger = logger;
        _sessions.SessionEnded += OnSessionEnded;
        _gateway.SessionStateChanged += OnSessionStateChanged;
        _gateway.DeviceChanged += OnDeviceChanged;
    }

    public event EventHandler? BridgesChanged;

    /// <summary>
    /// Raised when a session that was connected ended without the user asking
    /// it to: the device left the gateway, answered the connection with an
    /// error, or simply closed it. The Dashboard names the reason rather than
    /// letting Connect reappear with nothing explaining it.
    /// </summary>
    public event EventHandler<CloudBridgeDropped>? BridgeDropped;

    /// <summary>
    /// How long to wait before asking for a fresh relay, per attempt.
    /// </summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// How many relays a connect asks for before it gives up.
    /// </summary>
    private const int ConnectAttempts = 3;

    /// <summary>
    /// A snapshot list; pairing sessions are filtered out by the id recorded at open.
    /// </summary>
    public IReadOnlyList<CloudBridgedSession> Sessions =>
        _sessions.Sessions.Where(session => !_pairingSessions.ContainsKey(session.SessionId)).ToList();

    /// <summary>
    /// Opens Configure pairing rather than a connection: the session connects
    /// as usual, but <see cref="Sessions"/> leaves it out of the bridge list.
    /// </summary>
    public async Task<CloudBridgedSession> OpenPairingAsync(CloudDevice device, CancellationToken cancellationToken = default) =>
        await StartSessionAsync(device, CloudSessionTarget.Pairing, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Opens a session to the device and attaches adb to its loopback end, so the device is
    /// listed under the session's serial. A relay adb could not use is abandoned and a fresh one
    /// asked for, up to <see cref="ConnectAttempts"/> times; a refusal that points at pairing is
    /// not retried.
    /// </summary>
    public async Task<CloudBridgedSession> ConnectAsync(CloudDevice device, CloudSessionTarget target, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            var session = await StartSessionAsync(device, target, cancellationToken).ConfigureAwait(false);
            string result;
            try
            {
                result = await _adbService.ConnectAsync(CloudBridgedSession.LoopbackHost, session.LocalPort, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await AbandonAttemptAsync(session).ConfigureAwait(false);
                throw;
            }

            var outcome = AdbConnectResult.Classify(result);
            if (outcome.Attached())
            {
                _devicesBySession[session.SessionId] = new BridgedDevice(session, device, target);
                RaiseBridgesChanged();
                return session;
            }

            // Both are read before the abandon, whose own closure would otherwise be what they tell.
            var failure = ConnectFailure(outcome, device, target, result, FarSideReason(session.SessionId), _sessions.DeviceAnswered(session.SessionId));
            await AbandonAttemptAsync(session).ConfigureAwait(false);
            if (failure is CloudAdbConnectRejectedException || attempt == ConnectAttempts)
                throw failure;

            _logger.LogInformation("Connecting {Device} failed ({Reason}); asking for a fresh relay", device.Name, failure.Message);
            await Task.Delay(RetryDelay * attempt, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<CloudBridgedSession> StartSessionAsync(CloudDevice device, CloudSessionTarget target, CancellationToken cancellationToken)
    {
        var endpoint = _gateway.Endpoint ?? throw new InvalidOperationException("The cloud gateway is not connected.");
        var ticket = await _gateway.OpenSessionAsync(device.DeviceId, target, cancellationToken).ConfigureAwait(false);

        // Recorded before StartAsync so the session is already hidden from Sessions while it
        // connects.
        if (target is CloudSessionTarget.Pairing)
            _pairingSessions[ticket.SessionId] = 0;

        try
        {
            var session = await _sessions.StartAsync(endpoint, ticket, cancellationToken).ConfigureAwait(false);
            _unclosedByDevice[device.DeviceId] = session;
            return session;
        }
        catch
        {
            // Undoes the pairing record before rethrowing, so a failed open leaves no entry
            // behind.
            _pairingSessions.TryRemove(ticket.SessionId, out _);
            // The gateway opened this session, and left open it would keep the
            // device occupied for every retry a caller makes. Closing here is
            // what makes a retry mean something.
            await CloseGatewaySessionAsync(ticket.SessionId).ConfigureAwait(false);
            throw;
        }
    }

    public async Task DisconnectAsync(string sessionId)
    {
        var session = _sessions.Sessions.FirstOrDefault(bridged => bridged.SessionId == sessionId);
        if (session is null) return;

        // Claimed first so the SessionEnded raised by the stop below is not announced as a drop;
        // the teardown runs even if another path already claimed it.
        TryClaimEnding(sessionId);
        await TearDownAsync(session).ConfigureAwait(false);
    }

    public async Task DisconnectAllAsync()
    {
        var sessions = _sessions.Sessions;
        // Claimed before the teardowns start: sessions still running would
        // otherwise report their stop as a drop.
        foreach (var session in sessions)
            TryClaimEnding(session.SessionId);
        // Several sessions stop at once; if more than one teardown throws, the first exception is
        // rethrown.
        await Task.WhenAll(sessions.Select(TearDownAsync)).ConfigureAwait(false);
    }

    public CloudBridge? ForSerial(string serial)
    {
        var session = _sessions.Sessions.FirstOrDefault(bridged => bridged.Serial == serial);
        return session is not null && _devicesBySession.TryGetValue(session.SessionId, out var bridged)
            ? new CloudBridge(session, bridged.Device, bridged.Target)
            : null;
    }

    public CloudSessionTarget? TargetOf(string sessionId) =>
        _devicesBySession.TryGetValue(sessionId, out var bridged) ? bridged.Target : null;

    public bool HasStrandedSession(string deviceId)
    {
        if (!_unclosedByDevice.TryGetValue(deviceId, out var session))
            return false;

        // Stranded means the gateway has not reported the session closed while the session service
        // no longer runs it.
        return !_sessions.Sessions.Any(live => string.Equals(live.SessionId, session.SessionId, StringComparison.Ordinal));
    }

    public async Task ReleaseStrandedSessionAsync(string deviceId)
    {
        // Re-reads the entry after the check, because a gateway closure may have removed it in
        // between.
        if (!HasStrandedSession(deviceId) || !_unclosedByDevice.TryGetValue(deviceId, out var session))
            return;

        await TearDownAsync(session).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Unsubscribes only; open sessions are not torn down here.
        _sessions.SessionEnded -= OnSessionEnded;
        _gateway.SessionStateChanged -= OnSessionStateChanged;
        _gateway.DeviceChanged -= OnDeviceChanged;
    }

    private void OnDeviceChanged(object? sender, CloudDevice device)
    {
        foreach (var pair in _devicesBySession)
        {
            if (!string.Equals(pair.Value.Device.DeviceId, device.DeviceId, StringComparison.Ordinal))
                continue;

            // Compare-and-swap loop: the device update and the Ending flag are written together,
            // so a concurrent claim is never overwritten and only one writer sees leaving as true.
            BridgedDevice? bridged;
            var leaving = false;
            do
            {
                if (!_devicesBySession.TryGetValue(pair.Key, out bridged))
                    break;

                // A device leaving the gateway drops its session; claimed here
                // so the drop is announced with its reason.
                leaving = !device.Online && device.InUseBy is null && !bridged.Ending;
            } while (!_devicesBySession.TryUpdate(
                pair.Key,
                bridged with { Device = device, Ending = bridged.Ending || leaving },
                bridged));

            if (bridged is not null && leaving)
                EndDroppedBridge(bridged.Session);
        }
    }

    /// <summary>
    /// Holds the gateway's account of a closure and ends the bridge the
    /// closure applies to.
    /// </summary>
    private void OnSessionStateChanged(object? sender, CloudSessionStateMessage state)
    {
        if (state.State != CloudSessionPhase.Closed)
            return;
        // Runs before the claim, so the stranded record is cleared even for sessions this service
        // no longer bridges.
        ForgetUnclosed(state.SessionId);

        // Stored even when no bridge is claimed, because the SessionEnded path may be the one
        // announcing and reads the reason later.
        if (state.Reason is { Length: > 0 } reason)
            KeepReason(state.SessionId, reason);

        // Only act while the id is still this service's to speak for.
        if (TryClaimEnding(state.SessionId, out var bridged))
            EndDroppedBridge(bridged.Session);
    }

    /// <summary>
    /// Remembers the gateway's account of a closure, bounded in age so an
    /// entry whose session was never torn down here cannot survive to explain
    /// a closure it had nothing to do with.
    /// </summary>
    private void KeepReason(string sessionId, string reason)
    {
        // Eviction piggybacks on each insert; with no further closures, stale entries stay until
        // the next one arrives.
        var now = Environment.TickCount64;
        _reasonsBySession[sessionId] = (reason, now);
        foreach (var pair in _reasonsBySession)
            if (now - pair.Value.At > ReasonLifetimeMs)
                _reasonsBySession.TryRemove(pair.Key, out _);
    }

    /// <summary>
    /// The session service reporting that a session ended.
    /// </summary>
    private void OnSessionEnded(object? sender, CloudBridgedSession session)
    {
        // Racing against the sibling that learns of the same closure from the
        // gateway instead: only the path that claims the ending announces it.
        if (TryClaimEnding(session.SessionId))
        {
            // Off the caller's thread, so the teardown does not run inside the
            // callback that reported the end.
            _ = Task.Run(() => FinishEndingAsync(session, announce: true));
            // Once claimed, nothing else runs here; the claimed path owns both the teardown and
            // the announcement.
            return;
        }

        // A session with no bridge left and no cleanup recorded yet still
        // needs its teardown, but not an announcement.
        if (_devicesBySession.ContainsKey(session.SessionId) || !TryBeginCleanUp(session.SessionId))
            return;

        _ = Task.Run(() => FinishEndingAsync(session, announce: false));
    }

    /// <summary>
    /// The far side closed the session without being asked to stop it, so
    /// this stops the local end and announces the drop.
    /// </summary>
    private void EndDroppedBridge(CloudBridgedSession session)
    {
        // Fire-and-forget: failures to stop are only logged, and the cleanup and announcement
        // still run.
        _ = Task.Run(async () =>
        {
            try
            {
                await _sessions.StopAsync(session.SessionId).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Stopping cloud session {SessionId} failed", session.SessionId);
            }

            await FinishEndingAsync(session, announce: true).ConfigureAwait(false);
        });
    }

    /// <param name="announce">
    /// Whether to raise <see cref="BridgeDropped"/>. The teardown runs either
    /// way; only the announcement is once per drop.
    /// </param>
    private async Task FinishEndingAsync(CloudBridgedSession session, bool announce)
    {
        try
        {
            // The removed record supplies the last known device; when another cleanup already
            // removed it, nothing is announced.
            var removed = await CleanUpAsync(session).ConfigureAwait(false);
            if (announce)
                RaiseDropped(session, removed?.Device);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Cleaning up after cloud session {SessionId} failed", session.SessionId);
        }
    }

    /// <summary>
    /// Whether the caller is the one that gets to end the session: the first
    /// to mark its bridge as ending wins, every later arrival finds it marked.
    /// </summary>
    private bool TryClaimEnding(string sessionId)
        => TryClaimEnding(sessionId, out _);

    private bool TryClaimEnding(string sessionId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out BridgedDevice? claimed)
    {
        // Retries only while the record exists and is not yet ending; a lost TryUpdate means
        // another writer changed it, so the loop rereads and checks again.
        while (_devicesBySession.TryGetValue(sessionId, out var current) && !current.Ending)
        {
            if (_devicesBySession.TryUpdate(sessionId, current with { Ending = true }, current))
            {
                claimed = current;
                return true;
            }
        }

        claimed = null;
        return false;
    }

    private async Task TearDownAsync(CloudBridgedSession session)
    {
        try
        {
            await _sessions.StopAsync(session.SessionId).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup runs even when the stop throws, and the stop's exception still propagates
            // afterwards.
            await CleanUpAsync(session).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A connect attempt that was abandoned.
    ///
    /// Narrower than <see cref="TearDownAsync"/>: it cleans up only if no
    /// other path has done so already.
    /// </summary>
    private async Task AbandonAttemptAsync(CloudBridgedSession session)
    {
        try
        {
            await _sessions.StopAsync(session.SessionId).ConfigureAwait(false);
        }
        finally
        {
            // The stop's own SessionEnded may already have started a cleanup; the TryAdd record
            // makes only one of them run.
            if (TryBeginCleanUp(session.SessionId))
                await CleanUpAsync(session).ConfigureAwait(false);
        }
    }

    private async Task<BridgedDevice?> CleanUpAsync(CloudBridgedSession session)
    {
        // Before the awaits below, not after, so a sibling arriving during the
        // teardown already finds it recorded.
        MarkCleanedUp(session.SessionId);

        // Record removal comes before the slower adb and gateway calls, so announcements and
        // lookups stop seeing the bridge at once.
        _devicesBySession.TryRemove(session.SessionId, out var removed);
        // A pairing session carries no adb route, so there is nothing to
        // detach.
        if (!_pairingSessions.TryRemove(session.SessionId, out _))
            await DetachAdbAsync(session).ConfigureAwait(false);
        // Runs for pairing and connect sessions alike; failures are logged, not thrown.
        await CloseGatewaySessionAsync(session.SessionId).ConfigureAwait(false);

        RaiseBridgesChanged();
        return removed;
    }

    /// <summary>
    /// Whether cleanup may proceed, recording now if so.
    ///
    /// Several paths can all believe they own a teardown; only the first one
    /// to record the session here gets to run it.
    /// </summary>
    private bool TryBeginCleanUp(string sessionId)
    {
        var now = Environment.TickCount64;
        ForgetOldCleanUps(now);
        // TryAdd is the only gate: the first caller within the lifetime wins. MarkCleanedUp
        // overwrites instead, so direct teardowns always run.
        return _cleanedUpAt.TryAdd(sessionId, now);
    }

    private void MarkCleanedUp(string sessionId)
    {
        var now = Environment.TickCount64;
        ForgetOldCleanUps(now);
        _cleanedUpAt[sessionId] = now;
    }

    /// <summary>
    /// Bounds the teardown record the way the reason map is bounded: by age.
    /// </summary>
    private void ForgetOldCleanUps(long now)
    {
        // Example: an entry written at tick 1,000 is removed by any call at tick 61,001 or later,
        // more than 60,000 ms on.
        foreach (var pair in _cleanedUpAt)
            if (now - pair.Value > CleanedUpLifetimeMs)
                _cleanedUpAt.TryRemove(pair.Key, out _);
    }

    /// <summary>
    /// Drops the device's entry for a session the gateway reported closed.
    /// </summary>
    private void ForgetUnclosed(string sessionId)
    {
        foreach (var pair in _unclosedByDevice)
        {
            if (string.Equals(pair.Value.SessionId, sessionId, StringComparison.Ordinal))
            {
                // Removes only if the entry still holds this exact session, so a newer session
                // stored for the device in the meantime survives.
                _unclosedByDevice.TryRemove(pair);
                return;
            }
        }
    }

    /// <summary>
    /// The device the session is connected to is no longer out there.
    ///
    /// Skipped when another live session already owns that device's serial:
    /// disconnecting adb on the way out of an old session would detach the
    /// new, healthy one still running underneath.
    /// </summary>
    private async Task DetachAdbAsync(CloudBridgedSession session)
    {
        // Serials compare with ordinary string equality; a match on any other live session leaves
        // adb attached.
        if (_sessions.Sessions.Any(other => other.Serial == session.Serial && other.SessionId != session.SessionId))
        {
            _logger.LogDebug("Leaving {Serial} connected: a newer session already owns that port", session.Serial);
            return;
        }

        try
        {
            await _adbService.DisconnectAsync(session.Serial).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // "failed to disconnect" is what it says when adb was never
            // connected, which is exactly the state a closed session leaves
            // it in if connect itself failed part way.
            _logger.LogDebug("adb disconnect {Serial} was a no-op: {Reason}", session.Serial, exception.Message);
        }
    }

    /// <summary>
    /// Tells the gateway the local client is finished with a session.
    /// </summary>
    private async Task CloseGatewaySessionAsync(string sessionId)
    {
        try
        {
            await _gateway.CloseSessionAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogDebug("Could not tell the gateway to close {SessionId}: {Reason}", sessionId, exception.Message);
        }
    }

    /// <summary>
    /// Builds the exception only; the caller decides whether to throw it. gatewayReason and
    /// deviceAnswered feed both the pairing guess and the wording.
    /// </summary>
    private static CloudGatewayException ConnectFailure(
        AdbConnectOutcome outcome,
        CloudDevice device,
        CloudSessionTarget target,
        string result,
        string? gatewayReason,
        bool deviceAnswered)
    {
        // "Unauthorized" is the inner adb server's answer when the handshake
        // at the end of the connect is refused, which points at pairing
        // rather than at the symptom below.
        if (target == CloudSessionTarget.Adbd
            && (outcome == AdbConnectOutcome.Unauthorized
                || RefusedOverWirelessDebugging(outcome, device, gatewayReason, deviceAnswered)))
        {
            return new CloudAdbConnectRejectedException(
                $"Could not connect to {device.Name}. The device may need pairing.");
        }

        return new CloudGatewayException(
            $"Could not connect to {device.Name}: {Explain(outcome, result, gatewayReason, deviceAnswered)}.");
    }

    /// <summary>
    /// adb gave up although the device answered, over wireless debugging, and
    /// the gateway either gave no reason or only reported the agent gone:
    /// read as a refusal that needs pairing.
    /// </summary>
    private static bool RefusedOverWirelessDebugging(
        AdbConnectOutcome outcome,
        CloudDevice device,
        string? gatewayReason,
        bool deviceAnswered) =>
        outcome == AdbConnectOutcome.Unanswered
        && device.IsWirelessDebugging
        && deviceAnswered
        && gatewayReason is null or "agentGone";

    /// <summary>
    /// Names the most informative cause available: the gateway's machine
    /// reason, then the local outcome, then whatever adb said.
    /// </summary>
    private static string Explain(AdbConnectOutcome outcome, string result, string? gatewayReason, bool deviceAnswered)
    {
        if (gatewayReason is { Length: > 0 } reason)
        {
            // Unless the agent left after the device had answered: then the
            // local outcome says more than the gateway's reason.
            if (!(reason == "agentGone" && deviceAnswered))
                return ConnectCause(reason);
        }

        // An unknown outcome falls back to adb's own text, trimmed of a trailing period, since the
        // message appends its own.
        return outcome switch
        {
            AdbConnectOutcome.Unanswered => deviceAnswered
                ? "adb gave up after the device answered"
                : "the device did not answer",
            AdbConnectOutcome.Refused => "this computer's end of the tunnel was not listening",
            AdbConnectOutcome.Unauthorized => "adb could not authenticate with the device",
            _ => result.Trim().TrimEnd('.'),
        };
    }

    /// <summary>
    /// The gateway's machine reasons, worded for a failed connect. The
    /// closure copy in <see cref="ExplainReason"/> words the same reasons for
    /// a session that had been working.
    /// </summary>
    private static string ConnectCause(string reason) => reason switch
    {
        "adbdUnreachable" => "the agent could not reach adb on the device",
        "attachTimeout" => "the device's agent never attached to the session",
        "agentGone" => "the device's agent stopped talking to the gateway",
        "agentFailed" => "the device's agent stopped",
        "internal" => "the device's agent failed with an internal error",
        "accessRevoked" => "access to it was withdrawn",
        "clientClosed" => "the session was closed",
        _ => reason,
    };

    /// <summary>
    /// Destructive read: a second call for the same session returns null.
    /// </summary>
    private string? TakeReason(string sessionId)
    {
        // A reason's only reader is the drop that reason was noted for.
        return _reasonsBySession.TryRemove(sessionId, out var kept) ? kept.Reason : null;
    }

    /// <summary>
    /// The closure reason being acted on, taken once, with "clientGone"
    /// treated as no reason at all.
    /// </summary>
    private string? FarSideReason(string sessionId)
    {
        var reason = TakeReason(sessionId);
        // "clientGone" is dropped so the generic drop wording is used in its place.
        return reason == "clientGone" ? null : reason;
    }

    private void RaiseBridgesChanged()
    {
        CloudEvent.Raise(() => BridgesChanged?.Invoke(this, EventArgs.Empty), _logger, "cloud bridge change");
    }

    /// <param name="device">
    /// The device as last known to the bridge; nothing is announced without it.
    /// </param>
    private void RaiseDropped(CloudBridgedSession session, CloudDevice? device)
    {
        if (device is null)
            return;

        // Taken once and kept: the diagnostic and the display below both need
        // it.
        var reason = FarSideReason(session.SessionId);
        _logger.LogWarning(
            "Cloud bridge for {Device} ({Serial}) dropped: {Reason}; the device gave {OfflineReason}",
            device.Name,
            session.Serial,
            reason is { Length: > 0 } named ? named : "no reason given",
            device.OfflineReason ?? "no reason for leaving");

        // The device's own account of its departure where there is one, the
        // gateway's otherwise.
        var dropped = new CloudBridgeDropped(device.Name, CloudDepartureText.DropCause(device) ?? ExplainReason(reason));
        CloudEvent.Raise(() => BridgeDropped?.Invoke(this, dropped), _logger, "cloud bridge drop");
    }

    /// <summary>
    /// What the gateway said about a closure it initiated.
    /// </summary>
    private static string ExplainReason(string? reason) => reason switch
    {
        "adbdUnreachable" => "the agent could no longer reach adb on the device",
        "accessRevoked" => "access to it was withdrawn, and it no longer appears in your device list",
        "attachTimeout" => "the device's agent never attached to the session, and the gateway stopped waiting",
        "agentFailed" => "the device's agent stopped",
        "agentGone" => "the device's agent stopped talking to the gateway",
        "internal" => "the device's agent failed with an internal error, and its log has the reason",
        "clientClosed" => "the session was closed",
        null or "" => "the connection dropped",
        _ => reason,
    };

    /// <summary>
    /// Record equality on all fields is what TryUpdate compares, so a concurrent change to any
    /// field makes a swap fail and retry.
    /// </summary>
    private sealed record BridgedDevice(CloudBridgedSession Session, CloudDevice Device, CloudSessionTarget Target)
    {
        /// <summary>
        /// End-of-session has been claimed, so the drop is announced once.
        /// Preserved across device updates.
        /// </summary>
        public bool Ending { get; init; }
    }
}
