namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// Fastboot commands; see <see cref="FastbootService"/>.
/// </summary>
public interface IFastbootService
{
    Task<IReadOnlyList<string>> GetDeviceSerialsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, string>> GetAllVariablesAsync(CancellationToken cancellationToken = default);

    Task SetVariableAsync(string name, string value, CancellationToken cancellationToken = default);

    Task<string> FlashAsync(string partition, string imagePath, string? extraFlags = null,
        CancellationToken cancellationToken = default);

    Task<string> FormatAsync(string partition, CancellationToken cancellationToken = default);

    Task RebootAsync(CancellationToken cancellationToken = default);

    Task FlashingLockAsync(CancellationToken cancellationToken = default);

    Task FlashingUnlockAsync(CancellationToken cancellationToken = default);

    Task<string> ExtractFirmwarePackageAsync(string packagePath, CancellationToken cancellationToken = default);

    void CleanupFirmwareTemp();
}
