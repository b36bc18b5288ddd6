namespace UndergroundTool2.Core.Adb;

/// <summary>Opens a device file for text editing and saves it back.</summary>
///
/// <remarks>
///   <para>
///     The device mutates and rotates files, so a file this panel decides to save
///     could have changed since it was read: the opened state is kept as a baseline,
///     and save checks the device again and does not write an unseen version over it
///     unless asked.
///   </para>
/// </remarks>
public sealed class DeviceTextFileEditor
{
    private readonly IAdbService adb;

    /// <summary>Creates an editor over an ADB service.</summary>
    ///
    /// <param name="adbService">The ADB service.</param>
    public DeviceTextFileEditor(IAdbService adbService)
    {
        this.adb = adbService;
    }

    /// <summary>Opens a device file for editing.</summary>
    ///
    /// <param name="serial">The serial of the connected device to edit.</param>
    /// <param name="devicePath">The absolute path of the file on the device.</param>
    /// <param name="cancellationToken">Aborts the transfer.</param>
    ///
    /// <returns>The opened file; its <see cref="DeviceTextFile.NotEditable"/> states whether it can be saved.</returns>
    ///
    /// <exception cref="InvalidOperationException">The file is gone or not readable.</exception>
    public async Task<DeviceTextFile> OpenAsync(string serial, string devicePath, CancellationToken cancellationToken)
    {
        // A missing file has no state at all, so null here means the path is gone rather than
        // unreadable.
        var state = await this.adb.GetFileStateAsync(serial, devicePath, cancellationToken)
            ?? throw new InvalidOperationException(DeviceFileText.Gone(devicePath));

        if (!state.IsReadable)
        {
            throw new InvalidOperationException(DeviceListingText.NotRead(devicePath));
        }

        // Anything that is not a regular file, or is over EditableText.MaxBytes (256 KiB), is opened
        // read-only as a preview of at most that many bytes instead of being pulled whole.
        if (!state.IsRegularFile || state.Size > EditableText.MaxBytes)
        {
            // Only the head is shown; a NUL byte in it marks the file as binary.
            var head = await this.adb.ReadFileAsync(serial, devicePath, EditableText.MaxBytes, cancellationToken);
            // A non-regular file reports NotRegularFile even when small; TooLarge applies only to
            // regular files past the limit.
            var reason = state.IsRegularFile ? NotEditableReason.TooLarge : NotEditableReason.NotRegularFile;
            var preview = head.Contains('\0')
                ? new DecodedText(string.Empty, TextFormat.NewFile, NotEditableReason.Binary)
                : new DecodedText(head, TextFormat.NewFile, reason);
            return new DeviceTextFile(serial, devicePath, preview, state);
        }

        // Only regular files within the size limit reach here, so the full pull is bounded.
        var content = await this.PullAsync(serial, devicePath, cancellationToken);
        var text = EditableText.Decode(content);

        // A readable file the device will not let us write is shown but not edited.
        if (text.NotEditable is null && !state.IsWritable)
        {
            // A decoding reason such as Binary is kept in preference to NotWritable, since only
            // one reason is reported.
            text = text with { NotEditable = NotEditableReason.NotWritable };
        }

        // The state read before the pull becomes the baseline that SaveAsync compares against.
        return new DeviceTextFile(serial, devicePath, text, state);
    }

    /// <summary>Whether <paramref name="name"/> is a usable file name (not blank or a path).</summary>
    ///
    /// <param name="name">The candidate name.</param>
    ///
    /// <returns>Whether it can be used as a single file name.</returns>
    public static bool IsValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Contains('/');

    /// <summary>A new, empty, file to be created at <paramref name="devicePath"/>.</summary>
    ///
    /// <param name="serial">The device the file is for.</param>
    /// <param name="devicePath">Where the file will be created.</param>
    ///
    /// <returns>The new file; its baseline is unset, so saving it does not overwrite.</returns>
    public static DeviceTextFile CreateNew(string serial, string devicePath) =>
        new(serial, devicePath, new DecodedText(string.Empty, TextFormat.NewFile, NotEditable: null), baseline: null);

    /// <summary>Saves <paramref name="text"/> over the opened file.</summary>
    ///
    /// <param name="file">The opened file.</param>
    /// <param name="text">The editor content, any line endings.</param>
    /// <param name="overwrite">Save although the device changed since the file was read.</param>
    /// <param name="cancellationToken">Aborts the transfer.</param>
    ///
    /// <returns>What happened.</returns>
    ///
    /// <exception cref="InvalidOperationException">The file could not be saved (not writable, gone).</exception>
    public async Task<SaveOutcome> SaveAsync(
        DeviceTextFile file, string text, bool overwrite, CancellationToken cancellationToken)
    {
        // State is read again right before writing so a change made on the device since opening is
        // caught; null means the file is gone.
        var current = await this.adb.GetFileStateAsync(file.Serial, file.Path, cancellationToken);
        // With overwrite false, a file created at the path since CreateNew, or deleted since
        // opening, also counts as changed.
        if (!overwrite && !SameVersion(file.Baseline, current))
        {
            return SaveOutcome.ChangedOnDevice;
        }

        // Encoding with the opened format writes back the same BOM, line endings and final newline
        // the file had.
        var bytes = EditableText.Encode(text, file.Format);
        await WithLocalCopyAsync(
            async local =>
            {
                await File.WriteAllBytesAsync(local, bytes, cancellationToken);
                return await this.adb.PushAsync(file.Serial, local, file.Path, onOutputLine: null, cancellationToken);
            });

        // The push result alone is not trusted; the size on the device after the write must equal
        // the bytes sent, else the save is reported as failed.
        var written = await this.adb.GetFileStateAsync(file.Serial, file.Path, cancellationToken);
        if (written is null || written.Size != bytes.Length)
        {
            throw new InvalidOperationException(DeviceFileText.NotSaved(file.Path, bytes.Length, written?.Size));
        }

        // The freshly read state becomes the new baseline, so the next save compares against this
        // write and not the original open.
        file.Saved(text, written);
        return SaveOutcome.Saved;
    }

    /// <summary>
    /// Size and modification time in whole seconds stand for the version; two writes of the same
    /// size within one second compare equal.
    /// </summary>
    private static bool SameVersion(DeviceFileState? baseline, DeviceFileState? current)
    {
        if (baseline is null || current is null)
        {
            // Both absent counts as the same version, which lets a new file save only while
            // nothing exists at its path.
            return baseline is null && current is null;
        }

        return baseline.Size == current.Size && baseline.ModifiedSeconds == current.ModifiedSeconds;
    }

    private Task<byte[]> PullAsync(string serial, string devicePath, CancellationToken cancellationToken) =>
        WithLocalCopyAsync(
            async local =>
            {
                await this.adb.PullAsync(serial, devicePath, local, onOutputLine: null, cancellationToken);
                return await File.ReadAllBytesAsync(local, cancellationToken);
            });

    // The adb service moves files between the device and this machine, so reading
    // or writing a device file always goes through a local copy.
    private static async Task<T> WithLocalCopyAsync<T>(Func<string, Task<T>> transfer)
    {
        // A fresh GUID directory per transfer keeps concurrent edits from sharing a staging file.
        var staging = Path.Combine(AppPaths.EditStagingDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);

        try
        {
            // The staging file is always named "content"; uniqueness comes from its directory.
            return await transfer(Path.Combine(staging, "content"));
        }
        finally
        {
            // Cleanup must not mask a failed transfer.
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
