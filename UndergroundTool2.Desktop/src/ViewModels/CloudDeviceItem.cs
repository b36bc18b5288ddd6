using System;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// One device in the cloud list. <see cref="Device"/> is replaced wholesale on every
/// refresh rather than mutated.
/// </summary>
public sealed partial class CloudDeviceItem : ObservableObject
{
    public CloudDeviceItem(CloudDevice device)
    {
        _device = device;
        MoveTargets = Array.Empty<CloudGroupChoice>();
        _isMatch = true;
    }

    [ObservableProperty] private CloudDevice _device;
    [ObservableProperty] private string? _sessionId;
    [ObservableProperty] private CloudGroupChoice? _moveTarget;
    [ObservableProperty] private bool _isMatch;

    /// <summary>What the row says while a connect it started is still running; null when none is.</summary>
    [ObservableProperty] private string? _progressText;

    public ICommand? ConnectCommand { get; init; }
    public ICommand? ConnectSyntheticCommand { get; init; }
    public ICommand? DisconnectCommand { get; init; }
    public ICommand? MoveCommand { get; init; }
    public ICommand? ForgetCommand { get; init; }
    public ICommand? UpdateAgentCommand { get; init; }
    public ICommand? AskForScreenCommand { get; init; }
    /// <summary>Stops the connect <see cref="ProgressText"/> is about.</summary>
    public ICommand? CancelCommand { get; init; }
    public IReadOnlyList<CloudGroupChoice> MoveTargets { get; init; }

    /// <summary>Who this computer is right now, for holds that are about the viewer
    /// rather than the target.</summary>
    public Func<CloudIdentity?>? Caller { get; init; }

    /// <summary>
    /// What the gateway says the newest agent is, if it has said. Null is a "not yet",
    /// not an answer.
    /// </summary>
    public Func<string?>? PublishedAgentVersion { get; init; }

    /// <summary>
    /// Which way a session this computer holds goes, by its id. This is the only
    /// question that makes an adb session and a synthetic one different things on
    /// this screen, and asking the manager directly would wire the row to it.
    /// </summary>
    public Func<string, CloudSessionTarget?>? SessionKind { get; init; }

    /// <summary>
    /// Whether the gateway is still holding a session this computer opened, if the
    /// list has fetched the held list since connecting. False until it has, and that
    /// is right: a row should not talk about a session it has not been told exists.
    /// </summary>
    public Func<string, bool>? HasStrandedSession { get; init; }

    /// <summary>
    /// Whether the session this computer holds is the synthetic one. False for any
    /// other session, including an adb one.
    /// </summary>
    public bool IsSyntheticSession => SessionId is { } id && SessionKind?.Invoke(id) == CloudSessionTarget.Synthetic;

    /// <summary>
    /// Whether this device can be brought up to date from here, which is only true when
    /// there is an adb session open over it AND the newest agent is out for it and not yet applied.
    /// The column is not a button that is always there.
    /// </summary>
    public bool CanShowUpdate => IsBridged && !IsSyntheticSession && IsBehindPublished;

    /// <summary>
    /// Whether the newest agent is out for this device and the only way to get it is to
    /// open the app on the handset, because the session open over it is not an adb one.
    /// </summary>
    public bool NeedsOwnerToUpdate => IsBridged && IsSyntheticSession && IsBehindPublished;

    /// <summary>
    /// Whether the newest agent is out for this one regardless of how it is reachable,
    /// so the line can say which device to ask about.
    /// </summary>
    public bool IsBehindPublished => AgentVersion.IsBehindPublished(Device.AgentVersion, PublishedAgentVersion?.Invoke());

    /// <summary>What the row says about why there is no update button, or null when there is one.</summary>
    public string? UpdateHint
    {
        get
        {
            if (IsBehindPublished && !CanShowUpdate)
            {
                // Reached only when the device is behind and no update button shows. With no adb
                // route on offer the owner is the only way; with one, the button is missing only
                // because no adb session is open yet.
                return !Routes.Adb
                    ? CloudAgentUpdateText.OwnerMustUpdate
                    : CloudAgentUpdateText.ConnectToUpdate;
            }
            return null;
        }
    }

