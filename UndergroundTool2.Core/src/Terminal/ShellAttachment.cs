namespace UndergroundTool2.Core.Terminal;

/// <summary>
/// The device a terminal is attached to and where its line is edited.
/// </summary>
/// <param name="Device">The device's serial; none when there is no device.</param>
/// <param name="Terminal">The status line's text.</param>
/// <param name="LineEditedHere">True when the attachment has no terminal behind it and
/// the line is edited here.</param>
public readonly record struct ShellAttachment(
    string? Device,
    string Terminal,
    bool LineEditedHere);

/// <summary>
/// The status lines for a terminal's device, in one place rather than at every attach
/// and every disconnect.
/// </summary>
public static class ShellAttachmentText
{
    /// <summary>No device.</summary>
    public const string NoDevice = "No device attached, so there is nothing to type into.";

    /// <summary>The device runs a terminal of its own.</summary>
    public const string DeviceTerminal =
        "Terminal on the device. It echoes your typing, edits the line and handles Ctrl+C.";

    /// <summary>No terminal on the device; the line is edited here.</summary>
    public const string NoDeviceTerminal =
        "No terminal on the device. Typing is echoed and edited here, and Ctrl+C does nothing.";

    /// <summary>Shown when the device ends the session.</summary>
    public const string Exited = "shell exited";

    /// <summary>Shown while the terminal waits for a device.</summary>
    public const string WaitingForADevice = "waiting for a device";

    /// <summary>
    /// Without a serial the attachment is NoDevice whatever syntheticSession says, and the line is
    /// not edited here.
    /// </summary>
    public static ShellAttachment Describe(string? serial, bool syntheticSession)
    {
        if (serial is null)
        {
            return new ShellAttachment(null, NoDevice, false);
        }

        // A synthetic session has no terminal on the device, so only it edits the line locally.
        return syntheticSession
            ? new ShellAttachment(serial, NoDeviceTerminal, true)
            : new ShellAttachment(serial, DeviceTerminal, false);
    }

    /// <summary>
    /// The announcement when a session opens, which says what kind of terminal it is.
    /// </summary>
    public static string Opened(string serial, bool syntheticSession)
        => syntheticSession
            ? $"shell on {serial} (no terminal on the device)"
            : $"shell on {serial}";

    public static string Ended(string serial) => $"shell on {serial} ended";
}
