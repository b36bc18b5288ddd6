/*
 * Declares the adb operations the program runs: server control, shell commands, device properties
 * and vitals, package management, file browsing and transfer, screen capture, logcat, port
 * forwarding, and wireless pairing and connecting. Nearly every device operation names its target
 * by a serial string; pairing and connecting take a host and port instead, and the server calls
 * and the transport list take neither. Every member that returns a Task accepts a cancellation
 * token. Output callbacks are plain string actions, required on the two streaming methods and
 * optional elsewhere.
 */
namespace UndergroundTool2.Core.Adb;

public interface IAdbService
{
    /// <summary>
    /// Server control takes no serial, and StartServerAsync reports its result as a bool.
    /// </summary>
    Task<bool> StartServerAsync(CancellationToken cancellationToken = default);
    Task KillServerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// ExecuteShellAsync returns the output as one string, while StreamShellAsync returns none and
    /// passes output to the callback instead.
    /// </summary>
    Task<string> ExecuteShellAsync(string serial, string command, CancellationToken cancellationToken = default);
    Task StreamShellAsync(string serial, string command, Action<string> onOutputLine, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, string>> GetPropertiesAsync(string serial, CancellationToken cancellationToken = default);
    Task<DeviceVitals> GetVitalsAsync(string serial, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is itself a Task, so a caller can await the returned task to get the inner one
    /// and then await that separately.
    /// </summary>
    Task<Task> RebootAsync(string serial, RebootTarget target, CancellationToken cancellationToken = default);

    /// <summary>
    /// The list carries the user id it was read for, and the userId taken by the package actions
    /// below can be taken from it so both name the same user.
    /// </summary>
    Task<PackageList> ListPackagesAsync(string serial, CancellationToken cancellationToken = default);
    Task<AppDetails> GetAppDetailsAsync(string serial, string packageName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppPart>> GetAppPartsAsync(string serial, int userId, string packageName, CancellationToken cancellationToken = default);
    /// <summary>
    /// InstallApkAsync takes one path and InstallSplitAsync a list of paths; both return a string
    /// and accept replaceExisting, false by default.
    /// </summary>
    Task<string> InstallApkAsync(string serial, string apkPath, Action<string>? onOutputLine = null, bool replaceExisting = false, CancellationToken cancellationToken = default);
    Task<string> InstallSplitAsync(string serial, IReadOnlyList<string> apkPaths, Action<string>? onOutputLine = null, bool replaceExisting = false, CancellationToken cancellationToken = default);
    Task UninstallPackageAsync(string serial, string packageName, CancellationToken cancellationToken = default);
    Task ForceStopAsync(string serial, int userId, string packageName, CancellationToken cancellationToken = default);
    Task ClearDataAsync(string serial, int userId, string packageName, CancellationToken cancellationToken = default);
    Task SetEnabledAsync(string serial, int userId, string packageName, bool enabled, CancellationToken cancellationToken = default);
    /// <summary>
    /// Two overloads, one naming a user profile by userId and one without; revoking exists only in
    /// the userId form.
    /// </summary>
    Task GrantPermissionAsync(string serial, string packageName, string permission, CancellationToken cancellationToken = default);
    Task GrantPermissionAsync(string serial, int userId, string packageName, string permission, CancellationToken cancellationToken = default);
    Task RevokePermissionAsync(string serial, int userId, string packageName, string permission, CancellationToken cancellationToken = default);
    Task SetAppOpAsync(string serial, string packageName, string appOp, string mode, CancellationToken cancellationToken = default);
    Task EnableAccessibilityServiceAsync(string serial, string component, CancellationToken cancellationToken = default);

    Task<DeviceListing> ListDirectoriesAsync(string serial, string devicePath, CancellationToken cancellationToken = default);
    Task<DeviceListing> ListFilesAsync(string serial, string devicePath, CancellationToken cancellationToken = default);
    Task<DeviceSearchResult> SearchAsync(string serial, string devicePath, string term, int limit, CancellationToken cancellationToken = default);
    Task<string> PushAsync(string serial, string localFile, string deviceDirectory, Action<string>? onOutputLine = null, CancellationToken cancellationToken = default);
    Task<string> PullAsync(string serial, string devicePath, string localPath, Action<string>? onOutputLine = null, CancellationToken cancellationToken = default);
    Task DeleteFileAsync(string serial, string devicePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// ReadFileAsync takes a byte cap and returns a string rather than bytes.
    /// </summary>
    Task<string> ReadFileAsync(string serial, string devicePath, int maxBytes, CancellationToken cancellationToken = default);
    Task<DeviceFileState> GetFileStateAsync(string serial, string devicePath, CancellationToken cancellationToken = default);
    Task DeleteDirectoryAsync(string serial, string devicePath, CancellationToken cancellationToken = default);
    Task<bool> CreateDirectoryAsync(string serial, string devicePath, CancellationToken cancellationToken = default);

    Task TakeScreenshotAsync(string serial, string localFilePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recording starts with a synchronous call that returns nothing; StopScreenRecordingAsync
    /// takes a local path and AbandonScreenRecordingAsync does not.
    /// </summary>
    void StartScreenRecording(string serial);
    Task StopScreenRecordingAsync(string serial, string localFilePath, CancellationToken cancellationToken = default);
    Task AbandonScreenRecordingAsync(string serial, CancellationToken cancellationToken = default);
    Task CaptureBugreportAsync(string serial, string localFilePath, Action<string>? onOutputLine = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other asynchronous members, the token here has no default, so each caller must
    /// pass one.
    /// </summary>
    Task StreamLogcatAsync(string serial, string bufferArgs, Action<string> onLine, CancellationToken cancellationToken);
    Task SaveLogcatAsync(string serial, string bufferArgs, string filter, string localFilePath, CancellationToken cancellationToken = default);
    Task ClearLogcatAsync(string serial, CancellationToken cancellationToken = default);

    Task ForwardPortAsync(string serial, int localPort, int devicePort, CancellationToken cancellationToken = default);
    Task StartActivityAsync(string serial, string component, string action, string? data = null, CancellationToken cancellationToken = default);

    Task PairAsync(string host, int port, string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// EnableTcpIpAsync and ConnectAsync both default to port 5555.
    /// </summary>
    Task EnableTcpIpAsync(string serial, int port = 5555, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AdbTransport>> GetTransportsAsync(CancellationToken cancellationToken = default);
    Task<string> ConnectAsync(string host, int port = 5555, CancellationToken cancellationToken = default);
    /// <summary>
    /// The target may be null, and is null when omitted.
    /// </summary>
    Task DisconnectAsync(string? target = null, CancellationToken cancellationToken = default);
    Task<string> GetDeviceIpAsync(string serial, CancellationToken cancellationToken = default);
    Task<string> SideloadAsync(string serial, string packagePath, Action<string>? onOutputLine = null, CancellationToken cancellationToken = default);
}