    /// <summary>
    /// Compared with false rather than negated, so an unknown pairing state (null) does not count
    /// as needing pairing.
    /// </summary>
    public bool NeedsPairing => CanShowPair && Device.AdbPaired == false;

    public string DeviceId => Device.DeviceId;
    public string Name => Device.Name;
    public bool IsBridged => SessionId is not null;

    /// <summary>
    /// Whether this line can release a session the gateway is holding for a reason this
    /// computer no longer has. Only when this computer is the one holding, because otherwise
    /// there is nothing of theirs to end; and only when the list has been told and nothing is
    /// behind it on this side, because asking the gateway to end a session that is working,
    /// or one this computer never opened, is not a tidy-up.
    /// </summary>
    public bool CanReleaseStrandedSession => !IsBridged
        && CloudDeviceHold.For(Device, Identity) == CloudDeviceHolder.Me
        && (HasStrandedSession?.Invoke(DeviceId) ?? false);

    /// <summary>
    /// Whether Disconnect has anything to do here: there is a connection to close, or a
    /// stranded one to release.
    /// </summary>
    public bool CanDisconnect => IsBridged || CanReleaseStrandedSession;

    /// <summary>
    /// What Disconnect does on a row where only a stranded session is left to release;
    /// null everywhere else.
    /// </summary>
    public string? DisconnectExplained => !CanReleaseStrandedSession
        ? null
        : CloudStrandedSessionText.Explained;

    /// <summary>
    /// Whether the device is available and nothing is open to it from here yet.
    /// </summary>
    public bool CanConnect => Device.IsAvailable && !IsBridged && !InProgress;

    /// <summary>Whether a connect from this row is under way.</summary>
    public bool InProgress => ProgressText is not null;

    /// <summary>
    /// The device needs attention before a session would work: adbd has no pairing with
    /// this computer yet, or it is online but not available. Both are waiting on the owning
    /// account, not a crash and not a path the operator can try.
    /// </summary>
    public bool NeedsAttention => !IsBridged && !Device.Disabled && (NeedsPairing || (Device.Online && !Device.IsAvailable));

    /// <summary>Access to the device was turned off, so no path to it is meant to work.</summary>
    public bool IsRevoked => Device.Disabled;
    /// <summary>
    /// Pairing is offered only over wireless debugging, and never while a session is open or access
    /// has been turned off.
    /// </summary>
    public bool CanShowPair => CanOfferSession && Device.IsWirelessDebugging;

    private bool CanOfferSession => !IsBridged && !IsRevoked;

    /// <summary>Which ways in are on offer, computed once from this device and what the row is showing.</summary>
    CloudConnectRoutes Routes => CloudConnectRoutes.For(Device, IsBridged, AdbHasFailedHere?.Invoke(DeviceId) ?? false);

    /// <summary>
    /// Both route flags come from CloudConnectRoutes, which is also told whether adb has already
    /// failed here, so a failed adb route can drop out and leave the agent route to lead.
    /// </summary>
    public bool CanShowConnect => Routes.Adb;
    public bool CanShowConnectSynthetic => Routes.Agent;

    /// <summary>
    /// Whether the adb route has failed from this computer in this sitting. The row reads it
    /// before it decides which route to lead with, because a computer that has just found the
    /// adb route shut should not be offered it first again. Null reads as "has not".
    /// </summary>
    public Func<string, bool>? AdbHasFailedHere { get; init; }
    /// <summary>
    /// Unlike CanConnect this reads the synthetic availability flag, so a device can be connectable
    /// by agent while the adb route is not.
    /// </summary>
    public bool CanConnectSynthetic => Device.IsSyntheticAvailable && !IsBridged && !InProgress;

    /// <summary>
    /// Whether both ways in are on offer and Disconnect would have nothing to do, so the
    /// row offers the choice between them. <see cref="CanDisconnect"/>, not <see cref="IsBridged"/>: a row
    /// holding nothing open can still have a session the gateway is holding for it, and that
    /// is its only way out.
    /// </summary>
    public bool OffersBothWaysIn => Routes.Both && HasNoWayOut;

