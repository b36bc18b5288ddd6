namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// The post-flash factory-lock decision:
/// – production mode wanted → write level 1 (unless the device already reads 1), then offer to
///   factory lock;
/// – not wanted and the device does not read 0 → write level 0 and force the lock;
/// – not wanted and the device already reads 0 → leave it and offer the lock.
/// </summary>
public sealed record PostFlashPolicy(string? ProductionModeToWrite, bool AskUserToLock, bool ForceLock)
{
    /// <summary>
    /// The device value is compared as an exact string. When production mode is not wanted,
    /// anything other than "0" (null, "", " 0") causes "0" to be written and the lock forced. When
    /// it is wanted, only "1" skips the write.
    /// </summary>
    public static PostFlashPolicy Decide(bool productionModeWanted, string? deviceProductionMode) =>
        productionModeWanted
            ? new PostFlashPolicy(deviceProductionMode == "1" ? null : "1", AskUserToLock: true, ForceLock: false)
            : deviceProductionMode != "0"
                ? new PostFlashPolicy("0", AskUserToLock: false, ForceLock: true)
                : new PostFlashPolicy(null, AskUserToLock: true, ForceLock: false);
}
