namespace UndergroundTool2.Core.Adb;

/// <summary>
/// What the device says about one file: its size, its modification time and what the running
/// user may do with it.
/// </summary>
/// <param name="Size">The file size, in bytes.</param>
/// <param name="ModifiedSeconds">The modification time, whole seconds since the epoch.</param>
/// <param name="IsRegularFile">The file is a regular file.</param>
/// <param name="IsReadable">The running user may read the file.</param>
/// <param name="IsWritable">The running user may write the file.</param>
public sealed record DeviceFileState(long Size, long ModifiedSeconds, bool IsRegularFile, bool IsReadable, bool IsWritable);