    /// <summary>
    /// Both "ways in" flags give way to Disconnect: while there is anything to close or release,
    /// the row shows that instead of a choice of routes.
    /// </summary>
    private bool HasNoWayOut => !CanDisconnect;
    /// <summary>
    /// The connect section stays visible when the only thing left to offer is a grant request or
    /// pairing.
    /// </summary>
    public bool HasConnectSection => CanShowRowConnect || CanAskForAMissingGrant || CanShowPair;
    public bool CanShowRowConnect => Routes.Any;
    public bool OffersOneWayIn => Routes.ExactlyOne && HasNoWayOut;

    /// <summary>Follows whichever route the row's Connect button leads with.</summary>
    public bool IsRowConnectEnabled => CanShowConnect ? CanConnect : CanConnectSynthetic;

    /// <summary>
    /// The text, the command and the enabled state all key off CanShowConnect, so they always
    /// describe the same route; adb leads whenever it is offered.
    /// </summary>
    public string RowConnectText => CanShowConnect ? "Connect" : "Connect (agent)";

    public ICommand? RowConnectCommand => CanShowConnect ? ConnectCommand : ConnectSyntheticCommand;

    /// <summary>
    /// Grants are talked about only where the gateway relays screen sharing and the agent is the
    /// route on offer or the one already open.
    /// </summary>
    private bool ShowsGrants => Device.GatewayRelaysScreenShare && (CanShowConnectSynthetic || IsSyntheticSession);

    public bool CanAskForAMissingGrant => ShowsGrants && Device.CanAskForAMissingGrant;

    /// <summary>
    /// Read fresh on every access, so the hold checks below always follow whoever is signed in now;
    /// a change of identity only shows once Refresh is called.
    /// </summary>
    private CloudIdentity? Identity => Caller?.Invoke();

    /// <summary>What a Connect that was pressed anyway lands on, if there is one.</summary>
    public string? ConnectBlockedReason => CloudDeviceHold.Blocks(CloudDeviceVerb.Connect, Device, Identity);

    /// <summary>What the ask button explains: why it is blocked, or otherwise what it does.</summary>
    public string AskExplained => AskBlockedReason
        ?? CloudScreenShareText.AskExplained;

    /// <summary>What a request that was pressed anyway lands on, if there is one.</summary>
    public string? AskBlockedReason => CloudDeviceHold.Blocks(CloudDeviceVerb.AskTheOwner, Device, Identity);

    public bool CanAskTheOwner => AskBlockedReason is null;

    /// <summary>What a Re-allow that was pressed anyway lands on, if there is one.</summary>
    public string? ReEnrolBlockedReason => CloudDeviceHold.Blocks(CloudDeviceVerb.ReEnrol, Device, Identity);

    /// <summary>
    /// Each Can... is just its blocked reason being null, so the button and its explanation can
    /// never disagree.
    /// </summary>
    public bool CanReEnrol => ReEnrolBlockedReason is null;

    /// <summary>What a Move that was pressed anyway lands on, if there is one.</summary>
    public string? MoveBlockedReason => CloudDeviceHold.Blocks(CloudDeviceVerb.Move, Device, Identity);

    public bool CanMove => MoveBlockedReason is null;

    /// <summary>What a Forget that was pressed anyway lands on, if there is one.</summary>
    public string? ForgetBlockedReason => CloudDeviceHold.Blocks(CloudDeviceVerb.Forget, Device, Identity);

    public bool CanForget => ForgetBlockedReason is null;

    /// <summary>
    /// What this row is carrying right now, one phrase, together with when the device was
    /// last heard from where that is worth saying.
    /// </summary>
    public string StatusText => CloudLastHeardText.For(StateText, Device);

