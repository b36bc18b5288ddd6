using System.Diagnostics.CodeAnalysis;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// One device row from the cloud's device list, narrowed to the fields the rest of the
/// app actually reads.
/// </summary>
/// <remarks>
/// <see cref="Disabled"/> defaults to <c>false</c> and <see cref="AgentVersion"/>/<see cref="LastSeen"/> to
/// <see langword="null"/>.
/// </remarks>
public sealed record CloudDevice
{
  /// <summary>
  /// Compared against the parsed AndroidRelease in HasNoNetworkAdb; a release such as "10" counts
  /// as having no network adb, while "11" and later do not.
  /// </summary>
  private const int FirstReleaseWithWirelessDebugging = 11;

  /// <summary>
  /// Required at construction, so a row without an id or name cannot be built.
  /// </summary>
  public required string DeviceId { get; init; }

  public required string Name { get; init; }

  public Guid? GroupId { get; init; }

  /// <summary>
  /// Every derived check requires this, so an offline device is never available and never offered a
  /// grant.
  /// </summary>
  public bool Online { get; init; }

  /// <summary>
  /// Any non-null value, an empty string included, marks the device as taken and makes both
  /// availability checks false.
  /// </summary>
  public string? InUseBy { get; init; }

  /// <summary>
  /// Required by IsAvailable; IsSyntheticAvailable ignores it.
  /// </summary>
  public bool AdbdReachable { get; init; }

  /// <summary>
  /// Null when the cloud reports nothing blocking the device; no availability check here reads it.
  /// </summary>
  public CloudDeviceBlocker? Blocker { get; init; }

  /// <summary>
  /// The mobile agent's own build version.
  /// </summary>
  public string? AgentVersion { get; init; }

  /// <summary>
  /// "last seen" — when the mobile agent last checked in; <see langword="null"/> when it never
  /// has on this device.
  /// </summary>
  public DateTimeOffset? LastSeen { get; init; }

  /// <summary>
  /// Checked last in every gate below, so a disabled device is never available and never offered a
  /// grant, even when online.
  /// </summary>
  public bool Disabled { get; init; }

  /// <summary>
  /// The agent's configured adb mode: <c>A</c>, adb attached on demand; <c>T</c>, tcp/ip; or
  /// <c>W</c>, wireless debugging. This is intent only — it says how the agent is configured,
  /// not how any adb is currently reaching this device, and nothing here reconciles it with
  /// <see cref="AdbdReachable"/>.
  /// </summary>
  public string? Mode { get; init; }

  /// <summary>
  /// Whether the cloud gateway emulates adb for this device. Reachability only, no auth handling.
  /// </summary>
  public bool SyntheticAdbd { get; init; }

  /// <summary>
  /// Looser reachability claim than <see cref="SyntheticAdbd"/>: the cloud claims adb
  /// reachability for this device through either the gateway or the device's own adb port.
  /// </summary>
  public bool SyntheticAvailable { get; init; }

  /// <summary>
  /// "screen share allowed" — mirrors <see cref="AdbdReachable"/> for the screen-capture
  /// session. <see langword="null"/> when the answering endpoint did not report the field;
  /// an "unknown" grant must not read as "refused".
  /// </summary>
  public bool? ScreenShared { get; init; }

  /// <summary>
  /// "input allowed" — mirrors <see cref="AdbdReachable"/> for the input session.
  /// <see langword="null"/> when the field is absent; see <see cref="ScreenShared"/>.
  /// </summary>
  public bool? InputConnected { get; init; }

  /// <summary>
  /// Whether the gateway passes a request for screen sharing on to the agent, so the owner can be
  /// asked from here. <c>false</c> when the field is absent.
  /// </summary>
  public bool GatewayRelaysScreenShare { get; init; }

  /// <summary>
  /// Whether the agent is exempt from battery optimisation; <see langword="null"/> when not reported.
  /// </summary>
  public bool? BatteryExempt { get; init; }

  /// <summary>
  /// Whether the agent may hold wireless debugging; <see langword="null"/> when not reported.
  /// </summary>
  public bool? CanHoldWirelessDebugging { get; init; }

  /// <summary>
  /// Whether adb is paired with the device; <see langword="null"/> when not reported.
  /// </summary>
  public bool? AdbPaired { get; init; }

  /// <summary>
  /// "this device appears offline: …". <see langword="null"/> when no reason is known.
  /// </summary>
  public string? OfflineReason { get; init; }

  /// <summary>
  /// The device's manufacturer; manufacturer, model and Android release are reported
  /// separately and none is derived from another.
  /// </summary>
  public string? Manufacturer { get; init; }

  /// <summary>
  /// Display only; nothing here reads it.
  /// </summary>
  public string? Model { get; init; }

  /// <summary>
  /// Kept as a string because HasNoNetworkAdb accepts only plain digits; "11.0", " 11" or "-1" all
  /// fail to parse and yield false.
  /// </summary>
  public string? AndroidRelease { get; init; }

  /// <summary>
  /// The in-app "Grant…" affordance is enabled only while a screen-share or input grant is
  /// reported missing and the device is online and not disabled; an absent signal
  /// (<see langword="null"/>) does not count as missing.
  /// </summary>
  public bool CanAskForAMissingGrant =>
    (ScreenShared is false || InputConnected is false) && Online && Disabled is false;

  /// <summary>
  /// The agent's mode is <c>W</c> (or spelled out as "Wireless…").
  /// </summary>
  public bool IsWirelessDebugging =>
    Mode?.Equals("W", StringComparison.OrdinalIgnoreCase) == true ||
    Mode?.StartsWith("Wireless", StringComparison.OrdinalIgnoreCase) == true;

  /// <summary>
  /// The agent's mode is <c>T</c> (or spelled out as "Tcp…").
  /// </summary>
  public bool IsFixedPort =>
    Mode?.Equals("T", StringComparison.OrdinalIgnoreCase) == true ||
    Mode?.StartsWith("Tcp", StringComparison.OrdinalIgnoreCase) == true;

  /// <summary>
  /// <b>Diagnostic only — this is not the signal to branch product behavior on.</b>
  /// <see langword="true"/> when <see cref="AndroidRelease"/> parses as a number below the first
  /// release with wireless debugging; <c>false</c> on <see langword="null"/> or any unparseable
  /// string, never a guess.
  /// </summary>
  public bool HasNoNetworkAdb =>
    int.TryParse(AndroidRelease, System.Globalization.NumberStyles.None,
      System.Globalization.CultureInfo.InvariantCulture, out var release) &&
    release < FirstReleaseWithWirelessDebugging;

  /// <summary>Online, adb reachable, not in use and not disabled.</summary>
  public bool IsAvailable => Online && AdbdReachable && InUseBy is null && Disabled is false;

  /// <summary>
  /// Same gating as IsAvailable, except reachability comes from SyntheticAvailable in place of
  /// AdbdReachable, so a device can pass one check and fail the other.
  /// </summary>
  public bool IsSyntheticAvailable => Online && SyntheticAvailable && InUseBy is null && Disabled is false;
}
