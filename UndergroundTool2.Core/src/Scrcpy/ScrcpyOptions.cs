namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// The options the console passes to scrcpy when it is asked to put a device's screen up. These are the
/// scrcpy command line flags it picks for each case rather than anything the operator is asked to know.
/// </summary>
/// <remarks>
/// A device on the same network as the console already has a fast link, and <see cref="Usb"/> is all it
/// needs. A device reached over the internet through the relay is far from the console, so it is offered
/// <see cref="Remote"/>, which trades picture quality for something that won't stall on the journey.
/// </remarks>
public sealed record ScrcpyOptions
{
    /// <summary>
    /// Defaults for a device on this network. Every limit is left to scrcpy, so it gets sharper as the link
    /// allows.
    /// </summary>
    public static ScrcpyOptions Usb { get; } = new();

    /// <summary>
    /// A device reached through the relay, so these are limits rather than defaults, with audio off.
    /// </summary>
    public static ScrcpyOptions Remote { get; } = new()
    {
        VideoBitRate = 2_000_000,
        MaxSize = 1024,
        MaxFps = 30,
        Audio = false
    };

    /// <summary>Bits per second. Null leaves scrcpy at its own setting.</summary>
    public int? VideoBitRate { get; init; }

    /// <summary>Largest edge of the captured picture, in device pixels. Null leaves it unset.</summary>
    public int? MaxSize { get; init; }

    /// <summary>Frames per second. Null leaves scrcpy at its own setting.</summary>
    public int? MaxFps { get; init; }

    /// <summary>False adds <c>--no-audio</c>. scrcpy plays the device's audio on the console by default.</summary>
    public bool Audio { get; init; } = true;
}