    private string StateText
    {
        get
        {
            // Order matters: an open session outranks everything, then revoked access, then
            // another holder, then offline, and only then the adb blockers, so each row shows its
            // most pressing single state.
            if (IsBridged)
            {
                return IsSyntheticSession ? "Connected (agent)" : "Connected";
            }
            if (Device.Disabled)
            {
                return "Access ended by the owner";
            }
            if (Device.InUseBy is { } holder)
            {
                return $"In use by {holder}";
            }
            if (!Device.Online)
            {
                return "Offline";
            }
            if (!Device.AdbdReachable)
            {
                return CloudBlockerText.For(Device);
            }
            if (NeedsPairing)
            {
                return "Needs pairing";
            }
            return "Available";
        }
    }

    public string DetailText
    {
        get
        {
            var parts = new List<string>();
            if (Device.AgentVersion is { Length: > 0 } agentVersion)
            {
                parts.Add($"agent {agentVersion}");
            }
            if (NeedsOwnerToUpdate)
            {
                parts.Add("a newer agent is out, so ask the owner to open the app");
            }
            // The last-seen stamp goes here only when StatusText has not already said it, so it
            // never appears twice.
            if (!CloudLastHeardText.IsSaid(Device) && Device.LastSeen is { } lastSeen)
            {
                parts.Add($"last seen {CloudLastHeardText.Stamp(lastSeen)}");
            }
            // Empty parts are never added, so a device with no agent version and nothing else to
            // say gives an empty string rather than stray separators.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Takes a fresh snapshot wholesale.
    /// </summary>
    public void Update(CloudDevice updated) => Device = updated;

    /// <summary>
    /// For whatever has changed that <see cref="Device"/> does not carry: a bridge
    /// closing sits behind the same id while Connect, Move and Forget read it.
    /// </summary>
    public void Refresh() => NotifyDerived();

    /// <summary>
    /// Every derived member is raised by hand because none of them is an observable property of its
    /// own. A new computed member that is left off this list will go stale in the view.
    /// </summary>
    private void NotifyDerived()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(IsBridged));
        OnPropertyChanged(nameof(CanReleaseStrandedSession));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(DisconnectExplained));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(InProgress));
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(IsRevoked));
        OnPropertyChanged(nameof(CanShowPair));
        OnPropertyChanged(nameof(CanShowConnect));
        OnPropertyChanged(nameof(CanShowConnectSynthetic));
        OnPropertyChanged(nameof(CanConnectSynthetic));
        OnPropertyChanged(nameof(OffersBothWaysIn));
        OnPropertyChanged(nameof(CanShowRowConnect));
        OnPropertyChanged(nameof(HasConnectSection));
        OnPropertyChanged(nameof(OffersOneWayIn));
        OnPropertyChanged(nameof(IsRowConnectEnabled));
        OnPropertyChanged(nameof(RowConnectText));
        OnPropertyChanged(nameof(RowConnectCommand));
        OnPropertyChanged(nameof(IsSyntheticSession));
        OnPropertyChanged(nameof(NeedsPairing));
        OnPropertyChanged(nameof(CanShowUpdate));
        OnPropertyChanged(nameof(NeedsOwnerToUpdate));
        OnPropertyChanged(nameof(IsBehindPublished));
        OnPropertyChanged(nameof(UpdateHint));
        OnPropertyChanged(nameof(CanAskForAMissingGrant));
        OnPropertyChanged(nameof(ConnectBlockedReason));
        OnPropertyChanged(nameof(AskExplained));
        OnPropertyChanged(nameof(AskBlockedReason));
        OnPropertyChanged(nameof(CanAskTheOwner));
        OnPropertyChanged(nameof(ReEnrolBlockedReason));
        OnPropertyChanged(nameof(CanReEnrol));
        OnPropertyChanged(nameof(MoveBlockedReason));
        OnPropertyChanged(nameof(CanMove));
        OnPropertyChanged(nameof(ForgetBlockedReason));
        OnPropertyChanged(nameof(CanForget));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DetailText));
    }

    /// <summary>
    /// Device and SessionId are the two stored inputs most derived members read, so a change to
    /// either re-raises the lot.
    /// </summary>
    partial void OnDeviceChanged(CloudDevice value) => NotifyDerived();
    partial void OnSessionIdChanged(string? value) => NotifyDerived();
    partial void OnProgressTextChanged(string? value) => NotifyDerived();
}
