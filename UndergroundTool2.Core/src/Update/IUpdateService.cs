namespace UndergroundTool2.Core.Update;

/// <summary>
/// Finds, downloads and installs a newer build; see <see cref="ManifestUpdateService"/>.
/// </summary>
public interface IUpdateService
{
    bool IsSupported { get; }

    Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task DownloadAsync(AvailableUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    Task<InstallOutcome> InstallAsync();
}
