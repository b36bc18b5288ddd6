using System.Linq;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The detail panel's contents: the device's facts, gathered under the
/// headlines that name what they are, with nothing filled in when the
/// device has not reported it.
/// </summary>
public static class CloudDeviceDetails
{
    public const string No = "no";
    public const string Yes = "yes";
    public const string MayBeDozed = "Android may pause this device when it is idle";
    public const string NotDozed = "allowed to run in the background";
    public const string Reachable = "Reachable";
    public const string AccessEnded = "Unavailable, access ended by the owner";
    public const string Offline = "Unknown, the device is offline";
    public const string AgentTooOld = "This agent version cannot serve a session";
    public const string HoldsWireless = "yes";
    public const string HoldWirelessCommand =
        "pm grant com.soltalin.adbcloud.agent android.permission.WRITE_SECURE_SETTINGS";
    public const string GrantExplained =
        "Lets the agent switch wireless debugging back on by itself after a reboot or a Wi-Fi change.";
    public const string Grant = "Grant";
    public const string Granting = "Granting…";
    public const string PermissionMonitoring =
        "The phone does not let adb grant permissions. In Developer options, turn on " +
        "\"Disable permission monitoring\", restart the device, then press Grant again.";
    private const string StaysReachableLabel = "Stays reachable";

    public static IReadOnlyList<CloudDetailSection> For(CloudDevice device,
        string? publishedAgentVersion = null, CloudGrantButton? grant = null)
    {
        var sections = new List<CloudDetailSection>();
        // A section with no surviving rows is dropped entirely, so a device that has reported
        // nothing under a headline shows no empty header.
        void Section(string header, params CloudDetailRow?[] rows)
        {
            // Row returns null for a blank value; OfType filters those nulls out while keeping the
            // order the rows were listed in.
            var kept = rows.OfType<CloudDetailRow>().ToList();
            if (kept.Count > 0)
                sections.Add(new CloudDetailSection(header, kept));
        }

        Section("Device",
            Row("Hardware", Hardware(device)),
            Row("Android version", device.AndroidRelease),
            Row("Device id", device.DeviceId));
        Section("Connection",
            Row("ADB", Adb(device)),
            Row("Agent", Agent(device)),
            Row("Agent version", AgentVersionRow(device, publishedAgentVersion)),
            Row("Mode", device.Mode),
            Row("In use by", device.InUseBy),
            Row("Last seen", device.LastSeen?.ToLocalTime().ToString("g")));
        // StaysReachable builds its own row because, unlike Row, it can carry the grant button.
        Section("Reachability",
            Row("Background", Background(device)),
            StaysReachable(device, grant));
        Section("Agent connection",
            Row("Screen sharing", Known(device.ScreenShared)),
            Row("Remote tapping", Known(device.InputConnected)));
        return sections;
    }

    /// <summary>
    /// Maker and model together, or whichever of them is known. When the
    /// model already starts with the maker, the model alone is used.
    /// </summary>
    private static string? Hardware(CloudDevice device)
    {
        var maker = device.Manufacturer;
        var model = device.Model;
        if (string.IsNullOrEmpty(model))
            return string.IsNullOrEmpty(maker) ? null : maker;
        if (string.IsNullOrEmpty(maker))
            return model;
        // Avoids repeating the maker: maker "Google" with model "google Pixel 8" shows "google
        // Pixel 8", while model "Pixel 8" shows "Google · Pixel 8".
        return model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)
            ? model
            : $"{maker} · {model}";
    }

    /// <summary>
    /// A refusal the caller shows: the device's name and the reason.
    /// </summary>
    public static string GrantRefused(string deviceName) =>
        $"{deviceName} refused the grant";

    /// <summary>
    /// What a refusal reads as: a refusal naming
    /// <c>GRANT_RUNTIME_PERMISSIONS</c> reads as the developer setting that
    /// blocks it; anything else reads as the command's own reason.
    /// </summary>
    public static string WhyRefused(string output) =>
        output.Contains("GRANT_RUNTIME_PERMISSIONS", StringComparison.Ordinal)
            ? PermissionMonitoring
            : Reason(output);

    /// <summary>
    /// What a refused adb command reads as once the noise is off. pm
    /// prints a Java stack trace, so the reason is the line before the
    /// first frame; without a frame it is the first line.
    /// </summary>
    private static string Reason(string output)
    {
        // TrimEntries also strips the tab that indents each stack frame, so the "at " test below
        // can match it.
        var lines = output.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var frame = Array.FindIndex(lines, line => line.StartsWith("at ", StringComparison.Ordinal));
        // A frame at index 0 has no line before it, so that case falls back to the first line;
        // output that is all blank gives no lines and returns itself.
        return frame > 0 ? lines[frame - 1] : lines.FirstOrDefault() ?? output;
    }

    private static string? Adb(CloudDevice device)
    {
        // The null check lets a null device reach CloudBlockerText.Cause, which then decides what
        // an unknown device reads as.
        if (device is not null)
        {
            if (device.Disabled)
                return AccessEnded;
            if (!device.Online)
                return Offline;
            // Only a reachable adbd short-circuits here; every other online state takes its text
            // from CloudBlockerText.
            if (device.AdbdReachable)
                return Reachable;
        }
        return CloudBlockerText.Cause(device);
    }

    /// <summary>
    /// The agent's build as the device reported it, flagged where it is
    /// behind the gateway's published version.
    /// </summary>
    private static string? AgentVersionRow(CloudDevice device, string? published)
    {
        var version = device.AgentVersion;
        // Returns the blank version, which Row then drops, so the row disappears rather than
        // showing an empty build.
        if (string.IsNullOrEmpty(version))
            return device.AgentVersion;
        // The null-forgiving operator is sound here because the blank case has already returned.
        return AgentVersion.IsBehindPublished(version, published)
            ? CloudAgentUpdateText.VersionBehind(version!, published)
            : version;
    }

    /// <summary>
    /// The agent's own availability. NOT the session scope.
    /// </summary>
    private static string? Agent(CloudDevice device)
    {
        // Checks run in a fixed order: ended access outranks offline, and offline outranks the
        // agent's own capability.
        if (device is null)
            return AgentTooOld;
        if (device.Disabled)
            return AccessEnded;
        if (!device.Online)
            return Offline;
        return device.SyntheticAvailable ? "Available" : AgentTooOld;
    }

    private static string? Known(bool? value) =>
        value.HasValue ? (value.Value ? Yes : No) : null;

    private static string? Background(CloudDevice device) =>
        device.BatteryExempt.HasValue
            ? (device.BatteryExempt.Value ? NotDozed : MayBeDozed)
            : null;

    /// <summary>
    /// Whether the device stays reachable over the network. Shown only when
    /// the device has network adb and has said whether it can hold wireless
    /// debugging; the grant is offered only while the device is online and not disabled.
    /// </summary>
    private static CloudDetailRow? StaysReachable(CloudDevice device, CloudGrantButton? grant) =>
        device is null || device.HasNoNetworkAdb || device.CanHoldWirelessDebugging is null ? null
        : device.CanHoldWirelessDebugging == true
            ? new CloudDetailRow(StaysReachableLabel, Yes)
            : new CloudDetailRow(StaysReachableLabel, No,
                device.Online && !device.Disabled ? grant : null);

    /// <summary>
    /// Whitespace counts as unknown, so a device reporting "  " gets no row.
    /// </summary>
    internal static CloudDetailRow? Row(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new CloudDetailRow(label, value);
}
