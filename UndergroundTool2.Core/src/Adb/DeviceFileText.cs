namespace UndergroundTool2.Core.Adb;

/// <summary>
/// The device-file editor's words: the sentences it says to the user, and only those.
/// </summary>
public static class DeviceFileText
{
    /// <summary>The window asked to close while it is not safe to leave.</summary>
    public const string UnsavedChanges = "Unsaved changes. Click Close again to discard them.";

    /// <summary>Saving found the file changed on the device since it was opened.</summary>
    public const string ChangedOnDevice = "This file changed on the device after you opened it. Click Save again to overwrite it.";

    /// <summary>A new file's name that still has a slash in it.</summary>
    public const string InvalidName = "Enter a file name with no slash in it.";

    /// <summary>Why the file cannot be edited: the state line the editor puts in the window.</summary>
    public static string NotEditable(NotEditableReason reason) => reason switch
    {
        NotEditableReason.TooLarge => $"Read only. This file is over {256} KB, so only its start is shown.",
        NotEditableReason.Binary => "Read only. This is a binary file. Pull it to copy it to your computer.",
        NotEditableReason.NotUtf8 => "Read only. This file is not UTF-8 text.",
        NotEditableReason.NotRegularFile => "Read only. This is not a regular file.",
        NotEditableReason.NotWritable => "Read only. This device does not let you change this file.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
    };

    /// <summary>Saving worked: the status line.</summary>
    public static string Saved(string name) => $"{name} saved.";

    /// <summary>The file the editor would save to is no longer on the device.</summary>
    public static string Gone(string path) => $"{path} is no longer on this device.";

    /// <summary>
    /// The push worked, but the device holds a different number of bytes from the ones pushed.
    /// <paramref name="onDevice"/> is null when the file is not on the device after the push.
    /// </summary>
    public static string NotSaved(string path, long written, long? onDevice) => onDevice is { } size
        ? $"Could not save {path}. The device holds {size} bytes, not {written}."
        : $"Could not save {path}. It is not on the device after the push.";
}
