namespace UndergroundTool2.Core.Adb;

/// <summary>
/// A device file opened for editing: its text, how its bytes were laid out and the version it
/// was read at; see <see cref="DeviceTextFileEditor"/>.
/// </summary>
public sealed class DeviceTextFile
{
    /// <param name="serial">The device the file is on.</param>
    /// <param name="path">The absolute path of the file on the device.</param>
    /// <param name="text">The decoded content.</param>
    /// <param name="baseline">The state the file was read at; null for a file not yet created.</param>
    public DeviceTextFile(string serial, string path, DecodedText text, DeviceFileState? baseline)
    {
        Serial = serial;
        Path = path;
        Text = text.Text;
        Format = text.Format;
        NotEditable = text.NotEditable;
        Baseline = baseline;
    }

    public string Serial { get; }
    public string Path { get; }

    /// <summary>The file name, without its folder.</summary>
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];

    /// <summary>The content as last read or saved, every line ending LF.</summary>
    public string Text { get; private set; }

    public TextFormat Format { get; }

    /// <summary>Why the file cannot be saved, or null when it can.</summary>
    public NotEditableReason? NotEditable { get; }

    /// <summary>The device's state of the file as last read or written; a save checks it is still so.</summary>
    public DeviceFileState? Baseline { get; private set; }

    /// <summary>Not on the device yet: created in the app and never saved.</summary>
    public bool IsNew => Baseline is null;

    /// <summary>Records a save: <paramref name="text"/> is now on the device, as <paramref name="written"/>.</summary>
    public void Saved(string text, DeviceFileState written)
    {
        Text = text;
        Baseline = written;
    }
}
